/*
 * Maps each session invalidation reason to the launcher login page message, with a generic
 * re-login message for any unlisted reason.
 */
namespace Raptor.Launcher.Core.Services;

/// <summary>将会话失效原因映射为启动器登录页文案。</summary>
public static class CgiAuthMessages
{
    public static string ForReason(CgiSessionInvalidReason reason) => reason switch
    {
        CgiSessionInvalidReason.Kicked => "您已被踢下线，请返回启动器重新登录",
        CgiSessionInvalidReason.RefreshTokenExpired => "登录已过期，请重新登录",
        CgiSessionInvalidReason.BlackHole => "登录被限制，请稍后再试",
        _ => "登录已失效，请重新登录",
    };
}
