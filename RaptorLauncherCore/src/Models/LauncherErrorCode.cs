namespace Raptor.Launcher.Core.Models;

/// <summary>
/// Codes shown to players as "（错误码 N）". CheckFailed..LauncherSelfUpdateFailed stay contiguous
/// and in this order: LauncherErrorCatalog.Format tests that range.
/// </summary>
public enum LauncherErrorCode
{
    Unknown = 0,

    HttpNotFound = 1001,
    HttpForbidden,
    HttpUnauthorized,
    HttpServerError,
    HttpOther,
    NetworkError,

    RemoteConfigEmpty = 2001,
    RemoteConfigMissingGameVersion,
    MissingLauncherUrl,
    RemoteConfigMissingGameUrl,
    ManifestEmpty,
    ManifestMd5Mismatch,
    ManifestDbFormatInvalid,
    ManifestDbSizeInvalid,
    ManifestDbEmpty,

    DownloadFailed = 3001,
    DownloadMd5Mismatch,
    DownloadSizeMismatch,
    SyncFailed,

    DiskFull = 4001,
    AccessDenied,
    PathTooLong,
    FileLocked,
    LocalIoError,

    GameExeNotFound = 5001,
    GameStartFailed,
    GameStillRunning,

    CheckFailed = 6001,
    UpdateFailed,
    RepairFailed,
    LaunchFailed,
    LauncherSelfUpdateFailed,

    WebViewInitFailed = 7001,
    MigrationFailed
}
