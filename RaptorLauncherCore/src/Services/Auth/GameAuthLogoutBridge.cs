using System.Text;
using System.Text.Json;

namespace Raptor.Launcher.Core.Services.Auth;

/// <summary>
/// 游戏侧登出（被踢、凭证过期等）留给启动器的 pendingLogout 文件（启动器 Local 目录）：
/// 游戏退出后启动器读取一次并删除；新会话建立时清除残留。
/// </summary>
public static class GameAuthLogoutBridge
{
    public const string PendingLogoutFileName = "auth.pending-logout";

    public sealed class PendingLogout
    {
        /// <summary>CgiSessionInvalidReason 名称，如 "Kicked"、"refresh_token_expired"。</summary>
        public string Reason { get; set; } = "";
        public string? Message { get; set; }
    }

    public static void ClearPendingLogout(string launcherLocalDir)
    {
        try
        {
            File.Delete(Path.Combine(launcherLocalDir, PendingLogoutFileName));
        }
        catch
        {
            // Left for TryConsume: the next session still clears or consumes it.
        }
    }

    /// <summary>读取并删除 pendingLogout；没有或无法读取时返回 false。</summary>
    public static bool TryConsume(string launcherLocalDir, out PendingLogout pending)
    {
        pending = new PendingLogout();
        var path = Path.Combine(launcherLocalDir, PendingLogoutFileName);
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var text = File.ReadAllText(path, Encoding.UTF8);
            File.Delete(path);
            pending = JsonSerializer.Deserialize<PendingLogout>(text, AuthSessionStore.JsonOptions) ?? pending;
            return true;
        }
        catch (JsonException)
        {
            // A file that is not JSON still means the game signed out; the reason stays unknown.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>原因名（忽略大小写、'_' 与 '-'）映射为 CgiSessionInvalidReason，未知为 Unknown。</summary>
    public static CgiSessionInvalidReason MapReason(string? reason)
    {
        var name = (reason ?? "").Replace("_", "").Replace("-", "").Trim();
        return !int.TryParse(name, out _) && Enum.TryParse<CgiSessionInvalidReason>(name, true, out var mapped)
            ? mapped
            : CgiSessionInvalidReason.Unknown;
    }
}
