/*
 * Sends SMS verify codes for flows that happen before login, so none of these calls carries an
 * access token. All three methods post a GM_Phone_SendMsgReq to the same command and differ only
 * in the SendMsgType and IsBinding values and in whether password and name are included. Each
 * reads HTTP 200 plus a zero result as success and otherwise formats the code through
 * AuthErrorCatalog.
 */
using System.Threading;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

public sealed class SmsService
{
    private readonly CgiClient _cgi;

    public SmsService(CgiClient cgi) => _cgi = cgi;

    /// <summary>发送注册国内短信验证码（不需登录）</summary>
    public async Task<AuthResult> SendRegisterSmsAsync(string phone, string password, string name, CancellationToken ct = default)
    {
        // Registration sends SendMsgType 1 with IsBinding 0 and includes the password and name;
        // the phone is passed as given, untrimmed.
        var req = new GM_Phone_SendMsgReq
        {
            SendMsgType = 1,
            Phone = phone,
            IsBinding = 0,
            Password = password,
            Name = name,
        };
        var resp = await _cgi.PostAsync<GM_Phone_SendMsgReq, GM_Phone_SendMsgResp>(
            CID.CENTER_REQ_SENDMSG_SMS,
            req,
            GM_Phone_SendMsgResp.Parser,
            ct: ct).ConfigureAwait(false);
        var ok = resp.HttpStatus == 200 && resp.Body.Result == 0;
        var msg = ok ? "验证码已发送" : AuthErrorCatalog.Format(resp.Body.Result);
        return new AuthResult
        {
            Success = ok,
            ResultCode = resp.Body.Result,
            Message = msg,
        };
    }

    /// <summary>发送忘记密码验证码</summary>
    public async Task<AuthResult> SendForgotPasswordSmsAsync(string phone, CancellationToken ct = default)
    {
        // Uses SendMsgType 2 with IsBinding 1 and sends no password or name.
        var req = new GM_Phone_SendMsgReq
        {
            SendMsgType = 2,
            Phone = phone,
            IsBinding = 1,
        };
        var resp = await _cgi.PostAsync<GM_Phone_SendMsgReq, GM_Phone_SendMsgResp>(
            CID.CENTER_REQ_SENDMSG_SMS,
            req,
            GM_Phone_SendMsgResp.Parser,
            ct: ct).ConfigureAwait(false);
        var ok = resp.HttpStatus == 200 && resp.Body.Result == 0;
        var msg = ok ? "验证码已发送" : AuthErrorCatalog.Format(resp.Body.Result);
        return new AuthResult
        {
            Success = ok,
            ResultCode = resp.Body.Result,
            Message = msg,
        };
    }

    /// <summary>发送换绑手机验证码</summary>
    public async Task<AuthResult> SendChangeBindingSmsAsync(string phone, CancellationToken ct = default)
    {
        // Same SendMsgType and IsBinding as PhoneVerifyService.SendVerifySmsAsync, but posted to
        // the shared SMS command and without a token.
        var req = new GM_Phone_SendMsgReq
        {
            SendMsgType = 1,
            Phone = phone,
            IsBinding = 1,
        };
        var resp = await _cgi.PostAsync<GM_Phone_SendMsgReq, GM_Phone_SendMsgResp>(
            CID.CENTER_REQ_SENDMSG_SMS,
            req,
            GM_Phone_SendMsgResp.Parser,
            ct: ct).ConfigureAwait(false);
        var ok = resp.HttpStatus == 200 && resp.Body.Result == 0;
        var msg = ok ? "验证码已发送" : AuthErrorCatalog.Format(resp.Body.Result);
        return new AuthResult
        {
            Success = ok,
            ResultCode = resp.Body.Result,
            Message = msg,
        };
    }
}
