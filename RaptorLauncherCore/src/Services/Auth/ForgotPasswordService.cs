/*
 * Sends a forgot-password reset to the server through the shared CgiClient and turns the reply
 * into an AuthResult. A reset counts as done only when the HTTP status is 200 and the body result
 * is 0; otherwise the message comes from AuthErrorCatalog.Format.
 */
using System.Threading;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

public sealed class ForgotPasswordService
{
    private readonly CgiClient _cgi;

    public ForgotPasswordService(CgiClient cgi) => _cgi = cgi;

    public async Task<AuthResult> ResetAsync(ForgotPasswordRequest request, CancellationToken ct = default)
    {
        // No local checks and no trimming. Every field goes to the server as entered, and the
        // server reports codes such as 12 or 44.
        var req = new Cpb_ForgetThePasswordReq
        {
            Account = request.Account,
            DataType = request.DataType,
            Vertifycode = request.VerifyCode,
            Password = request.Password,
            ConfirmPassword = request.ConfirmPassword,
        };
        var resp = await _cgi.PostAsync<Cpb_ForgetThePasswordReq, Cpb_ForgetThePasswordResp>(
            CID.CENTER_REQ_FORGET_THE_PASSWORD,
            req,
            Cpb_ForgetThePasswordResp.Parser,
            ct: ct).ConfigureAwait(false);
        // Both checks must hold, so a result of 0 alone is not enough.
        var ok = resp.HttpStatus == 200 && resp.Body.Result == 0;
        // A failed reset with result 44, for example, reads as the verification-code error text,
        // and the raw code is kept in ResultCode.
        var msg = ok ? "密码已重置" : AuthErrorCatalog.Format(resp.Body.Result);
        return new AuthResult
        {
            Success = ok,
            ResultCode = resp.Body.Result,
            Message = msg,
        };
    }
}
