namespace Raptor.Launcher.Core;

/// <summary>
/// Where the launcher and the game live, under the launcher's install folder. The launcher's own
/// files go to <c>{Root}/{ProductName}</c> and the game to <c>{Root}/{AppName}</c>; the previous
/// layout kept the game in <c>LocalAppData/{ProductName}/Game</c> (see LegacyInstallMigrator).
/// </summary>
public sealed class PathLayout
{
    public PathLayout(string productName, string appName, string baseDir)
    {
        ProductName = productName;
        AppName = appName;
        Root = Path.GetFullPath(baseDir);
    }

    public string ProductName { get; }
    public string AppName { get; }
    public string Root { get; }

    public string LauncherDir => Path.Combine(Root, ProductName);
    public string LauncherLocalDir => Path.Combine(LauncherDir, "Local");
    public string LogDir => Path.Combine(LauncherDir, "Logs");
    public string DownloadsDir => Path.Combine(LauncherDir, "Downloads");

    public string GameDir => Path.Combine(Root, AppName);
    public string GameDataDir => Path.Combine(GameDir, AppName + "_Data");
    public string GameLocalDir => Path.Combine(GameDataDir, "Local");
    public string GameAssetsDir => Path.Combine(GameLocalDir, "Assets");

    /// <summary>"version" at the game's root, a name ManifestSyncService never deletes.</summary>
    public string GameVersionFile => Path.Combine(GameDir, "version");

    /// <summary>
    /// The patch version of one game version, kept in Local under the game version's name (the
    /// file LegacyInstallMigrator reads back as a version hint).
    /// </summary>
    public string PatchVersionFile(string gameVersion) => Path.Combine(GameLocalDir, gameVersion.Trim());

    public void EnsureDirectories()
    {
        Directory.CreateDirectory(LauncherDir);
        Directory.CreateDirectory(LogDir);
        Directory.CreateDirectory(DownloadsDir);
        Directory.CreateDirectory(GameDir);
    }
}
