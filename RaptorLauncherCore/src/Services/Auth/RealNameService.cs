/*
 * Submits a real-name identity check for the logged-in user. Inputs are validated locally, then
 * trimmed into a protobuf request posted with the user's access token, and the server result code
 * is turned into an AuthResult.
 */
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

public sealed class RealNameService
{
    private readonly CgiClient _cgi;

    public RealNameService(CgiClient cgi) => _cgi = cgi;

    public async Task<AuthResult> SubmitAsync(string accessToken, string realName, string realIdCard, CancellationToken ct = default)
    {
        var validation = RealNameValidator.Validate(realName, realIdCard);
        // A non-null validator result is a ready-made failure and is returned without sending a
        // request.
        if (validation != null) return validation;

        var req = new Cpb_RealNameAnnunciateReq
        {
            RealName = realName.Trim(),
            RealIdCard = realIdCard.Trim()
        };

        var resp = await _cgi.PostAsync(
            CID.CENTER_REQ_REALNAME_ANNUNCIATE,
            req,
            Cpb_RealNameAnnunciateResp.Parser,
            accessToken,
            ct).ConfigureAwait(false);

        var code = resp.Body.Result;
        // 0 成功；30 表示已通过实名验证（客户端视为可继续）
        if (code == 0 || code == 30)
        {
            return new AuthResult
            {
                Success = true,
                ResultCode = code,
                Message = code == 30 ? AuthErrorCatalog.Format(code) : "实名认证成功"
            };
        }

        return new AuthResult
        {
            Success = false,
            ResultCode = code,
            Message = AuthErrorCatalog.Format(code)
        };
    }
}
