using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Raptor.Launcher.Core.Gen.Proto;

namespace Raptor.Launcher.Core.Services;

// Cgi 网关 HTTP 客户端。
//
// 线格式：
//   body:         bare 请求 protobuf
//   header CID:   请求类型的整数值
//   header AccessToken: 鉴权请求时附带
//   状态码:
//     200  body 是完整响应 message
//     498  access token 过期，刷新后重试一次
//     499  token 失效，回到登录
//     404  黑洞，token 已丢，回到登录
//
// Cgi.Url 是一个地址列表；请求首选上一次成功的地址，失败时顺序尝试其余地址。
public sealed class CgiClient
{
    private readonly HttpClient _http;
    private readonly FileLogger? _log;
    private ICgiTokenCoordinator? _coordinator;
    private string? _activeUrl;
    private readonly object _urlLock = new();
    private IReadOnlyList<string> _urls = Array.Empty<string>();

    public CgiClient(HttpClient http, FileLogger? log = null)
    {
        _http = http;
        _log = log;
    }

    public void SetTokenCoordinator(ICgiTokenCoordinator coordinator) => _coordinator = coordinator;

    public void SetUrls(IEnumerable<string> urls)
    {
        var list = urls.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        lock (_urlLock)
        {
            _urls = list;
            if (_activeUrl is not null && !list.Contains(_activeUrl, StringComparer.OrdinalIgnoreCase))
                _activeUrl = null;
        }
    }

    public bool HasUrls { get { lock (_urlLock) return _urls.Count > 0; } }

    public Task<CgiResponse<TResp>> PostAsync<TReq, TResp>(
        CID cid, TReq request, MessageParser<TResp> responseParser,
        string? accessToken = null,
        CancellationToken ct = default,
        bool allowAuthRetry = true,
        Func<CancellationToken, Task>? beforeSend = null)
        where TReq : IMessage<TReq>
        where TResp : IMessage<TResp>
    {
        var body = request.ToByteArray();
        // The body is serialized once here so every retry and failover attempt resends the same
        // bytes.
        return PostInternalAsync(cid, body, responseParser, accessToken, ct, allowAuthRetry, false, beforeSend);
    }

    public Task<CgiResponse<TResp>> PostEmptyAsync<TResp>(
        CID cid, MessageParser<TResp> responseParser,
        string? accessToken = null, CancellationToken ct = default, bool allowAuthRetry = true)
        where TResp : IMessage<TResp>
    {
        return PostInternalAsync(cid, Array.Empty<byte>(), responseParser, accessToken, ct, allowAuthRetry, false, null);
    }

    private async Task<CgiResponse<TResp>> PostInternalAsync<TResp>(
        CID cid, byte[] body, MessageParser<TResp> responseParser,
        string? accessToken, CancellationToken ct, bool allowAuthRetry, bool authRetried,
        Func<CancellationToken, Task>? beforeSend = null)
        where TResp : IMessage<TResp>
    {
        var urls = GetUrlList();
        if (urls.Count == 0) throw new InvalidOperationException("未配置 Game/Cgi/Url");
        Exception? lastEx = null;
        foreach (var url in urls)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var (status, bytes) = await SendOnceAsync(url, cid, body, accessToken, ct, beforeSend).ConfigureAwait(false);
                // Only 5xx statuses move on to the next address; 4xx and other non-200 codes from
                // one server are taken as its answer.
                if (ShouldFailover(status))
                {
                    lastEx = new HttpRequestException($"CGI failover status={status} url={url}");
                    _log?.Warn($"Cgi failover cid={(int)cid} status={status} url={url}");
                    continue;
                }
                if (status == 200)
                {
                    // Remembering the address that answered 200 makes GetUrlList try it first on
                    // the next request.
                    lock (_urlLock) _activeUrl = url;
                    var okMsg = bytes.Length == 0 ? responseParser.ParseFrom(Array.Empty<byte>()) : responseParser.ParseFrom(bytes);
                    return new CgiResponse<TResp>(status, okMsg, null);
                }
                // Refresh only once per call, and never for the refresh request itself, or a 498
                // from the refresh call would recurse into another refresh.
                if (status == 498 && allowAuthRetry && !authRetried && !string.IsNullOrWhiteSpace(accessToken) && cid != CID.CENTER_REQ_REFRESH_TOKEN && _coordinator is not null)
                {
                    _log?.Info($"Cgi access token expired cid={(int)cid}, refreshing");
                    var newAccess = await _coordinator.TryRefreshAccessTokenAsync(ct).ConfigureAwait(false);
                    // An empty token from the coordinator means the refresh failed, so the session
                    // ends instead of resending the stale token.
                    if (string.IsNullOrWhiteSpace(newAccess))
                        throw new CgiSessionInvalidatedException(CgiSessionInvalidReason.RefreshTokenExpired, CgiAuthMessages.ForReason(CgiSessionInvalidReason.RefreshTokenExpired));
                    // The retry starts the address list over with authRetried set, so a second 498
                    // falls through and is returned as a plain error response.
                    return await PostInternalAsync(cid, body, responseParser, newAccess, ct, true, true, beforeSend).ConfigureAwait(false);
                }
                if (status == 499)
                {
                    _coordinator?.InvalidateSession(CgiSessionInvalidReason.RefreshTokenExpired);
                    throw new CgiSessionInvalidatedException(CgiSessionInvalidReason.RefreshTokenExpired, CgiAuthMessages.ForReason(CgiSessionInvalidReason.RefreshTokenExpired));
                }
                // A 404 ends the session only when a token was sent; an anonymous 404 is returned
                // as an ordinary error response.
                if (status == 404 && !string.IsNullOrWhiteSpace(accessToken))
                {
                    _coordinator?.InvalidateSession(CgiSessionInvalidReason.BlackHole);
                    throw new CgiSessionInvalidatedException(CgiSessionInvalidReason.BlackHole, CgiAuthMessages.ForReason(CgiSessionInvalidReason.BlackHole));
                }
                // Other statuses still parse the body so callers can read server error fields;
                // Error carries the status text.
                var msg = bytes.Length == 0 ? responseParser.ParseFrom(Array.Empty<byte>()) : responseParser.ParseFrom(bytes);
                return new CgiResponse<TResp>(status, msg, $"HTTP {status}");
            }
            catch (CgiSessionInvalidatedException) { throw; }
            catch (Exception ex)
            {
                lastEx = ex;
                _log?.Warn($"Cgi request failed cid={(int)cid} url={url}: {ex.Message}");
            }
        }
        // lastEx holds the last transport error or failover status; it is null only when no
        // attempt recorded one.
        throw lastEx ?? new InvalidOperationException($"CGI 请求失败 cid={(int)cid}");
    }

    private async Task<(int Status, byte[] Bytes)> SendOnceAsync(string url, CID cid, byte[] body, string? accessToken, CancellationToken ct, Func<CancellationToken, Task>? beforeSend)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new ByteArrayContent(body);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        req.Headers.TryAddWithoutValidation("CID", ((int)cid).ToString());
        if (!string.IsNullOrEmpty(accessToken))
            req.Headers.TryAddWithoutValidation("AccessToken", accessToken);

        // beforeSend runs on every attempt, including failovers and the auth retry, after the
        // headers are set.
        if (beforeSend is not null)
            await beforeSend(ct).ConfigureAwait(false);

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var bytes = resp.Content is null ? Array.Empty<byte>() : await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return ((int)resp.StatusCode, bytes);
    }

    /// <summary>
    /// The 498 and 499 exclusions never match once status is at least 500.
    /// </summary>
    private static bool ShouldFailover(int status) => status >= 500 && status is not (498 or 499);

    private IReadOnlyList<string> GetUrlList()
    {
        lock (_urlLock)
        {
            // With no preferred address the configured order is returned as is; otherwise the
            // preferred one goes first, followed by the rest in their existing order.
            if (_activeUrl is null) return _urls;
            var rest = _urls.Where(u => !string.Equals(u, _activeUrl, StringComparison.OrdinalIgnoreCase));
            var list = new List<string> { _activeUrl };
            list.AddRange(rest);
            return list;
        }
    }
}

public sealed record CgiResponse<T>(
    int HttpStatus,
    T Body,
    string? Error) where T : IMessage<T>;
