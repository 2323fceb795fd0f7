/*
 * Handles account cancellation through two calls that both need an access token: SendSmsAsync asks
 * the server for a verify code and SubmitAsync sends a code back to file the cancellation request.
 * Neither call checks that the other ran. Each treats HTTP status 200 plus a zero result code as
 * success and otherwise takes its text from AuthErrorCatalog.Format.
 */
using System.Threading;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

public sealed class CancelAccountService
{
    private readonly CgiClient _cgi;

    public CancelAccountService(CgiClient cgi) => _cgi = cgi;

    public async Task<AuthResult> SendSmsAsync(string accessToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return new AuthResult
            {
                Success = false,
                Message = "请先登录",
            };
        }

        // No request message is passed; only the command id, response parser, token and
        // cancellation token go to the CGI client.
        var resp = await _cgi.PostEmptyAsync<GM_Phone_SendMsgResp>(
            CID.CENTER_REQ_SENDMSG_CANCEL_ACCOUNT_SMS,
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

    public async Task<AuthResult> SubmitAsync(string accessToken, string verifyCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return new AuthResult
            {
                Success = false,
                Message = "请先登录",
            };
        }

        // Runs before any network call; a null verifyCode is rejected here, so the later Trim
        // cannot throw.
        var validation = ValidateVerifyCode(verifyCode);
        if (validation != null)
            return validation;

        var req = new Cpb_MsgVertifycodeReq
        {
            Vertifycode = verifyCode.Trim(),
        };

        var resp = await _cgi.PostAsync<Cpb_MsgVertifycodeReq, Cpb_Common>(
            CID.CENTER_REQ_PLAYER_CANCEL_ACCOUNT,
            req,
            Cpb_Common.Parser,
            accessToken,
            ct).ConfigureAwait(false);

        var ok = resp.HttpStatus == 200 && resp.Body.Result == 0;
        return new AuthResult
        {
            Success = ok,
            ResultCode = resp.Body.Result,
            Message = ok ? "注销申请已提交" : AuthErrorCatalog.Format(resp.Body.Result),
        };
    }

    /// <summary>
    /// Trims before measuring, so " 123456 " passes and "12345" fails on length; null is treated as
    /// empty. Returns null when the code is acceptable.
    /// </summary>
    public static AuthResult? ValidateVerifyCode(string verifyCode)
    {
        var code = (verifyCode ?? "").Trim();
        if (code.Length == 0)
        {
            return new AuthResult
            {
                Success = false,
                Message = "请输入验证码",
            };
        }

        if (code.Length != 6)
        {
            return new AuthResult
            {
                Success = false,
                Message = "验证码长度错误",
            };
        }

        return null;
    }
}
