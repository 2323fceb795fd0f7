/*
 * Posts protobuf messages over HTTP to a list of CGI endpoints and parses each reply with the
 * caller's parser. Every request carries a CID header, plus an AccessToken header when a token is
 * given. PostAsync and PostEmptyAsync build the body bytes and hand them to PostInternalAsync.
 * That method walks the URLs, starting with the last one that returned 200, and moves to the next
 * URL after a status of 500 or higher or an exception. A 498 can trigger one token refresh through
 * the coordinator and a full retry. A 499, or a 404 sent with a token, invalidates the session and
 * throws. SetUrls must supply at least one URL before posting; the URL list and the active URL
 * share one lock.
 */
using System.Net.Http.Headers;
using Google.Protobuf;
using Raptor.Launcher.Core.Gen.Proto;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// Error is null only for a 200. For any other returned status it is "HTTP {status}", and Body is
/// still parsed from the error payload.
/// </summary>
public sealed record CgiResponse<T>(int HttpStatus, T Body, string? Error) where T : IMessage<T>;

public sealed class CgiClient
{
    private readonly HttpClient _http;
    private readonly FileLogger? _log;
    /// <summary>
    /// Optional. Without it a 498 is not retried, and 499 or 404 still throw but nothing is
    /// invalidated.
    /// </summary>
    private ICgiTokenCoordinator? _coordinator;
    /// <summary>
    /// Last URL that answered 200. GetUrlList puts it first, and SetUrls clears it when the new
    /// list no longer contains it.
    /// </summary>
    private string? _activeUrl;
    private readonly object _urlLock = new();
    private IReadOnlyList<string> _urls = Array.Empty<string>();

    public CgiClient(HttpClient http, FileLogger? log = null)
    {
        _http = http;
        _log = log;
    }

    public void SetTokenCoordinator(ICgiTokenCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public void SetUrls(IEnumerable<string> urls)
    {
        // Blank entries are dropped, the rest are trimmed, and case-insensitive duplicates are
        // removed, keeping the first: [" a ", "A", ""] becomes ["a"].
        var list = urls
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select(u => u.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        lock (_urlLock)
        {
            // The list is replaced as a whole, so a call already iterating a list returned by
            // GetUrlList keeps the old one unchanged.
            _urls = list;
            if (_activeUrl is not null && !list.Contains(_activeUrl, StringComparer.OrdinalIgnoreCase))
                _activeUrl = null;
        }
    }

    public bool HasUrls
    {
        get
        {
            lock (_urlLock) return _urls.Count > 0;
        }
    }

    public async Task<CgiResponse<TResp>> PostAsync<TReq, TResp>(
        CID cid,
        TReq request,
        MessageParser<TResp> responseParser,
        string? accessToken = null,
        CancellationToken ct = default,
        bool allowAuthRetry = true,
        Func<CancellationToken, Task>? beforeSend = null)
        where TReq : IMessage<TReq>
        where TResp : IMessage<TResp>
    {
        // The request is serialized once; the same bytes are resent to every URL and on the auth
        // retry.
        return await PostInternalAsync(cid, request.ToByteArray(), responseParser, accessToken, ct, allowAuthRetry, authRetried: false, beforeSend).ConfigureAwait(false);
    }

    public Task<CgiResponse<TResp>> PostEmptyAsync<TResp>(
        CID cid,
        MessageParser<TResp> responseParser,
        string? accessToken = null,
        CancellationToken ct = default,
        bool allowAuthRetry = true)
        where TResp : IMessage<TResp>
    {
        return PostInternalAsync(cid, Array.Empty<byte>(), responseParser, accessToken, ct, allowAuthRetry, authRetried: false);
    }

    private async Task<CgiResponse<TResp>> PostInternalAsync<TResp>(
        CID cid,
        byte[] body,
        MessageParser<TResp> responseParser,
        string? accessToken,
        CancellationToken ct,
        bool allowAuthRetry,
        bool authRetried,
        Func<CancellationToken, Task>? beforeSend = null)
        where TResp : IMessage<TResp>
    {
        // The snapshot is taken once per call, so SetUrls during the loop does not change this
        // attempt's order.
        var urlList = GetUrlList();
        if (urlList.Count == 0)
            throw new InvalidOperationException("未配置 Game/Cgi/Url");

        Exception? lastEx = null;
        // Once set, later exceptions are no longer swallowed by the catch filter and leave the
        // call directly.
        var refreshTried = false;
        foreach (var url in urlList)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var (status, payload) = await SendOnceAsync(url, cid, body, accessToken, ct, beforeSend)
                    .ConfigureAwait(false);
                // Only 500 and above count as an endpoint failure. Every other status ends the
                // loop in one of the branches below.
                if (ShouldFailover(status))
                {
                    lastEx = new HttpRequestException($"CGI failover status={status} url={url}");
                    _log?.Warn($"Cgi failover cid={(int)cid} status={status} url={url}");
                    continue;
                }

                if (status == 200)
                {
                    // Recording the URL makes the next call try this endpoint first.
                    lock (_urlLock) _activeUrl = url;
                    var parsed = responseParser.ParseFrom(payload);
                    return new CgiResponse<TResp>(status, parsed, null);
                }

                // Only one refresh happens per call, because the retry passes authRetried and a
                // failed refresh or retry leaves the loop. The refresh request itself is excluded,
                // so an expired token during refresh cannot recurse. The retry starts again from
                // the full URL list.
                if (status == 498 && allowAuthRetry && !authRetried &&
                    !string.IsNullOrWhiteSpace(accessToken) &&
                    cid != CID.CENTER_REQ_REFRESH_TOKEN &&
                    _coordinator is not null)
                {
                    _log?.Info($"Cgi access token expired cid={(int)cid}, refreshing");
                    refreshTried = true;
                    var refreshed = await _coordinator.TryRefreshAccessTokenAsync(ct).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(refreshed))
                        throw new CgiSessionInvalidatedException(CgiSessionInvalidReason.RefreshTokenExpired,
                            CgiAuthMessages.ForReason(CgiSessionInvalidReason.RefreshTokenExpired));
                    return await PostInternalAsync(cid, body, responseParser, refreshed, ct,
                        allowAuthRetry: true, authRetried: true, beforeSend).ConfigureAwait(false);
                }

                if (status == 499)
                {
                    _coordinator?.InvalidateSession(CgiSessionInvalidReason.RefreshTokenExpired);
                    throw new CgiSessionInvalidatedException(CgiSessionInvalidReason.RefreshTokenExpired,
                        CgiAuthMessages.ForReason(CgiSessionInvalidReason.RefreshTokenExpired));
                }

                // A 404 means a dropped session only when a token was sent; without a token it
                // falls through to the generic error response.
                if (status == 404 && !string.IsNullOrWhiteSpace(accessToken))
                {
                    _coordinator?.InvalidateSession(CgiSessionInvalidReason.BlackHole);
                    throw new CgiSessionInvalidatedException(CgiSessionInvalidReason.BlackHole,
                        CgiAuthMessages.ForReason(CgiSessionInvalidReason.BlackHole));
                }

                // Any other status, for example 400, or a 498 when no retry applies, is parsed as
                // TResp and returned with Error "HTTP 400". No other URL is tried.
                var errorBody = responseParser.ParseFrom(payload);
                return new CgiResponse<TResp>(status, errorBody, $"HTTP {status}");
            }
            catch (CgiSessionInvalidatedException)
            {
                throw;
            }
            catch (Exception ex) when (!refreshTried)
            {
                // Transport, parse and beforeSend failures move on to the next URL, unless a refresh
                // was tried: then they leave the call. A cancelled token is caught here too, but it
                // is rethrown by the check at the next attempt, or as lastEx after the last URL.
                lastEx = ex;
                _log?.Warn($"Cgi request failed cid={(int)cid} url={url}: {ex.Message}");
            }
        }

        // lastEx holds the failover status or exception from the last URL tried.
        throw lastEx ?? new InvalidOperationException($"CGI 请求失败 cid={(int)cid}");
    }

    private async Task<(int Status, byte[] Payload)> SendOnceAsync(
        string url,
        CID cid,
        byte[] body,
        string? accessToken,
        CancellationToken ct,
        Func<CancellationToken, Task>? beforeSend)
    {
        // A new request message is built for each attempt because an HttpRequestMessage cannot be
        // sent twice.
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new ByteArrayContent(body);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        req.Headers.TryAddWithoutValidation("CID", ((int)cid).ToString());
        if (!string.IsNullOrEmpty(accessToken))
            req.Headers.TryAddWithoutValidation("AccessToken", accessToken);

        // beforeSend runs before every attempt, including each failover and the retry. If it
        // throws, that is handled like a transport failure.
        if (beforeSend is not null)
            await beforeSend(ct).ConfigureAwait(false);

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var payload = resp.Content is null ? Array.Empty<byte>() : await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return ((int)resp.StatusCode, payload);
    }

    /// <summary>
    /// True for 500 and above, such as 502 or 503. 498 and 499 fall below that and are handled by
    /// the auth branches.
    /// </summary>
    private static bool ShouldFailover(int status) =>
        status >= 500 && status != 498 && status != 499;

    /// <summary>
    /// With URLs [a, b, c] and active URL b, this returns [b, a, c]. With no active URL it returns
    /// the configured list itself.
    /// </summary>
    private IReadOnlyList<string> GetUrlList()
    {
        lock (_urlLock)
        {
            if (_activeUrl is not null)
            {
                var list = new List<string> { _activeUrl };
                list.AddRange(_urls.Where(u => !string.Equals(u, _activeUrl, StringComparison.OrdinalIgnoreCase)));
                return list;
            }
            return _urls;
        }
    }
}
