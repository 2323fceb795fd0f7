using System.Text.Json.Serialization;

namespace Raptor.Launcher.Core.Models;

/// <summary>One entry of the remote config's UI/News list, or one launcher announcement.</summary>
public sealed class NewsItem
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("body")]
    [JsonConverter(typeof(NewsBodyJsonConverter))]
    public string? Body { get; set; }

    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonPropertyName("image")]
    public string? Image { get; set; }

    [JsonPropertyName("link")]
    public string? Link { get; set; }

    [JsonPropertyName("linkText")]
    public string? LinkText { get; set; }

    [JsonPropertyName("forceRead")]
    public bool ForceRead { get; set; }

    /// <summary>Shown from this time on; read with <see cref="NewsTime"/>.</summary>
    [JsonPropertyName("startTime")]
    public string? StartTime { get; set; }

    /// <summary>Hidden from this time on; read with <see cref="NewsTime"/>.</summary>
    [JsonPropertyName("endTime")]
    public string? EndTime { get; set; }

    /// <summary>A time that does not parse leaves that side of the window open.</summary>
    public bool IsVisibleAt(DateTimeOffset now)
    {
        if (NewsTime.TryParse(StartTime, out var start) && now < start)
            return false;
        return !NewsTime.TryParse(EndTime, out var end) || now < end;
    }
}
