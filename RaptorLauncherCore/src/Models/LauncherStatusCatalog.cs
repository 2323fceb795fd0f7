/*
 * Maps LauncherStatusCode values to Chinese status-bar text, filling positional arguments through
 * the local Arg helper, and maps UpdateStage values to short labels. No error-code suffix is added
 * here. MigrationFailed is the exception: it borrows its whole text, suffix rules included, from
 * LauncherErrorCatalog.Format.
 */
namespace Raptor.Launcher.Core.Models;

/// <summary>
/// <see cref="LauncherStatusCode"/> → 状态栏中文文案的集中目录。
/// </summary>
public static class LauncherStatusCatalog {
    /// <summary>
    /// The verifying codes show a counter only when at least two args are passed. For example,
    /// (120, 3400) gives "正在校验本地游戏文件... 120/3400", and a single arg drops the counter. Other codes
    /// read missing args as empty, so NeedsLauncherUpdate with no args gives "启动器需要更新到 ".
    /// </summary>
    public static string Format(LauncherStatusCode code, params object?[] args) {
        // A code without its own arm displays its first argument as the whole text, or an empty
        // string when there is none. This lets callers pass free-form messages.
        return code switch {
            LauncherStatusCode.CheckingUpdate => "正在检查更新...",
            LauncherStatusCode.WaitingGameExit => "检测到游戏正在运行，请关闭游戏后继续...",
            LauncherStatusCode.ClosingGame => "正在关闭游戏...",
            LauncherStatusCode.VerifyingGameFiles =>
                args.Length >= 2
                    ? "正在校验本地游戏文件... " + Arg(0) + "/" + Arg(1)
                    : "正在校验本地游戏文件...",
            LauncherStatusCode.VerifyingPatchFiles =>
                args.Length >= 2
                    ? "正在校验本地资源文件... " + Arg(0) + "/" + Arg(1)
                    : "正在校验本地资源文件...",
            LauncherStatusCode.WelcomePleaseCheck => "请点击开始游戏",
            LauncherStatusCode.UpdateAvailable => "发现可用更新",
            LauncherStatusCode.UpToDate => "已是最新版本",
            LauncherStatusCode.UpToDateCanPlay => "已是最新版本，可以开始游戏",
            LauncherStatusCode.NeedsLauncherUpdate => "启动器需要更新到 " + Arg(0),
            LauncherStatusCode.PleaseUpdateLauncherFirst => "请先更新启动器",
            LauncherStatusCode.DownloadingLauncher => "正在下载启动器 " + Arg(0) + "...",
            LauncherStatusCode.DownloadingLauncherSetup => "下载启动器安装包...",
            LauncherStatusCode.StartingInstaller => "正在启动安装程序...",
            LauncherStatusCode.InstallerStarted => "已启动安装程序，请按提示完成启动器更新",
            LauncherStatusCode.FetchingGameManifest => "正在获取游戏清单...",
            LauncherStatusCode.DownloadingGamePackage => "正在下载游戏...",
            LauncherStatusCode.FetchGameManifestFailed => "获取游戏清单失败",
            LauncherStatusCode.FetchingPatchManifest => "正在获取资源清单...",
            LauncherStatusCode.DownloadingPatchResources => "正在下载资源...",
            LauncherStatusCode.FetchPatchManifestFailed => "获取资源清单失败",
            LauncherStatusCode.PatchCheckSkipped => "资源检查跳过: " + Arg(0),
            LauncherStatusCode.UpdateCompleteCanPlay => "更新完成，可以开始游戏",
            LauncherStatusCode.StartingGame => "正在启动游戏...",
            LauncherStatusCode.GameAlreadyRunning => "游戏运行中",
            LauncherStatusCode.SyncAlreadyLatest => Arg(0) + " 已是最新",
            LauncherStatusCode.SyncDownloadingFile => "正在下载文件...",
            LauncherStatusCode.SyncComplete => Arg(0) + " 更新完成",
            LauncherStatusCode.MigrationDetecting => "正在检测旧安装包...",
            LauncherStatusCode.MigrationCopying => "正在迁移旧资源...",
            LauncherStatusCode.MigrationCopyDone => "旧资源迁移完成（约 " + Arg(0) + "），随后仅补齐差异文件",
            LauncherStatusCode.MigrationPlayerFiles => "正在迁移游戏文件...",
            LauncherStatusCode.MigrationLocalCache => "正在迁移本地资源缓存...",
            LauncherStatusCode.MigrationScanning => "正在统计待迁移文件...（已扫描 " + Arg(0) + "）",
            LauncherStatusCode.MigrationWorking => "正在迁移旧资源... " + Arg(0) + " / " + Arg(1),
            LauncherStatusCode.MigrationSkippedDone => "已完成过旧包迁移，跳过",
            LauncherStatusCode.MigrationSkippedHasAssets => "新目录已有资源，跳过迁移",
            LauncherStatusCode.MigrationNoSource => "未发现可迁移的旧安装包",
            LauncherStatusCode.MigrationSameDir => "旧安装目录已是启动器游戏目录",
            LauncherStatusCode.MigrationCompleted => "已从旧安装完成迁移",
            LauncherStatusCode.MigrationFailed => LauncherErrorCatalog.Format(LauncherErrorCode.MigrationFailed),
            _ => Arg(0) ?? ""
        };

        // Same lookup rule as the error catalog: an index out of range, a null element or a null
        // ToString yields the fallback, which defaults to "".
        string? Arg(int i, string? fallback = "") =>
            i >= args.Length || args[i] is null ? fallback : args[i]!.ToString() ?? fallback;
    }

    /// <summary>
    /// A stage without its own arm falls back to its enum name, so new stages still get a label,
    /// though an English one.
    /// </summary>
    public static string StageLabel(UpdateStage stage) => stage switch {
        UpdateStage.Game => "游戏",
        UpdateStage.Patch => "资源",
        UpdateStage.Launcher => "启动器",
        UpdateStage.Checking => "检查",
        UpdateStage.Launching => "启动",
        _ => stage.ToString()
    };
}
