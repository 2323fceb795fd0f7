/*
 * Registers new accounts. GetPolicyAsync asks the server which extra steps registration needs, and
 * RegisterAsync builds a login-style request carrying the registration fields and posts it to the
 * register command without a token, mapping the reply through the same AuthSessionMapper used for
 * login.
 */
using System.Threading;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

/// <summary>注册通道（CENTER_REQ_ISMSG + CENTER_REQ_REGISTER_REQUEST）</summary>
public sealed class RegisterService
{
    private readonly CgiClient _cgi;
    private readonly LoginRequestBuilder _builder;
    private readonly FileLogger? _log;

    public RegisterService(CgiClient cgi, LoginRequestBuilder builder, FileLogger? log = null)
    {
        _cgi = cgi;
        _builder = builder;
        _log = log;
    }

    public async Task<RegisterPolicy> GetPolicyAsync(CancellationToken ct = default)
    {
        // The body sent is a Cpb_Common with Result 0; neither the HTTP status nor a result code
        // is checked on the reply.
        var resp = await _cgi.PostAsync<Cpb_Common, Cpb_ISMsgResp>(
            CID.CENTER_REQ_ISMSG,
            new Cpb_Common { Result = 0 },
            Cpb_ISMsgResp.Parser,
            ct: ct).ConfigureAwait(false);
        var body = resp.Body;
        // Each flag is true only for the value 1, so 0 or 2 both read as false; RequiresWx is also
        // false when that field is absent from the reply.
        return new RegisterPolicy
        {
            RequiresSms = body.ISMsg == 1,
            RequiresRegisterCode = body.ISRegisterCode == 1,
            RequiresWx = body.HasISWx && body.ISWx == 1,
        };
    }

    public async Task<AuthResult> RegisterAsync(RegisterRequest request, CancellationToken ct = default)
    {
        var req = _builder.Build(request.Account, request.Password, request.Name, m =>
        {
            m.ConfirmPassword = request.ConfirmPassword;
            m.Vertifycode = request.VerifyCode;
            // Null becomes empty, and the code is trimmed and lower-cased, so " AbC12 " is sent as
            // "abc12"; the other fields go as the caller gave them.
            m.RegisterCode = (request.RegisterCode ?? "").Trim().ToLowerInvariant();
            m.WxToken = request.WxToken;
        });
        var resp = await _cgi.PostAsync<Cpb_LoginReq, Cpb_LoginResp>(
            CID.CENTER_REQ_REGISTER_REQUEST,
            req,
            Cpb_LoginResp.Parser,
            ct: ct).ConfigureAwait(false);
        if (resp.Body.Result == 0)
            _log?.Info("RegisterResp " + AuthSessionMapper.FormatLoginRespForLog(resp.Body));
        return AuthSessionMapper.FromLoginRespResult(resp.Body);
    }
}
