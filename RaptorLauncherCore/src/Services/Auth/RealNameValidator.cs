using System.Text.RegularExpressions;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

/// <summary>实名信息本地校验，规则与服务器码 27/28/29/41 一致。</summary>
public static class RealNameValidator
{
    /// <summary>
    /// Returns the failure to show, or null when both values pass. Values are trimmed first; the
    /// name is checked before the ID card.
    /// </summary>
    public static AuthResult? Validate(string? realName, string? realIdCard)
    {
        var name = realName?.Trim() ?? "";
        if (name.Length == 0)
        {
            return new AuthResult { Success = false, Message = "请输入真实姓名" };
        }

        // 27: Chinese characters only; 28: 2-10 characters.
        if (!Regex.IsMatch(name, @"^[\u4e00-\u9fff]+$"))
        {
            return Fail(27);
        }

        if (name.Length < 2 || name.Length > 10)
        {
            return Fail(28);
        }

        var idCard = realIdCard?.Trim() ?? "";
        if (idCard.Length == 0)
        {
            return new AuthResult { Success = false, Message = "请输入身份证号" };
        }

        // 29: exactly 18 characters; 41: 17 digits then a digit or X.
        if (idCard.Length != 18)
        {
            return Fail(29);
        }

        if (!Regex.IsMatch(idCard, @"^\d{17}[\dXx]$"))
        {
            return Fail(41);
        }

        return null;
    }

    private static AuthResult Fail(int code) => new()
    {
        Success = false,
        ResultCode = code,
        Message = AuthErrorCatalog.Format(code)
    };
}
