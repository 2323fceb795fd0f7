/*
 * Requests a new access token from the CGI refresh endpoint and reports the outcome as a
 * RefreshTokenResult carrying a success flag, result code, message and token.
 */
using Raptor.Launcher.Core.Gen.Proto;

namespace Raptor.Launcher.Core.Services.Auth;

public sealed class RefreshTokenService
{
    private readonly CgiClient _cgi;

    public RefreshTokenService(CgiClient cgi) => _cgi = cgi;

    public async Task<RefreshTokenResult> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return new RefreshTokenResult { Success = false, Message = "无有效登录凭证" };
        }

        var req = new Cpb_RefreshTokenReq { RefreshToken = refreshToken };
        // No access token is passed for this call, and auth retry is turned off.
        var resp = await _cgi.PostAsync(
            CID.CENTER_REQ_REFRESH_TOKEN,
            req,
            Cpb_RefreshTokenResp.Parser,
            null,
            ct,
            allowAuthRetry: false).ConfigureAwait(false);

        // Success needs HTTP 200, result 0 and a non-blank token; a 200 with result 0 but an empty
        // token fails with code 0 and a fixed message, and other replies get catalog text for
        // their code.
        if (resp.HttpStatus == 200 && resp.Body.Result == 0)
        {
            var newToken = resp.Body.AccessToken ?? "";
            if (string.IsNullOrWhiteSpace(newToken))
            {
                return new RefreshTokenResult { Success = false, ResultCode = resp.Body.Result, Message = "刷新 token 失败" };
            }

            return new RefreshTokenResult
            {
                Success = true,
                AccessToken = newToken,
                ResultCode = resp.Body.Result
            };
        }

        return new RefreshTokenResult
        {
            Success = false,
            ResultCode = resp.Body.Result,
            Message = AuthErrorCatalog.Format(resp.Body.Result)
        };
    }
}

/// <summary>
/// Message and AccessToken default to empty strings, so a failed result never carries a null token.
/// </summary>
public sealed class RefreshTokenResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public int ResultCode { get; init; }
    public string AccessToken { get; init; } = "";
}
