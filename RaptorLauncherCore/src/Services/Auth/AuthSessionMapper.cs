using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

/// <summary>登录/注册响应（Cpb_LoginResp）到 AuthResult / AuthSession 的映射。</summary>
public static class AuthSessionMapper
{
    /// <summary>
    /// Result 0 with a token gives a session; a non-zero Result carries the catalogue text. Result 0
    /// without a token is a failure too, so no blank session is ever stored.
    /// </summary>
    public static AuthResult FromLoginRespResult(Cpb_LoginResp resp)
    {
        if (resp.Result != 0)
        {
            return new AuthResult
            {
                Success = false,
                ResultCode = resp.Result,
                Message = AuthErrorCatalog.Format(resp.Result)
            };
        }

        if (string.IsNullOrWhiteSpace(resp.Token))
        {
            return new AuthResult { Success = false, ResultCode = resp.Result, Message = "登录失败，未获取到登录凭证" };
        }

        var session = new AuthSession
        {
            Token = resp.Token.Trim(),
            Account = resp.Account,
            Name = resp.Name,
            DisplayId = resp.DisplayId,
            Phone = resp.Phone,
            NeedNppa = resp.NeedNppa,
            Setting = resp.Setting,
            // An answer without ISVerify keeps the session's default of 1 (verified).
            ISVerify = resp.HasISVerify ? resp.ISVerify : 1,
            ISMsg = resp.ISMsg,
            ISWx = resp.ISWx,
            CreateTime = resp.CreateTime,
            Language = resp.Language,
            SavedAt = DateTimeOffset.UtcNow
        };
        return new AuthResult
        {
            Success = true,
            ResultCode = 0,
            Message = "登录成功",
            Session = session,
            AccessToken = session.Token,
            Phone = session.Phone
        };
    }

    /// <summary>日志用摘要：token 只记长度，手机号打码。</summary>
    public static string FormatLoginRespForLog(Cpb_LoginResp resp)
    {
        var phone = resp.Phone ?? "";
        var maskedPhone = phone.Length >= 7 ? phone[..3] + "****" + phone[^4..] : (phone.Length > 0 ? "***" : "");
        return $"result={resp.Result} account={resp.Account} name={resp.Name} displayId={resp.DisplayId} " +
               $"phone={maskedPhone} needNppa={resp.NeedNppa} isVerify={resp.ISVerify} isMsg={resp.ISMsg} " +
               $"isWx={resp.ISWx} language={resp.Language} createTime={resp.CreateTime} tokenLen={resp.Token?.Length ?? 0}";
    }
}
