/*
 * A delegating HTTP handler writes one detail log entry per request and one per response when the
 * shared FileLogger has detailed logging on. Each entry covers the method or status, the URL,
 * decoded query pairs, headers with credential headers redacted, and text bodies capped at 32K
 * characters. Logging a body reads it fully into memory, so the handler swaps in a
 * ByteArrayContent copy carrying the original content headers, and the inner handler and caller
 * can still read it. With detailed logging off, requests pass straight through.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// Shared HTTP detail logging for outbound clients.
/// Logs method, URL, headers, and bodies when FileLogger.DetailedEnabled is true.
/// </summary>
internal sealed class LoggingHttpHandler : DelegatingHandler
{
    /// <summary>
    /// Used two ways: ShouldSkipBody compares it with the declared byte length, and Truncate
    /// compares it with the decoded character count.
    /// </summary>
    private const int MaxBodyLogChars = 32 * 1024;

    /// <summary>
    /// Every value of these headers is logged as "(redacted)". The comparer is case-insensitive, so
    /// "authorization" matches too.
    /// </summary>
    private static readonly HashSet<string> SensitiveHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization",
        "Proxy-Authorization",
        "Cookie",
        "Set-Cookie",
    };

    private readonly FileLogger _log;

    public LoggingHttpHandler(FileLogger log, HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
        _log = log;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The flag is read on every call, so switching detailed logging takes effect from the next
        // request.
        if (!_log.DetailedEnabled)
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // Request logging must finish before sending, because it replaces request.Content with the
        // buffered copy that the inner handler then sends.
        await LogRequestAsync(request, cancellationToken).ConfigureAwait(false);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The caller may get the same response object with its Content replaced by a readable
        // copy.
        return await LogResponseAsync(request, response, cancellationToken).ConfigureAwait(false);
    }

    private async Task LogRequestAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine("HTTP Request >>>");
        sb.AppendLine($"  Method: {request.Method}");
        sb.AppendLine($"  URL: {request.RequestUri}");

        var uri = request.RequestUri;
        // A bare "?" has length 1 and is skipped. "?a=1" has length 4, so its pairs are listed.
        if (uri != null && uri.Query.Length > 1)
        {
            sb.AppendLine("  Query:");
            foreach (var kv in ParseQueryString(uri.Query))
            {
                sb.AppendLine($"    {kv.Key}={kv.Value}");
            }
        }

        AppendHeaders(sb, "  Request-Headers", request.Headers);
        if (request.Content != null)
        {
            AppendHeaders(sb, "  Content-Headers", request.Content.Headers);

            try
            {
                // Any exception here, cancellation included, falls to the catch below. That logs
                // "(unreadable)" and leaves the original content on the request.
                var bytes = await request.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                if (bytes.Length > 0)
                {
                    var contentType = request.Content.Headers.ContentType?.MediaType ?? "";
                    var text = DecodeBody(bytes, contentType);
                    sb.AppendLine($"  Request-Body: {Truncate(text)}");
                }

                // ReadAsByteArrayAsync buffers; keep a replayable copy that preserves headers.
                var replacement = new ByteArrayContent(bytes);
                // Copying without validation passes the headers through unchanged, including
                // Content-Type and Content-Length.
                foreach (var h in request.Content.Headers)
                {
                    replacement.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }

                request.Content = replacement;
            }
            catch
            {
                sb.AppendLine("  Request-Body: (unreadable)");
            }
        }

        _log.Detail(sb.ToString().TrimEnd());
    }

    private async Task<HttpResponseMessage> LogResponseAsync(
        HttpRequestMessage request,
        HttpResponseMessage response,
        CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine("HTTP Response <<<");
        sb.AppendLine($"  URL: {request.RequestUri}");
        sb.AppendLine($"  Status: {(int)response.StatusCode} {response.ReasonPhrase}");
        AppendHeaders(sb, "  Response-Headers", response.Headers);

        var content = response.Content;
        if (content == null)
        {
            _log.Detail(sb.ToString().TrimEnd());
            return response;
        }

        AppendHeaders(sb, "  Content-Headers", content.Headers);

        var contentType = content.Headers.ContentType?.MediaType ?? "";
        var contentLength = content.Headers.ContentLength;
        // A skipped body is never read, so the caller receives the original content.
        if (ShouldSkipBody(contentType, contentLength))
        {
            sb.AppendLine($"  Response-Body: (skipped, type={contentType}, length={contentLength?.ToString() ?? "unknown"})");
            _log.Detail(sb.ToString().TrimEnd());
            return response;
        }

        byte[] bytes;
        try
        {
            bytes = await content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // On a failed read, the response is returned with its original content object.
            sb.AppendLine($"  Response-Body: (read failed: {ex.Message})");
            _log.Detail(sb.ToString().TrimEnd());
            return response;
        }

        var text = DecodeBody(bytes, contentType);
        sb.AppendLine($"  Response-Body: {Truncate(text)}");
        _log.Detail(sb.ToString().TrimEnd());

        // The body was consumed into bytes, so this copy with the same headers replaces it for the
        // caller.
        var replay = new ByteArrayContent(bytes);
        foreach (var h in content.Headers)
        {
            replay.Headers.TryAddWithoutValidation(h.Key, h.Value);
        }

        response.Content = replay;
        return response;
    }

    private static void AppendHeaders(StringBuilder sb, string label, System.Net.Http.Headers.HttpHeaders headers)
    {
        sb.AppendLine($"{label}:");
        foreach (var h in headers)
        {
            foreach (var v in h.Value)
            {
                // A multi-valued header gets one log line per value.
                var shown = SensitiveHeaders.Contains(h.Key) ? "(redacted)" : v;
                sb.AppendLine($"    {h.Key}: {shown}");
            }
        }
    }

    private static IEnumerable<KeyValuePair<string, string>> ParseQueryString(string query)
    {
        var q = query.TrimStart('?');
        if (string.IsNullOrEmpty(q))
        {
            yield break;
        }

        foreach (var pair in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is at the first '=', so "a=b=c" yields key "a" and value "b=c". A bare
            // "flag" yields key "flag" with an empty value. UnescapeDataString leaves '+' as '+'.
            var idx = pair.IndexOf('=');
            if (idx < 0)
            {
                yield return new KeyValuePair<string, string>(Uri.UnescapeDataString(pair), "");
                continue;
            }

            var key = Uri.UnescapeDataString(pair[..idx]);
            var val = Uri.UnescapeDataString(pair[(idx + 1)..]);
            yield return new KeyValuePair<string, string>(key, val);
        }
    }

    private static bool ShouldSkipBody(string contentType, long? contentLength)
    {
        // The size check runs first, so even JSON over 32768 declared bytes is skipped. An unknown
        // length, such as a chunked response, falls through and may be read in full.
        if (contentLength.HasValue && contentLength.Value > MaxBodyLogChars)
        {
            return true;
        }

        // A response with no media type is read and logged.
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return false;
        }

        if (contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
            || contentType.Contains("json", StringComparison.OrdinalIgnoreCase)
            || contentType.Contains("xml", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only these binary families are skipped. Other types, such as application/pdf, are read
        // and logged.
        return contentType.StartsWith("application/octet-stream", StringComparison.OrdinalIgnoreCase)
               || contentType.StartsWith("application/zip", StringComparison.OrdinalIgnoreCase)
               || contentType.StartsWith("application/x-msdownload", StringComparison.OrdinalIgnoreCase)
               || contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
               || contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
               || contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase);
    }

    private static string DecodeBody(byte[] bytes, string contentType)
    {
        if (bytes.Length == 0)
        {
            return "(empty)";
        }

        // UTF-8 is the default. A malformed type string, or a charset name GetEncoding does not
        // know, throws inside the try and keeps the default.
        var encoding = Encoding.UTF8;
        if (!string.IsNullOrWhiteSpace(contentType))
        {
            try
            {
                var parsed = new System.Net.Mime.ContentType(contentType);
                if (!string.IsNullOrWhiteSpace(parsed.CharSet))
                {
                    encoding = Encoding.GetEncoding(parsed.CharSet);
                }
            }
            catch
            {
                // ignore invalid content type
            }
        }

        try
        {
            // Encoding.UTF8 replaces invalid bytes instead of throwing, so this fallback is
            // reached only for an encoding that throws.
            return encoding.GetString(bytes);
        }
        catch
        {
            return $"(binary, {bytes.Length} bytes)";
        }
    }

    private static string Truncate(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "(empty)";
        }

        // CRLF is collapsed and the text trimmed before measuring. For example, 40000 remaining
        // characters become the first 32768 plus "... (truncated, total 40000 chars)".
        var normalized = text.Replace("\r\n", "\n").Trim();
        if (normalized.Length <= MaxBodyLogChars)
        {
            return normalized;
        }

        return $"{normalized[..MaxBodyLogChars]}... (truncated, total {normalized.Length} chars)";
    }
}
