using System.Text;
using System.Text.Json;

namespace Raptor.Launcher.Core.Services.Auth;

/// <summary>
/// 启动器与游戏之间的会话同步文件（启动器 Local 目录）：启动器写 auth.session-request 请求会话，
/// 运行中的游戏经令牌管道（GameTokenIpcServer 的 updateToken，带资料）回复；游戏留下的
/// auth.game-session（token、--launcher-profile 同格式的资料、可选签名）只在启动器启动时
/// 由 AuthService.LoadSession → AuthSessionStore.TryImportGameLoginData 读取。
/// </summary>
public static class GameSessionFileSync
{
    public const string RequestFileName = "auth.session-request";
    public const string GameSessionFileName = "auth.game-session";

    public sealed class GameSessionSnapshot
    {
        public string AccessToken { get; set; } = "";
        /// <summary>与 AuthSessionStore.EncodeProfileForLaunch 相同的编码；可为空。</summary>
        public string Profile { get; set; } = "";
        public string Signature { get; set; } = "";
        public DateTimeOffset WrittenAt { get; set; }
    }

    private sealed class SessionRequest
    {
        public int ProcessId { get; set; }
        public DateTimeOffset RequestedAt { get; set; }
    }

    /// <summary>写入会话请求文件，供运行中的游戏回写会话。</summary>
    public static bool TryRequestSession(string launcherLocalDir, FileLogger? log = null)
    {
        try
        {
            Directory.CreateDirectory(launcherLocalDir);
            var request = new SessionRequest { ProcessId = Environment.ProcessId, RequestedAt = DateTimeOffset.UtcNow };
            File.WriteAllText(Path.Combine(launcherLocalDir, RequestFileName),
                JsonSerializer.Serialize(request, AuthSessionStore.JsonOptions), Encoding.UTF8);
            return true;
        }
        catch (Exception ex)
        {
            log?.Warn("GameSession request write failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>读取游戏留下的会话；文件缺失、损坏或没有 token 时返回 false。</summary>
    public static bool TryReadGameSession(string launcherLocalDir, out GameSessionSnapshot snapshot, FileLogger? log = null)
    {
        snapshot = new GameSessionSnapshot();
        var path = Path.Combine(launcherLocalDir, GameSessionFileName);
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var read = JsonSerializer.Deserialize<GameSessionSnapshot>(File.ReadAllText(path, Encoding.UTF8), AuthSessionStore.JsonOptions);
            if (read == null || string.IsNullOrWhiteSpace(read.AccessToken))
            {
                return false;
            }

            snapshot = read;
            return true;
        }
        catch (Exception ex)
        {
            log?.Warn("GameSession read failed: " + ex.Message);
            return false;
        }
    }

    public static void TryClearGameSession(string launcherLocalDir)
    {
        try
        {
            File.Delete(Path.Combine(launcherLocalDir, GameSessionFileName));
        }
        catch
        {
            // A file still locked by the game is read again next time.
        }
    }
}
