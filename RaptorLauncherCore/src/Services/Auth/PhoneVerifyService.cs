/*
 * Verifies a logged-in account's phone in two calls: SendVerifySmsAsync requests a code for a
 * given number and SubmitVerifyAsync sends the code back. Both need an access token and read
 * success as HTTP 200 plus a zero result. A successful submit can carry a fresh access token in
 * the reply, which is passed on in the AuthResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

public sealed class PhoneVerifyService
{
    private readonly CgiClient _cgi;

    public PhoneVerifyService(CgiClient cgi) => _cgi = cgi;

    public async Task<AuthResult> SendVerifySmsAsync(string accessToken, string phone, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return new AuthResult { Success = false, Message = "请先登录" };
        }

        // A null phone is sent as empty; the number is neither trimmed nor pattern-checked here,
        // unlike the binding services.
        var req = new GM_Phone_SendMsgReq
        {
            Phone = phone ?? "",
            SendMsgType = 1,
            IsBinding = 1,
        };
        var resp = await _cgi.PostAsync<GM_Phone_SendMsgReq, GM_Phone_SendMsgResp>(
            CID.CENTER_REQ_SENDMSG_VERIFY_SMS,
            req,
            GM_Phone_SendMsgResp.Parser,
            accessToken,
            ct).ConfigureAwait(false);
        var ok = resp.HttpStatus == 200 && resp.Body.Result == 0;
        return new AuthResult
        {
            Success = ok,
            ResultCode = resp.Body.Result,
            Message = ok ? "验证码已发送" : AuthErrorCatalog.Format(resp.Body.Result),
        };
    }

    public async Task<AuthResult> SubmitVerifyAsync(string accessToken, string verifyCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return new AuthResult { Success = false, Message = "请先登录" };
        }

        var code = (verifyCode ?? "").Trim();
        // Only emptiness is checked here; there is no six-character check as in the bind and
        // cancel flows.
        if (code.Length == 0)
        {
            return new AuthResult { Success = false, Message = "请输入验证码" };
        }

        var req = new Cpb_MsgVertifycodeReq { Vertifycode = code };
        var resp = await _cgi.PostAsync<Cpb_MsgVertifycodeReq, Cpb_Common>(
            CID.CENTER_REQ_PLAYER_VERIFY,
            req,
            Cpb_Common.Parser,
            accessToken,
            ct).ConfigureAwait(false);
        var ok = resp.HttpStatus == 200 && resp.Body.Result == 0;
        var newToken = "";
        // The first entry of Params is read as the new access token: Params ["tok"] gives "tok",
        // while an empty list or a failed call gives an empty string.
        if (ok && resp.Body.Params.Count > 0)
            newToken = resp.Body.Params[0] ?? "";
        return new AuthResult
        {
            Success = ok,
            ResultCode = resp.Body.Result,
            Message = ok ? "手机校验成功" : AuthErrorCatalog.Format(resp.Body.Result),
            AccessToken = newToken,
        };
    }
}
