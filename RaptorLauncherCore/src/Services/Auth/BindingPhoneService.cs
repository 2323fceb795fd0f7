/*
 * Binds a phone number to a logged-in account by sending the SMS verify code to the center server.
 * BindAsync checks for a token, runs the local ValidateRequest checks, then posts only the trimmed
 * code with the access token and maps the reply to an AuthResult. ValidateRequest is static and
 * public, so it can also be called on its own without a service instance.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

public sealed class BindingPhoneService
{
    private readonly CgiClient _cgi;

    public BindingPhoneService(CgiClient cgi) => _cgi = cgi;

    public async Task<AuthResult> BindAsync(string accessToken, BindPhoneRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return new AuthResult
            {
                Success = false,
                Message = "请先登录",
            };
        }

        // Validation rejects a null or blank VerifyCode, which is what keeps the Trim calls below
        // from throwing.
        var validation = ValidateRequest(request);
        if (validation != null)
            return validation;

        // The phone number is not part of the request; only the code goes to the server.
        var req = new Cpb_MsgVertifycodeReq
        {
            Vertifycode = request.VerifyCode.Trim(),
        };

        var resp = await _cgi.PostAsync<Cpb_MsgVertifycodeReq, Cpb_BindingPhoneResp>(
            CID.CENTER_REQ_PLAYER_BINDING,
            req,
            Cpb_BindingPhoneResp.Parser,
            accessToken,
            ct).ConfigureAwait(false);

        var ok = resp.HttpStatus == 200 && resp.Body.Result == 0;
        // Prefers the phone the server reports; if that is blank, falls back to the number the
        // user typed, trimmed. A failed call yields an empty string.
        var boundPhone = ok
            ? (string.IsNullOrWhiteSpace(resp.Body.Phone) ? request.Phone.Trim() : resp.Body.Phone.Trim())
            : "";

        return new AuthResult
        {
            Success = ok,
            ResultCode = resp.Body.Result,
            Message = ok ? "绑定成功" : AuthErrorCatalog.Format(resp.Body.Result),
            Phone = boundPhone,
        };
    }

    /// <summary>本地校验绑定手机参数；失败返回 AuthResult，合法则返回 null。</summary>
    public static AuthResult? ValidateRequest(BindPhoneRequest request)
    {
        var phone = request.Phone?.Trim() ?? "";
        if (string.IsNullOrEmpty(phone))
        {
            return new AuthResult
            {
                Success = false,
                Message = "请输入手机号",
            };
        }

        // Eleven digits, starting with 1 and then 3 to 9: "13812345678" passes, "12812345678"
        // fails on its second digit and "1381234567" fails on length.
        if (!Regex.IsMatch(phone, @"^1[3-9]\d{9}$"))
        {
            // Only this failure carries a code, 45, the catalog's invalid-phone entry; the other
            // failures leave ResultCode at its default.
            return new AuthResult
            {
                Success = false,
                ResultCode = 45,
                Message = "请输入正确的手机号",
            };
        }

        var code = request.VerifyCode?.Trim() ?? "";
        if (string.IsNullOrEmpty(code))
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
