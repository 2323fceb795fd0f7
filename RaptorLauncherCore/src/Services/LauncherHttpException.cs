using Raptor.Launcher.Core.Models;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// A failed HTTP fetch: the player's text from LauncherErrorCatalog.HttpFetch as Message and
/// UserMessage, and the URL and response excerpt for the log as LogDetail.
/// </summary>
public sealed class LauncherHttpException : HttpRequestException
{
    private const int MaxDetailChars = 512;

    public new int? StatusCode { get; }
    public string UserMessage { get; }
    public string LogDetail { get; }

    public LauncherHttpException(string userMessage, string logDetail, int? statusCode, Exception? inner = null)
        : base(userMessage, inner, statusCode is { } s ? (System.Net.HttpStatusCode)s : null)
    {
        StatusCode = statusCode;
        UserMessage = userMessage;
        LogDetail = logDetail;
    }

    public static async Task EnsureSuccessAsync(HttpResponseMessage response, string label, string url, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;

        var status = (int)response.StatusCode;
        string? detail = null;
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            detail = body.Length > MaxDetailChars ? body[..MaxDetailChars] : body;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The excerpt only helps the log; the status alone still describes the failure.
        }

        throw new LauncherHttpException(
            LauncherErrorCatalog.HttpFetch(label, status, response.ReasonPhrase),
            LauncherErrorCatalog.HttpFetchLogDetail(label, url, status, response.ReasonPhrase, detail),
            status);
    }
}
