/*
 * Models the remote launcher config JSON, whose slash-separated keys map onto properties, and adds
 * helpers that turn loosely shaped values into what the launcher needs. ResolveGameVersion and
 * ResolveHost each pick the first non-blank value from several sources in a fixed priority.
 * ResolveCgiUrls accepts the CGI entry as one string or an array. NormalizeIntervalSec clamps the
 * news poll interval to a floor.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Raptor.Launcher.Core.Models;

public sealed class RemoteLauncherConfig
{
    [JsonPropertyName("Launcher/LatestVersion")]
    public string? LauncherLatestVersion { get; set; }

    [JsonPropertyName("Launcher/Url")]
    public string? LauncherUrl { get; set; }

    [JsonPropertyName("Game/Url")]
    public string? GameUrl { get; set; }

    /// <summary>CGI 列表（字符串或数组），保留原始 JSON 形状以便日志/重建。</summary>
    [JsonPropertyName("Game/Cgi/Url")]
    public object? GameCgiUrl { get; set; }

    [JsonPropertyName("Game/Version")]
    public string? GameVersion { get; set; }

    /// <summary>
    /// A missing key leaves this false.
    /// </summary>
    [JsonPropertyName("Game/Force")]
    public bool GameForce { get; set; }

    // 公告拉取地址
    [JsonPropertyName("News/Url")]
    public string? NewsUrl { get; set; }

    // 公告轮询间隔（秒；缺失走启动器缺省）
    [JsonPropertyName("News/PollIntervalSec")]
    public int? NewsPollIntervalSec { get; set; }

    [JsonPropertyName("Game/LatestVersion")]
    public string? GameLatestVersion { get; set; }

    [JsonPropertyName("Updater/LatestVersion")]
    public string? UpdaterLatestVersion { get; set; }

    [JsonPropertyName("Game/Host")]
    public string? GameHost { get; set; }

    [JsonPropertyName("Game/RemoteUri")]
    public string? GameRemoteUri { get; set; }

    [JsonPropertyName("Patch/Host")]
    public string? PatchHost { get; set; }

    [JsonPropertyName("Patch/RemoteUri")]
    public string? PatchRemoteUri { get; set; }

    [JsonPropertyName("Updater/Patcher/Host")]
    public string? UpdaterPatcherHost { get; set; }

    [JsonPropertyName("UI/Background")]
    public string? Background { get; set; }

    [JsonPropertyName("UI/News")]
    public List<NewsItem>? News { get; set; }

    // 缺失或非正数时返回 null；否则最少 10 秒。
    public static int? NormalizeIntervalSec(int? seconds)
        => seconds is null or <= 0 ? null : Math.Max(10, seconds.Value);

    /// <summary>
    /// Priority is Game/Version, then Game/LatestVersion, then the first two dot-separated parts of
    /// Updater/LatestVersion, so "3.2.15" yields "3.2". The updater value is not trimmed before
    /// splitting. A dotless updater version, or three blank sources, ends in the catalog exception.
    /// </summary>
    public string ResolveGameVersion()
    {
        if (!string.IsNullOrWhiteSpace(GameVersion))
            return GameVersion.Trim();
        if (!string.IsNullOrWhiteSpace(GameLatestVersion))
            return GameLatestVersion.Trim();
        if (!string.IsNullOrWhiteSpace(UpdaterLatestVersion))
        {
            var parts = UpdaterLatestVersion.Split('.');
            if (parts.Length >= 2)
                return $"{parts[0]}.{parts[1]}";
        }

        throw LauncherErrorCatalog.Exception(LauncherErrorCode.RemoteConfigMissingGameVersion);
    }

    /// <summary>
    /// The preferred host wins, then Updater/Patcher/Host, then the fallback; each is trimmed and
    /// stripped of trailing slashes, so " host// " returns "host". The fallback is not checked for
    /// blankness, so a blank fallback returns "".
    /// </summary>
    public string ResolveHost(string? preferred, string fallbackHost)
    {
        if (!string.IsNullOrWhiteSpace(preferred))
            return preferred.Trim().TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(UpdaterPatcherHost))
            return UpdaterPatcherHost.Trim().TrimEnd('/');
        return fallbackHost.Trim().TrimEnd('/');
    }

    public IReadOnlyList<string> ResolveCgiUrls()
    {
        var results = new List<string>();
        // A plain string arrives when code sets the property, and a JsonElement when
        // System.Text.Json deserializes into an object-typed property. Any other shape, including
        // null, yields an empty list.
        switch (GameCgiUrl)
        {
            case string single when !string.IsNullOrWhiteSpace(single):
                results.Add(single.Trim());
                break;
            case JsonElement element when element.ValueKind == JsonValueKind.String:
            {
                var value = element.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                    results.Add(value.Trim());
                break;
            }
            case JsonElement element when element.ValueKind == JsonValueKind.Array:
            {
                foreach (var item in element.EnumerateArray())
                {
                    // Non-string items and blank strings are skipped, so [" a ", 5, ""] yields
                    // ["a"].
                    if (item.ValueKind != JsonValueKind.String)
                        continue;
                    var value = item.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                        results.Add(value.Trim());
                }
                break;
            }
        }

        // Duplicates are kept, in source order.
        return results;
    }
}
