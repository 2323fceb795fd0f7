/*
 * Sends account-and-password logins to the center server. LoginAsync builds the request through
 * LoginRequestBuilder and hands it to SendAsync, which also accepts requests built elsewhere,
 * posts without an access token, logs a formatted reply only on a zero result, and leaves turning
 * the reply into an AuthResult to AuthSessionMapper.
 */
using System.Threading;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

/// <summary>
/// 登录通道（CENTER_REQ_LOGIN_REQUEST）。
/// </summary>
public sealed class LoginService
{
    private readonly CgiClient _cgi;
    private readonly LoginRequestBuilder _builder;
    private readonly FileLogger? _log;

    public LoginService(CgiClient cgi, LoginRequestBuilder builder, FileLogger? log = null)
    {
        _cgi = cgi;
        _builder = builder;
        _log = log;
    }

    public Task<AuthResult> LoginAsync(LoginRequest request, CancellationToken ct = default)
        => SendAsync(_builder.Build(request.Account, request.Password), "LoginResp", ct);

    /// <summary>Posts a built login request (WeChatLoginProvider sends its WxToken login here too).</summary>
    internal async Task<AuthResult> SendAsync(Cpb_LoginReq req, string logLabel, CancellationToken ct)
    {
        // No access token is passed; ct is given by name to skip that parameter.
        var resp = await _cgi.PostAsync<Cpb_LoginReq, Cpb_LoginResp>(
            CID.CENTER_REQ_LOGIN_REQUEST,
            req,
            Cpb_LoginResp.Parser,
            ct: ct).ConfigureAwait(false);
        // Logging is skipped for failed results and when no logger was supplied.
        if (resp.Body.Result == 0)
            _log?.Info(logLabel + " " + AuthSessionMapper.FormatLoginRespForLog(resp.Body));
        return AuthSessionMapper.FromLoginRespResult(resp.Body);
    }
}
