/*
 * Decides whether the launcher, the game build or the asset patch needs refreshing, applies those
 * updates, and starts the game with command-line arguments. CheckAsync fetches the remote config
 * and news, then compares the local version files with the remote game version. When the versions
 * match, it fetches the remote manifests and counts outdated local files. The UpdateCheckResult it
 * builds is what UpdateAsync consumes: either a hand-off to the launcher installer download, or a
 * sync of the game directory followed by the assets directory. The launch context set through
 * SetGameLaunchContext is shared state sent with every remote config fetch, and
 * CheckAndUpdateAsync chains the check and the update.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Raptor.Launcher.Core.Models;
using Raptor.Launcher.Core.Models.Auth;
using Raptor.Launcher.Core.Services.Auth;

namespace Raptor.Launcher.Core.Services;

public sealed class UpdateOrchestrator
{
    private readonly PathLayout _paths;
    private readonly ConfigService _configService;
    private readonly ManifestSyncService _sync;
    private readonly GameProcessService _process;
    private readonly HttpClient _http;
    private readonly LocalSettings _settings;
    private readonly FileLogger? _log;
    private readonly AuthService? _auth;
    private readonly AnnunciateNewsService? _annunciateNews;
    /// <summary>
    /// Starts as Empty and is only replaced through SetGameLaunchContext; it is read on every
    /// remote config fetch and in the check's first log step.
    /// </summary>
    private GameLaunchContext _gameContext = GameLaunchContext.Empty;

    public UpdateOrchestrator(
        PathLayout paths,
        ConfigService configService,
        ManifestSyncService sync,
        GameProcessService process,
        HttpClient http,
        LocalSettings settings,
        FileLogger? log = null,
        AuthService? auth = null,
        AnnunciateNewsService? annunciateNews = null)
    {
        _paths = paths;
        _configService = configService;
        _sync = sync;
        _process = process;
        _http = http;
        _settings = settings;
        _log = log;
        _auth = auth;
        _annunciateNews = annunciateNews;
    }

    /// <summary>
    /// Empty when no game version file exists, which CheckAsync treats as nothing installed: it
    /// compares unequal to any non-empty remote version, and the patch file is then not read at
    /// all.
    /// </summary>
    public string LocalGameVersion => ConfigService.ReadTextFileOrDefault(_paths.GameVersionFile, "");
    /// <summary>
    /// The patch version is kept in a file keyed by game version, so after a game version change
    /// this reads a different file and falls back to "0" until a patch sync writes it.
    /// </summary>
    public string LocalPatchVersion(string gameVersion) => ConfigService.ReadTextFileOrDefault(_paths.PatchVersionFile(gameVersion), "0");

    /// <summary>
    /// Null is normalised to Empty so later reads such as HasPassthrough never dereference null.
    /// </summary>
    public void SetGameLaunchContext(GameLaunchContext context) => _gameContext = context ?? GameLaunchContext.Empty;
    public GameLaunchContext GameLaunchContext => _gameContext;

    /// <summary>
    /// Returns the config even when the news refresh yields nothing; in that case config.News is
    /// left as the fetch produced it.
    /// </summary>
    public async Task<RemoteLauncherConfig> FetchRemoteConfigAsync(CancellationToken ct)
    {
        var remote = await FetchRemoteConfigCoreAsync(ct).ConfigureAwait(false);
        await RefreshNewsAsync(remote, ct).ConfigureAwait(false);
        return remote;
    }

    /// <summary>
    /// Returns false and leaves the config unchanged when no news service was supplied or the fetch
    /// returns null; only a non-null result overwrites config.News. Without an auth service or
    /// session the token passed is null.
    /// </summary>
    public async Task<bool> RefreshNewsAsync(RemoteLauncherConfig config, CancellationToken ct)
    {
        if (_annunciateNews == null)
            return false;

        // Runs before the news fetch so the auth service has been given the settings and the
        // freshly fetched config first; skipped entirely when there is no auth service.
        _auth?.ApplyCgiUrls(_settings, config);
        var accessToken = _auth?.CurrentSession?.Token;
        var news = await _annunciateNews.TryFetchLauncherNewsAsync(accessToken, ct).ConfigureAwait(false);
        if (news == null)
            return false;

        config.News = news;
        return true;
    }

    private string ResolveLauncherDeviceId()
        => DeviceIdService.Get();

    /// <summary>
    /// Sends the local game version, the device id, the current launch context and the session
    /// token, which is null when there is no auth service or no session.
    /// </summary>
    private Task<RemoteLauncherConfig> FetchRemoteConfigCoreAsync(CancellationToken ct)
        => _configService.FetchRemoteAsync(
            _settings,
            ct,
            LocalGameVersion,
            ResolveLauncherDeviceId(),
            _gameContext,
            _auth?.CurrentSession?.Token);

    public async Task<UpdateCheckResult> CheckAsync(
        IProgress<UpdateProgress>? progress,
        CancellationToken ct,
        bool honorGameForce = true)
    {
        // Logs whether the launch context carries passthrough data before any network work starts.
        _log?.Step("CheckUpdate.Begin", _gameContext.HasPassthrough ? "game-passthrough=yes" : "game-passthrough=no");
        progress?.Report(new UpdateProgress
        {
            Stage = UpdateStage.Checking,
            Text = LauncherStatusCatalog.Format(LauncherStatusCode.CheckingUpdate)
        });

        // News is refreshed before the first progress report that carries the config, so listeners
        // receive the config with its news already applied when the refresh succeeds.
        var remote = await FetchRemoteConfigCoreAsync(ct).ConfigureAwait(false);
        await RefreshNewsAsync(remote, ct).ConfigureAwait(false);
        progress?.Report(new UpdateProgress
        {
            Stage = UpdateStage.Checking,
            Text = LauncherStatusCatalog.Format(LauncherStatusCode.CheckingUpdate),
            RemoteConfig = remote
        });

        var gameVersion = remote.ResolveGameVersion();
        var localGame = LocalGameVersion;
        // With no installed game the patch version is reported as "0" without touching any patch
        // version file.
        var localPatch = string.IsNullOrEmpty(localGame) ? "0" : LocalPatchVersion(localGame);

        // launcherLatest is set even when no launcher update is needed, so it can be logged and
        // stored in the result.
        var needsLauncherSelfUpdate = NeedsLauncherSelfUpdate(remote, out var launcherLatest);

        // Example: local "1.2", remote "1.2 ", force off and the exe present gives false, because
        // VersionsEqual trims and ignores case; the integrity scan below then has the final say.
        var needsGameUpdate = !VersionsEqual(localGame, gameVersion)
                              || (honorGameForce && remote.GameForce)
                              || !GameExeExists();

        // Unlike the game flag this ignores a missing executable; the game-implies-patch rule
        // after the scans covers that case.
        var needsPatchUpdate = (honorGameForce && remote.GameForce) || !VersionsEqual(localGame, gameVersion);

        // When the launcher needs an update no manifest is fetched or scanned, and the flags stay
        // purely version-based; UpdateAsync ignores them in that case anyway.
        if (!needsLauncherSelfUpdate)
        {
            // Trailing slashes are removed so the URL builders can join host and path with a
            // single "/".
            var storagePublic = _settings.StoragePublic.TrimEnd('/');
            // The game scan runs only when versions match, force is off or not honoured and the
            // exe exists; otherwise a full game sync is already scheduled.
            if (!needsGameUpdate)
            {
                progress?.Report(new UpdateProgress
                {
                    Stage = UpdateStage.Checking,
                    Text = LauncherStatusCatalog.Format(LauncherStatusCode.FetchingGameManifest),
                    LocalGameVersion = localGame,
                    RemoteGameVersion = gameVersion,
                    LocalPatchVersion = localPatch,
                    RemotePatchVersion = "0"
                });

                // Any exception while fetching or scanning sets the game flag and is logged as a
                // warning instead of failing the whole check.
                try
                {
                    var gameBase = BuildGameBaseUrl(remote, gameVersion, storagePublic);
                    var gameManifestUrl = gameBase + "/Manifest.json";
                    var remoteGameManifest = await ConfigService.FetchManifestAsync(_http, gameManifestUrl, ct, "游戏清单")
                        .ConfigureAwait(false);

                    progress?.Report(new UpdateProgress
                    {
                        Stage = UpdateStage.Checking,
                        Text = LauncherStatusCatalog.Format(LauncherStatusCode.VerifyingGameFiles),
                        LocalGameVersion = localGame,
                        RemoteGameVersion = gameVersion,
                        LocalPatchVersion = localPatch,
                        RemotePatchVersion = "0"
                    });

                    // Compares files under GameDir with the manifest; a single outdated file is
                    // enough to schedule the game sync.
                    var outdated = _sync.CountOutdatedFiles(_paths.GameDir, remoteGameManifest, UpdateStage.Game, ct, progress);
                    if (outdated > 0)
                    {
                        needsGameUpdate = true;
                        _log?.Info($"CheckUpdate game integrity outdated={outdated}/{remoteGameManifest.Files.Count}");
                    }
                }
                catch (Exception ex)
                {
                    needsGameUpdate = true;
                    _log?.Warn("CheckUpdate game integrity failed: " + ex.Message);
                }
            }

            // Runs under the same version and force conditions as the game scan, even if that scan
            // has just flagged an update; the game-implies-patch rule below then sets the patch
            // flag regardless.
            if (!needsPatchUpdate)
            {
                progress?.Report(new UpdateProgress
                {
                    Stage = UpdateStage.Checking,
                    Text = LauncherStatusCatalog.Format(LauncherStatusCode.FetchingPatchManifest),
                    LocalGameVersion = localGame,
                    RemoteGameVersion = gameVersion,
                    LocalPatchVersion = localPatch,
                    RemotePatchVersion = "0"
                });

                try
                {
                    var patchBase = BuildPatchBaseUrl(remote, gameVersion, storagePublic);
                    var patchManifestUrl = patchBase + "/Manifest.db";
                    // The patch manifest is a database file read with patch version "0", the same
                    // value the result later carries as PatchVersion.
                    var remotePatchManifest = await ConfigService.FetchXAssetManifestDbAsync(
                            _http,
                            patchManifestUrl,
                            patchVersion: "0",
                            ct,
                            label: "资源清单")
                        .ConfigureAwait(false);

                    progress?.Report(new UpdateProgress
                    {
                        Stage = UpdateStage.Checking,
                        Text = LauncherStatusCatalog.Format(LauncherStatusCode.VerifyingPatchFiles),
                        LocalGameVersion = localGame,
                        RemoteGameVersion = gameVersion,
                        LocalPatchVersion = localPatch,
                        RemotePatchVersion = "0"
                    });

                    // Patch files are checked against GameAssetsDir, not GameDir, matching where
                    // UpdateAsync syncs them.
                    var outdated = _sync.CountOutdatedFiles(_paths.GameAssetsDir, remotePatchManifest, UpdateStage.Patch, ct, progress);
                    if (outdated > 0)
                    {
                        needsPatchUpdate = true;
                        _log?.Info($"CheckUpdate patch integrity outdated={outdated}/{remotePatchManifest.Files.Count}");
                    }
                }
                catch (Exception ex)
                {
                    // A failed fetch or scan counts as outdated, mirroring the game branch.
                    needsPatchUpdate = true;
                    _log?.Warn("CheckUpdate patch integrity failed: " + ex.Message);
                }
            }
        }

        // Any game update implies a patch update, so a missing exe or a failed game scan also
        // resyncs the assets.
        if (needsGameUpdate)
            needsPatchUpdate = true;

        _log?.Info($"CheckUpdate localLauncher={_settings.LauncherVersion} remoteLauncher={launcherLatest} needsLauncher={needsLauncherSelfUpdate} " +
                   $"localGame={localGame} remoteGame={gameVersion} gameForce={remote.GameForce} honorGameForce={honorGameForce} " +
                   $"localPatch={localPatch} needsGame={needsGameUpdate} needsPatch={needsPatchUpdate}");

        // PatchVersion is fixed at "0"; UpdateAsync writes this value into the patch version file
        // after a patch sync.
        var result = new UpdateCheckResult
        {
            Remote = remote,
            GameVersion = gameVersion,
            PatchVersion = "0",
            LocalGameVersion = localGame,
            LocalPatchVersion = localPatch,
            NeedsGameUpdate = needsGameUpdate,
            NeedsPatchUpdate = needsPatchUpdate,
            NeedsLauncherUpdate = needsLauncherSelfUpdate,
            LauncherLatestVersion = launcherLatest,
            LauncherUrl = remote.LauncherUrl
        };

        UpdateStage stage;
        string text;
        // A launcher update takes priority in the status text even when game or patch updates are
        // also pending; Ready is reported only when nothing is pending.
        if (needsLauncherSelfUpdate)
        {
            stage = UpdateStage.Idle;
            text = LauncherStatusCatalog.Format(LauncherStatusCode.NeedsLauncherUpdate, launcherLatest);
        }
        else if (needsGameUpdate || needsPatchUpdate)
        {
            stage = UpdateStage.Idle;
            text = LauncherStatusCatalog.Format(LauncherStatusCode.UpdateAvailable);
        }
        else
        {
            stage = UpdateStage.Ready;
            text = LauncherStatusCatalog.Format(LauncherStatusCode.UpToDateCanPlay);
        }

        progress?.Report(new UpdateProgress
        {
            Stage = stage,
            Percent = needsLauncherSelfUpdate || needsGameUpdate || needsPatchUpdate ? 0 : 100,
            Text = text,
            LocalGameVersion = localGame,
            RemoteGameVersion = gameVersion,
            LocalPatchVersion = localPatch,
            RemotePatchVersion = "0",
            NeedsUpdate = needsGameUpdate || needsPatchUpdate,
            NeedsLauncherUpdate = needsLauncherSelfUpdate,
            LauncherLatestVersion = launcherLatest,
            LauncherUrl = remote.LauncherUrl
        });

        _log?.Step("CheckUpdate.Done", needsLauncherSelfUpdate ? "launcher update" : (needsGameUpdate || needsPatchUpdate) ? "update available" : "up to date");
        return result;
    }

    public async Task UpdateLauncherAsync(UpdateCheckResult check, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // A no-op unless the check flagged a launcher update, which lets UpdateAsync call it
        // unconditionally on that path.
        if (!check.NeedsLauncherUpdate)
            return;

        var url = check.LauncherUrl?.Trim();
        // A missing URL is reported as an Error progress first and then thrown, so listeners see
        // the failure even if the caller only awaits.
        if (string.IsNullOrWhiteSpace(url))
        {
            var msg = LauncherErrorCatalog.Format(LauncherErrorCode.MissingLauncherUrl);
            _log?.Error(msg);
            progress?.Report(new UpdateProgress
            {
                Stage = UpdateStage.Error,
                Text = LauncherErrorCatalog.Format(LauncherErrorCode.LauncherSelfUpdateFailed),
                Error = msg,
                NeedsLauncherUpdate = true,
                LauncherLatestVersion = check.LauncherLatestVersion
            });
            throw LauncherErrorCatalog.Exception(LauncherErrorCode.MissingLauncherUrl);
        }

        try
        {
            // The fallback name embeds the latest version; an empty version gives
            // "RaptorLauncher-Setup-.exe", which is not whitespace and so is used as given.
            var path = await DownloadLauncherSetupAsync(
                    url,
                    $"RaptorLauncher-Setup-{check.LauncherLatestVersion}.exe",
                    progress,
                    check.LauncherLatestVersion,
                    ct)
                .ConfigureAwait(false);

            // Shell execution starts the downloaded installer as its own process; this method does
            // not wait for it and returns once it is started.
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            _log?.Step("UpdateLauncher.StartedInstaller", path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.Error("UpdateLauncher failed", ex);
            progress?.Report(new UpdateProgress
            {
                Stage = UpdateStage.Error,
                Text = LauncherErrorCatalog.Format(LauncherErrorCode.LauncherSelfUpdateFailed),
                Error = FormatError(ex),
                NeedsLauncherUpdate = true,
                LauncherLatestVersion = check.LauncherLatestVersion,
                LauncherUrl = url
            });
            throw;
        }
    }

    public async Task<string> DownloadLauncherSetupAsync(
        string url,
        string? fallbackFileName = null,
        IProgress<UpdateProgress>? progress = null,
        string? launcherLatestVersion = null,
        CancellationToken ct = default)
    {
        // Returns the final path of the saved installer. The name comes from the response headers,
        // then the URL, then the fallback, and the version label defaults to "test" when none is
        // given.
        if (string.IsNullOrWhiteSpace(url))
            throw LauncherErrorCatalog.Exception(LauncherErrorCode.MissingLauncherUrl);

        url = url.Trim();
        var versionLabel = string.IsNullOrWhiteSpace(launcherLatestVersion)
            ? "test"
            : launcherLatestVersion.Trim();
        var fallback = string.IsNullOrWhiteSpace(fallbackFileName)
            ? $"RaptorLauncher-Setup-{versionLabel}.exe"
            : fallbackFileName!.Trim();
        _log?.Step("UpdateLauncher.Begin", url);

        _paths.EnsureDirectories();
        // A fixed temp name means concurrent downloads would collide; any leftover from an earlier
        // run is deleted before the request.
        var temp = Path.Combine(_paths.DownloadsDir, "launcher-setup.download");
        progress?.Report(new UpdateProgress
        {
            Stage = UpdateStage.Launcher,
            Percent = 0,
            Text = LauncherStatusCatalog.Format(LauncherStatusCode.DownloadingLauncher, versionLabel),
            NeedsLauncherUpdate = true,
            LauncherLatestVersion = versionLabel,
            LauncherUrl = url
        });

        try
        {
            if (File.Exists(temp))
                File.Delete(temp);

            // ResponseHeadersRead streams the body instead of buffering it, which allows per-chunk
            // progress and lets the file name be resolved from the headers before reading.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // Throws for a non-success status before any bytes are written to disk.
            await LauncherHttpException.EnsureSuccessAsync(response, "启动器安装包", url, ct).ConfigureAwait(false);

            var fileName = ResolveInstallerFileName(response, url, fallback);
            var dest = Path.Combine(_paths.DownloadsDir, fileName);
            _log?.Info($"launcher setup fileName={fileName}");

            // A missing Content-Length gives 0, which switches progress to the fixed 50 percent
            // below and leaves BytesTotal at 0 during the download.
            var total = response.Content.Headers.ContentLength ?? 0L;
            var done = 0L;
            var sw = Stopwatch.StartNew();
            await using (var remote = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var local = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                {
                    await local.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    // The floor on elapsed time avoids dividing by zero when the first chunk
                    // arrives immediately.
                    var elapsed = Math.Max(0.001, sw.Elapsed.TotalSeconds);
                    // Example: 40 MB read of 80 MB gives 50; the cap at 99 keeps 100 for the
                    // report after the file has been moved into place.
                    var pct = total > 0 ? Math.Min(99d, done * 100d / total) : 50d;
                    progress?.Report(new UpdateProgress
                    {
                        Stage = UpdateStage.Launcher,
                        Percent = pct,
                        BytesCompleted = done,
                        BytesTotal = total,
                        SpeedBytesPerSecond = done / elapsed,
                        Text = LauncherStatusCatalog.Format(LauncherStatusCode.DownloadingLauncherSetup),
                        NeedsLauncherUpdate = true,
                        LauncherLatestVersion = versionLabel,
                        LauncherUrl = url
                    });
                }
            }

            // Runs after both streams are disposed, so the temp file is closed before the move; an
            // existing installer with the same name is replaced.
            if (File.Exists(dest))
                File.Delete(dest);
            File.Move(temp, dest);
            _log?.Info("launcher setup saved: " + dest);

            progress?.Report(new UpdateProgress
            {
                Stage = UpdateStage.Launcher,
                Percent = 100,
                BytesCompleted = done,
                BytesTotal = total > 0 ? total : done,
                Text = LauncherStatusCatalog.Format(LauncherStatusCode.StartingInstaller),
                NeedsLauncherUpdate = true,
                LauncherLatestVersion = versionLabel,
                LauncherUrl = url
            });
            return dest;
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
        catch
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }

    public async Task UpdateAsync(UpdateCheckResult check, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // A launcher update short-circuits everything else, so game and patch flags are ignored
        // even when set.
        if (check.NeedsLauncherUpdate)
        {
            await UpdateLauncherAsync(check, progress, ct).ConfigureAwait(false);
            return;
        }

        _log?.Step("Update.Begin", $"needsGame={check.NeedsGameUpdate} needsPatch={check.NeedsPatchUpdate}");
        var remote = check.Remote;
        var gameVersion = check.GameVersion;
        var patchVersion = check.PatchVersion;
        // Same host fallback as CheckAsync, so the update uses the URLs the check scanned against.
        var storagePublic = _settings.StoragePublic.TrimEnd('/');

        if (check.NeedsGameUpdate)
        {
            var gameBase = BuildGameBaseUrl(remote, gameVersion, storagePublic);
            var gameManifestUrl = gameBase + "/Manifest.json";
            _log?.Step("Update.GameManifest", gameManifestUrl);
            progress?.Report(new UpdateProgress
            {
                Stage = UpdateStage.Game,
                Text = LauncherStatusCatalog.Format(LauncherStatusCode.FetchingGameManifest),
                RemoteGameVersion = gameVersion,
                LocalGameVersion = check.LocalGameVersion
            });

            // Manifest fetch failures are reported with an Error stage and rethrown; failures
            // inside SyncAsync are not caught here and propagate without that report.
            FileManifest gameManifest;
            try
            {
                gameManifest = await ConfigService.FetchManifestAsync(_http, gameManifestUrl, ct, "游戏清单").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log?.Error("Update.GameManifest failed", ex);
                progress?.Report(new UpdateProgress
                {
                    Stage = UpdateStage.Error,
                    Text = LauncherStatusCatalog.Format(LauncherStatusCode.FetchGameManifestFailed),
                    Error = FormatError(ex),
                    LocalGameVersion = check.LocalGameVersion,
                    RemoteGameVersion = gameVersion,
                    LocalPatchVersion = check.LocalPatchVersion,
                    RemotePatchVersion = patchVersion,
                    NeedsUpdate = true
                });
                throw;
            }

            _log?.Info($"game manifest files={gameManifest.Files.Count}");
            // Paths starting with these relative prefixes are handed to SyncAsync as ones to
            // preserve; for AppName "G" they are "G_Data/Local/" and "Local/". The patch sync
            // passes none.
            var gamePreserveRoots = new[]
            {
                _settings.AppName + "_Data/Local/",
                "Local/"
            };
            await _sync.SyncAsync(
                    gameBase,
                    _paths.GameDir,
                    gameManifest,
                    progress,
                    UpdateStage.Game,
                    ct,
                    preserveRelativePrefixes: gamePreserveRoots)
                .ConfigureAwait(false);

            // Written only after SyncAsync returns, so an interrupted sync leaves the old version
            // on disk and the next check sees a mismatch again.
            ConfigService.WriteTextFile(_paths.GameVersionFile, gameVersion);
            _log?.Info($"wrote game version file: {gameVersion}");
        }

        if (check.NeedsPatchUpdate)
        {
            // The patch URL is built from the game version; patchVersion only reaches the manifest
            // reader and the version file.
            var patchBase = BuildPatchBaseUrl(remote, gameVersion, storagePublic);
            var patchManifestUrl = patchBase + "/Manifest.db";
            _log?.Step("Update.PatchManifest", patchManifestUrl);
            progress?.Report(new UpdateProgress
            {
                Stage = UpdateStage.Patch,
                Text = LauncherStatusCatalog.Format(LauncherStatusCode.FetchingPatchManifest),
                RemoteGameVersion = gameVersion,
                RemotePatchVersion = patchVersion,
                LocalPatchVersion = check.LocalPatchVersion
            });

            FileManifest patchManifest;
            try
            {
                patchManifest = await ConfigService.FetchXAssetManifestDbAsync(
                        _http,
                        patchManifestUrl,
                        patchVersion: patchVersion,
                        ct,
                        label: "资源清单")
                    .ConfigureAwait(false);
                _log?.Info($"patch manifest(db) files={patchManifest.Files.Count}");
            }
            catch (Exception ex)
            {
                _log?.Error("Update.PatchManifest failed", ex);
                progress?.Report(new UpdateProgress
                {
                    Stage = UpdateStage.Error,
                    Text = LauncherStatusCatalog.Format(LauncherStatusCode.FetchPatchManifestFailed),
                    Error = FormatError(ex),
                    LocalGameVersion = check.LocalGameVersion,
                    RemoteGameVersion = gameVersion,
                    LocalPatchVersion = check.LocalPatchVersion,
                    RemotePatchVersion = patchVersion,
                    NeedsUpdate = true
                });
                throw;
            }

            await _sync.SyncAsync(
                    patchBase,
                    _paths.GameAssetsDir,
                    patchManifest,
                    progress,
                    UpdateStage.Patch,
                    ct)
                .ConfigureAwait(false);

            // Stored in the file keyed by the new game version, so LocalPatchVersion(gameVersion)
            // reads it back on the next check.
            ConfigService.WriteTextFile(_paths.PatchVersionFile(gameVersion), patchVersion);
            _log?.Info($"wrote patch version file: {patchVersion}");
        }

        _log?.Step("Update.Done");
        // Reaching this point means every required sync finished, so the local versions are
        // reported as equal to the remote ones.
        progress?.Report(new UpdateProgress
        {
            Stage = UpdateStage.Ready,
            Percent = 100,
            Text = LauncherStatusCatalog.Format(LauncherStatusCode.UpdateCompleteCanPlay),
            LocalGameVersion = gameVersion,
            RemoteGameVersion = gameVersion,
            LocalPatchVersion = patchVersion,
            RemotePatchVersion = patchVersion,
            NeedsUpdate = false
        });
    }

    public async Task CheckAndUpdateAsync(IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // Uses the default honorGameForce, so a remote force flag triggers a full game and patch
        // resync.
        var check = await CheckAsync(progress, ct).ConfigureAwait(false);
        if (check.NeedsLauncherUpdate || check.NeedsGameUpdate || check.NeedsPatchUpdate)
            await UpdateAsync(check, progress, ct).ConfigureAwait(false);
    }

    public Process Launch(RemoteLauncherConfig? remote = null, AuthSession? session = null)
    {
        var exe = _settings.AppName + ".exe";
        // The executable is expected in GameDir under AppName plus ".exe", the same path
        // GameExeExists checks.
        var exePath = Path.Combine(_paths.GameDir, exe);
        _log?.Step("Launch", exePath);

        // Falls back to the auth service's current session; OnGameLaunchPrepared is called
        // whenever a session exists, even one with a blank token.
        session ??= _auth?.CurrentSession;
        if (session != null)
            _auth?.OnGameLaunchPrepared();

        // The channel is passed twice under two argument names, followed by the author.
        var args = new List<string>
        {
            "--channel=" + _settings.Channel,
            "--launcher-channel=" + _settings.Channel,
            "--author=" + _settings.Author
        };

        // The token and the encoded profile are added only for a non-blank token; the profile is
        // omitted when the encoder returns null or empty.
        if (session != null && !string.IsNullOrWhiteSpace(session.Token))
        {
            args.Add("--access-token=" + session.Token.Trim());
            var profile = AuthSessionStore.EncodeProfileForLaunch(session, _log);
            if (!string.IsNullOrEmpty(profile))
                args.Add("--launcher-profile=" + profile);
        }

        // Values remembered in the launcher's Local directory are forwarded; a missing, empty or
        // unreadable file simply omits the argument.
        var lastSelectName = TryReadLauncherLocalFile("LastSelectName");
        if (!string.IsNullOrEmpty(lastSelectName))
            args.Add("--last-select-name=" + lastSelectName);

        var lastServerName = TryReadLauncherLocalFile("LastServerName");
        if (!string.IsNullOrEmpty(lastServerName))
            args.Add("--last-server-name=" + lastServerName);

        return _process.StartGame(exePath, args);
    }

    private string? TryReadLauncherLocalFile(string fileName)
    {
        // Any read error is logged as a warning and treated as absent rather than blocking the
        // launch.
        try
        {
            var path = Path.Combine(_paths.LauncherLocalDir, fileName);
            if (!File.Exists(path))
                return null;

            // U+FEFF is not removed by Trim(), so a leading byte-order mark that survives decoding
            // is stripped separately.
            var text = File.ReadAllText(path, Encoding.UTF8).Trim().Trim('\uFEFF');
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (Exception ex)
        {
            _log?.Warn("read Local/" + fileName + " failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 解析游戏文件根地址：GameUrl 直连，或 Builds/Game/{Author}/{GameVer}/Default/{AppName}。
    /// </summary>
    private string BuildGameBaseUrl(RemoteLauncherConfig remote, string gameVersion, string hostFallback)
    {
        // In staging or production GameUrl is mandatory and used as-is. Elsewhere GameUrl still
        // wins when set, and only otherwise is the host joined with a template or the default
        // path, e.g. host "H", Author "A", version "1.0", AppName "G" gives
        // "H/Builds/Game/A/1.0/Default/G".
        if (_settings.IsStagingOrProd)
        {
            if (string.IsNullOrWhiteSpace(remote.GameUrl))
                throw LauncherErrorCatalog.Exception(LauncherErrorCode.RemoteConfigMissingGameUrl);
            return remote.GameUrl!.Trim().TrimEnd('/');
        }

        if (!string.IsNullOrWhiteSpace(remote.GameUrl))
            return remote.GameUrl!.Trim().TrimEnd('/');

        // ResolveHost receives the config's GameHost and the trimmed StoragePublic setting as the
        // fallback.
        var host = remote.ResolveHost(remote.GameHost, hostFallback);
        var uri = string.IsNullOrWhiteSpace(remote.GameRemoteUri)
            ? $"Builds/Game/{_settings.Author}/{gameVersion}/Default/{_settings.AppName}"
            : ConfigService.ExpandTemplate(remote.GameRemoteUri, _settings, gameVersion, _settings.Platform);
        return host + "/" + uri.Trim('/');
    }

    private string BuildPatchBaseUrl(RemoteLauncherConfig remote, string gameVersion, string hostFallback)
    {
        // PatchHost is preferred and UpdaterPatcherHost is used only when it is null, not when it
        // is empty. The default path, e.g. for Author "A", version "1.0" and Platform "P", is
        // "Builds/Patch/A/1.0/P/Assets".
        var host = remote.ResolveHost(remote.PatchHost ?? remote.UpdaterPatcherHost, hostFallback);
        var uri = string.IsNullOrWhiteSpace(remote.PatchRemoteUri)
            ? $"Builds/Patch/{_settings.Author}/{gameVersion}/{_settings.Platform}/Assets"
            : ConfigService.ExpandTemplate(remote.PatchRemoteUri, _settings, gameVersion, _settings.Platform);
        return host + "/" + uri.Trim('/');
    }

    private bool NeedsLauncherSelfUpdate(RemoteLauncherConfig remote, out string latest)
    {
        // A blank or missing latest version means no launcher update.
        latest = string.IsNullOrWhiteSpace(remote.LauncherLatestVersion)
            ? ""
            : remote.LauncherLatestVersion.Trim();

        if (string.IsNullOrEmpty(latest))
            return false;

        return CompareVersions(latest, _settings.LauncherVersion) > 0;
    }

    private bool GameExeExists()
    {
        var exe = _settings.AppName + ".exe";
        return File.Exists(Path.Combine(_paths.GameDir, exe));
    }

    /// <summary>
    /// Exact text match after trimming and ignoring case, so "1.0" and "1.0.0" count as different
    /// and trigger a game update.
    /// </summary>
    private static bool VersionsEqual(string a, string b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    public static int CompareVersions(string a, string b)
    {
        if (!Version.TryParse(NormalizeVersion(a), out var va))
            va = new Version(0, 0, 0, 0);
        if (!Version.TryParse(NormalizeVersion(b), out var vb))
            vb = new Version(0, 0, 0, 0);
        return va.CompareTo(vb);
    }

    private static string NormalizeVersion(string v)
    {
        v = (v ?? "0").Trim();
        if (string.IsNullOrEmpty(v)) v = "0";
        var parts = v.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var a = parts.Length > 0 ? parts[0].Trim() : "0";
        var b = parts.Length > 1 ? parts[1].Trim() : "0";
        var c = parts.Length > 2 ? parts[2].Trim() : "0";
        var d = parts.Length > 3 ? parts[3].Trim() : "0";
        if (a.Length == 0) a = "0";
        if (b.Length == 0) b = "0";
        if (c.Length == 0) c = "0";
        if (d.Length == 0) d = "0";
        return $"{a}.{b}.{c}.{d}";
    }

    /// <summary>
    /// The name is chosen in this order: the parsed header's FileNameStar, then its FileName, then
    /// a regex pass over the raw header, then the URL's last path segment, then the fallback, then
    /// a constant.
    /// </summary>
    private string ResolveInstallerFileName(HttpResponseMessage response, string installerUrl, string fallback)
    {
        try
        {
            var cd = response.Content.Headers.ContentDisposition;
            if (cd != null)
            {
                var fromStar = SanitizeDownloadFileName(cd.FileNameStar);
                if (!string.IsNullOrEmpty(fromStar))
                    return fromStar!;

                var fromFileName = SanitizeDownloadFileName(cd.FileName);
                if (!string.IsNullOrEmpty(fromFileName))
                    return fromFileName!;
            }
        }
        catch (Exception ex)
        {
            _log?.Warn("ContentDisposition parse failed: " + ex.Message);
        }

        // This raw pass runs when the typed header was absent, threw, or yielded only unusable
        // names.
        if (response.Content.Headers.TryGetValues("Content-Disposition", out var rawValues))
        {
            var raw = string.Join(",", rawValues);
            var parsed = TryParseContentDispositionFileName(raw);
            if (!string.IsNullOrEmpty(parsed))
                return parsed!;

            _log?.Warn("Content-Disposition present but filename parse failed: " + raw);
        }

        try
        {
            var uri = new Uri(installerUrl);
            // AbsolutePath excludes the query, so a path ending in "setup/Installer-2.exe?x=1"
            // yields "Installer-2.exe"; a URL that cannot be parsed as absolute is silently
            // skipped.
            var segment = SanitizeDownloadFileName(Path.GetFileName(uri.AbsolutePath));
            if (!string.IsNullOrEmpty(segment))
                return segment!;
        }
        catch
        {
            // ignore
        }

        if (!string.IsNullOrWhiteSpace(fallback))
            return fallback.Trim();

        return "RaptorLauncher-Setup.exe";
    }

    private static string? TryParseContentDispositionFileName(string disposition)
    {
        if (string.IsNullOrWhiteSpace(disposition))
            return null;

        // The patterns are tried in order: the encoded filename* form, then a quoted filename,
        // then a bare token. The first pattern cannot match "filename*=" because "*" is neither
        // whitespace nor "=".
        var mStar = Regex.Match(disposition, @"filename\*\s*=\s*UTF-8''([^;\s]+)", RegexOptions.IgnoreCase);
        if (mStar.Success)
        {
            try
            {
                // Percent-decoded before sanitising; a decoding error falls through to the plainer
                // patterns.
                var decoded = Uri.UnescapeDataString(mStar.Groups[1].Value.Trim().Trim('"'));
                var safe = SanitizeDownloadFileName(decoded);
                if (!string.IsNullOrEmpty(safe))
                    return safe;
            }
            catch
            {
                // ignore
            }
        }

        // Example: attachment; filename="a b.exe" matches here and keeps the inner space.
        var mQuoted = Regex.Match(disposition, @"filename\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
        if (mQuoted.Success)
        {
            var safe = SanitizeDownloadFileName(mQuoted.Groups[1].Value.Trim());
            if (!string.IsNullOrEmpty(safe))
                return safe;
        }

        // The bare token stops at ";" or whitespace, so an unquoted name containing spaces is cut
        // at the first space.
        var mToken = Regex.Match(disposition, @"filename\s*=\s*([^;\s]+)", RegexOptions.IgnoreCase);
        if (mToken.Success)
        {
            var safe = SanitizeDownloadFileName(mToken.Groups[1].Value.Trim().Trim('"'));
            if (!string.IsNullOrEmpty(safe))
                return safe;
        }

        return null;
    }

    private static string? SanitizeDownloadFileName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // GetFileName drops any directory part, so "../../x.exe" becomes "x.exe" and the result
        // stays inside DownloadsDir.
        var fileName = Path.GetFileName(raw.Trim().Trim('"'));
        if (string.IsNullOrWhiteSpace(fileName))
            return null;

        // Every character from GetInvalidFileNameChars is replaced with "_" rather than removed,
        // so the name keeps its length.
        foreach (var ch in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(ch, '_');

        return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
    }

    /// <summary>UI 展示用：有可用 Message 时直接用，否则按错误码映射。</summary>
    public static string FormatError(Exception ex)
    {
        // Checks run in a fixed order, and the first that applies decides the message: HTTP user
        // message, flattened aggregate, HTTP inner cause, InvalidOperationException message,
        // attached error code, classifier result, then Unknown.
        if (ex is LauncherHttpException http)
            return http.UserMessage;

        if (ex is AggregateException ae)
        {
            // Only the first flattened inner exception is formatted; the aggregate's own message
            // is used only when it has no inner exceptions.
            var inner = ae.Flatten().InnerExceptions.FirstOrDefault();
            if (inner != null)
                return FormatError(inner);
            if (!string.IsNullOrWhiteSpace(ae.Message))
                return ae.Message;
        }

        // An HttpRequestException is unwrapped to its cause; without an inner exception it falls
        // through to the later checks.
        if (ex.InnerException != null && ex is HttpRequestException)
            return FormatError(ex.InnerException);

        if (ex is InvalidOperationException && !string.IsNullOrWhiteSpace(ex.Message))
            return ex.Message;

        // The code must be stored as a boxed int in Data and be a defined enum value; anything
        // else falls through to the classifier.
        if (ex.Data["LauncherErrorCode"] is int code && Enum.IsDefined(typeof(LauncherErrorCode), code))
            return LauncherErrorCatalog.Format((LauncherErrorCode)code);

        var classified = LauncherExceptionClassifier.Classify(ex);
        if (classified != null)
            return LauncherErrorCatalog.Format(classified.Value);

        return LauncherErrorCatalog.Format(LauncherErrorCode.Unknown);
    }
}
