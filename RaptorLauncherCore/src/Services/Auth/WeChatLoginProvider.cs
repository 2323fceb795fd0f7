using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

/// <summary>微信扫码会话的用途（Cpb_WxPCTicketReq.Purpose）。</summary>
public enum WxAuthPurpose
{
    Register = 1,
    Login = 2,
}

/// <summary>微信扫码：申请二维码会话、轮询扫码状态、用扫码凭证登录。</summary>
public interface IWeChatLoginProvider
{
    Task<WxAuthSession> CreateSessionAsync(WxAuthPurpose purpose, CancellationToken ct = default);

    Task<WxPollResult> PollAsync(string token, CancellationToken ct = default);

    Task<AuthResult> LoginWithWeChatTokenAsync(string wxToken, CancellationToken ct = default);
}

/// <summary>
/// CENTER_REQ_WX_PC_TICKET / CENTER_REQ_WX_AUTH_POLL over CGI; the WeChat sign-in itself is a login
/// request carrying the ticket token as WxToken.
/// </summary>
public sealed class WeChatLoginProvider : IWeChatLoginProvider
{
    /// <summary>WxPollResult.AuthStatus values.</summary>
    private const int AuthStatusFailed = -1, AuthStatusPending = 0, AuthStatusConfirmed = 1,
        AuthStatusAlreadyRegistered = 2, AuthStatusNotRegistered = 3;

    private readonly CgiClient _cgi;
    private readonly LoginRequestBuilder _builder;
    private readonly FileLogger? _log;
    private readonly LoginService _login;

    public WeChatLoginProvider(CgiClient cgi, LoginRequestBuilder builder, FileLogger? log = null)
    {
        _cgi = cgi;
        _builder = builder;
        _log = log;
        _login = new LoginService(cgi, builder, log);
    }

    /// <summary>
    /// A refused ticket throws InvalidOperationException with the catalogue text, which
    /// AuthErrorCatalog.FormatException shows as it stands.
    /// </summary>
    public async Task<WxAuthSession> CreateSessionAsync(WxAuthPurpose purpose, CancellationToken ct = default)
    {
        var resp = await _cgi.PostAsync<Cpb_WxPCTicketReq, Cpb_WxPCTicketResp>(
            CID.CENTER_REQ_WX_PC_TICKET,
            new Cpb_WxPCTicketReq { Purpose = (int)purpose },
            Cpb_WxPCTicketResp.Parser,
            ct: ct).ConfigureAwait(false);
        var body = resp.Body;
        if (resp.HttpStatus != 200 || body.Result != 0 || string.IsNullOrWhiteSpace(body.Token))
        {
            _log?.Warn($"Wx ticket failed status={resp.HttpStatus} result={body.Result}");
            throw new InvalidOperationException(AuthErrorCatalog.Format(body.Result != 0 ? body.Result : 80));
        }

        _log?.Info($"Wx ticket ok purpose={purpose}");
        return new WxAuthSession { Token = body.Token.Trim(), AuthUrl = body.AuthURL.Trim() };
    }

    /// <summary>
    /// 0 = scan confirmed, 82 = waiting for the scan, 81 = this WeChat already has an account,
    /// 13 = no account for this WeChat; anything else (83 expired included) ends polling.
    /// </summary>
    public async Task<WxPollResult> PollAsync(string token, CancellationToken ct = default)
    {
        var resp = await _cgi.PostAsync<Cpb_WxAuthPollReq, Cpb_WxAuthPollResp>(
            CID.CENTER_REQ_WX_AUTH_POLL,
            new Cpb_WxAuthPollReq { Token = token?.Trim() ?? "" },
            Cpb_WxAuthPollResp.Parser,
            ct: ct).ConfigureAwait(false);
        var code = resp.HttpStatus == 200 ? resp.Body.Result : (resp.Body.Result != 0 ? resp.Body.Result : 1);
        var status = code switch
        {
            0 => AuthStatusConfirmed,
            82 => AuthStatusPending,
            81 => AuthStatusAlreadyRegistered,
            13 => AuthStatusNotRegistered,
            _ => AuthStatusFailed,
        };
        return new WxPollResult
        {
            ResultCode = code,
            AuthStatus = status,
            Message = code == 0 ? "扫码成功" : AuthErrorCatalog.Format(code),
            IsPending = status == AuthStatusPending,
            IsSuccess = status == AuthStatusConfirmed,
            IsAlreadyRegistered = status == AuthStatusAlreadyRegistered,
            IsNotRegistered = status == AuthStatusNotRegistered,
        };
    }

    public async Task<AuthResult> LoginWithWeChatTokenAsync(string wxToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(wxToken))
        {
            return new AuthResult { Success = false, Message = "请先扫码" };
        }

        return await _login.SendAsync(_builder.Build("", "", null, m => m.WxToken = wxToken.Trim()), "WxLoginResp", ct).ConfigureAwait(false);
    }
}
