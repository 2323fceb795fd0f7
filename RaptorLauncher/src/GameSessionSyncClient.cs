/*
 * Gives the launcher a static entry point to the game session sync files. Each member passes its
 * arguments unchanged to the member of the same name on GameSessionFileSync, and the file-name
 * constants come from there too, so callers pass only the launcher's local directory and an
 * optional logger.
 */
using System.Collections.Concurrent;
using Raptor.Launcher.Core.Services;
using Raptor.Launcher.Core.Services.Auth;

namespace Raptor.Launcher;

/// <summary>启动器侧：游戏会话同步文件。</summary>
internal static class GameSessionSyncClient
{
    public const string RequestFileName = GameSessionFileSync.RequestFileName;
    public const string GameSessionFileName = GameSessionFileSync.GameSessionFileName;

    public static bool TryRequestSession(string launcherLocalDir, FileLogger? log = null)
        => GameSessionFileSync.TryRequestSession(launcherLocalDir, log);

    public static bool TryReadGameSession(
        string launcherLocalDir,
        out GameSessionFileSync.GameSessionSnapshot snapshot,
        FileLogger? log = null)
        => GameSessionFileSync.TryReadGameSession(launcherLocalDir, out snapshot, log);

    public static void TryClearGameSession(string launcherLocalDir)
        => GameSessionFileSync.TryClearGameSession(launcherLocalDir);
}
