/*
 * Moves an account's phone binding to a new number. ChangeAsync requires a token, runs
 * ValidateRequest, then sends the new phone, verify code, real name and ID card number, all
 * trimmed, to the change-binding command and maps the reply as the other auth services do.
 * ValidateRequest checks identity first through RealNameValidator, then the phone format and a
 * six-character code, stopping at the first failure.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

public sealed class ChangeBindingPhoneService
{
    private readonly CgiClient _cgi;

    public ChangeBindingPhoneService(CgiClient cgi) => _cgi = cgi;

    public async Task<AuthResult> ChangeAsync(
        string accessToken,
        ChangeBindingPhoneRequest request,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return new AuthResult
            {
                Success = false,
                Message = "请先登录",
            };
        }

        var validation = ValidateRequest(request);
        if (validation != null)
            return validation;

        var req = new Cpb_ChangeBindingPhoneReq
        {
            NewPhone = request.NewPhone.Trim(),
            Vertifycode = request.VerifyCode.Trim(),
            RealName = request.RealName.Trim(),
            RealIdCard = request.RealIdCard.Trim(),
        };

        // The reply is parsed with the SMS-send response type; only its Result field is read.
        var resp = await _cgi.PostAsync<Cpb_ChangeBindingPhoneReq, GM_Phone_SendMsgResp>(
            CID.CENTER_REQ_PLAYER_CHANGE_BINDING_PHONE,
            req,
            GM_Phone_SendMsgResp.Parser,
            accessToken,
            ct).ConfigureAwait(false);

        // Success needs both HTTP 200 and a zero result; any other result code is turned into text
        // by the catalog.
        var ok = resp.HttpStatus == 200 && resp.Body.Result == 0;
        return new AuthResult
        {
            Success = ok,
            ResultCode = resp.Body.Result,
            Message = ok ? "换绑成功" : AuthErrorCatalog.Format(resp.Body.Result),
        };
    }

    /// <summary>本地校验换绑参数；失败返回 AuthResult，合法则返回 null。</summary>
    public static AuthResult? ValidateRequest(ChangeBindingPhoneRequest request)
    {
        // Identity errors come first: a request with both a bad name and a bad phone reports only
        // the identity problem.
        var identityError = RealNameValidator.Validate(request.RealName, request.RealIdCard);
        if (identityError != null)
            return identityError;

        var phone = request.NewPhone?.Trim() ?? "";
        if (string.IsNullOrEmpty(phone))
        {
            return new AuthResult
            {
                Success = false,
                Message = "请输入新手机号",
            };
        }

        // Same pattern as the binding flow: 11 digits, starting with 1, with a second digit of 3
        // to 9.
        if (!Regex.IsMatch(phone, @"^1[3-9]\d{9}$"))
        {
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

        // Length is counted after trimming, so surrounding spaces do not count; the characters
        // themselves are not checked, so "abcdef" passes.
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
