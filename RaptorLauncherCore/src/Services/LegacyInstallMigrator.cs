/*
 * Moves or copies a previous game install into the launcher's own game folder the first time it
 * runs, and writes a marker file so later runs skip the work. Migrate checks, in order: the
 * marker, an already populated destination, whether a source can be found, and whether the source
 * is the destination itself. FindBestLegacyInstall gathers candidate roots from LocalAppData,
 * uninstall registry keys, configured roots and two fixed LocalAppData layouts, then keeps the
 * highest score. Transfer first tries to move or copy the whole `_Data` folder. If that is not
 * possible, it copies the player files and the Local data separately. Both paths use
 * TransferDirectoryWithProgress, which maps bytes done onto a slice of the overall percent range.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Raptor.Launcher.Core.Models;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// Limited to Windows because candidate discovery and the version hint read the Windows registry.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LegacyInstallMigrator
{
    private readonly PathLayout _paths;
    private readonly LocalSettings _settings;
    /// <summary>
    /// Optional logger; every log call is null-conditional, so migration behaves the same without
    /// one.
    /// </summary>
    private readonly FileLogger? _log;

    public LegacyInstallMigrator(PathLayout paths, LocalSettings settings, FileLogger? log = null)
    {
        _paths = paths;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// This class only checks whether the file exists; its text is informational.
    /// </summary>
    public string MarkerFile => Path.Combine(_paths.LauncherDir, "migration.done");

    /// <summary>
    /// Returns a result in every case and does not throw for transfer failures. A failed transfer
    /// returns Migrated = false and writes no marker, so the next call tries again.
    /// </summary>
    public MigrationResult Migrate(IProgress<UpdateProgress>? progress = null)
    {
        // The directories must exist before the marker can be written or the destination
        // inspected.
        _paths.EnsureDirectories();
        _log?.Step("Migration.Begin");

        if (File.Exists(MarkerFile))
        {
            _log?.Info("migration skipped: marker exists");
            return new MigrationResult
            {
                Attempted = true,
                Skipped = true,
                Message = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationSkippedDone),
            };
        }

        // Any file anywhere under the assets folder counts as populated, even an empty one.
        if (Directory.Exists(_paths.GameAssetsDir) &&
            Directory.EnumerateFiles(_paths.GameAssetsDir, "*", SearchOption.AllDirectories).Any())
        {
            WriteMarker("destination-already-populated");
            _log?.Info("migration skipped: destination already populated");
            return new MigrationResult
            {
                Attempted = true,
                Skipped = true,
                Message = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationSkippedHasAssets),
            };
        }

        progress?.Report(new UpdateProgress
        {
            Stage = UpdateStage.Checking,
            Text = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationDetecting),
        });

        var legacy = FindBestLegacyInstall();
        if (legacy is null)
        {
            WriteMarker("no-legacy-install");
            _log?.Info("migration skipped: no legacy install");
            return new MigrationResult
            {
                Attempted = true,
                Skipped = true,
                Message = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationNoSource),
            };
        }

        _log?.Info($"migration source={legacy.Root} app={legacy.AppName} score={legacy.Score}");

        // Moving a folder onto itself would be meaningless, so this is recorded as done.
        if (PathsEqual(legacy.Root, _paths.GameDir))
        {
            WriteMarker("source-is-destination");
            return new MigrationResult
            {
                Attempted = true,
                Skipped = true,
                SourceRoot = legacy.Root,
                Message = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationSameDir),
            };
        }

        progress?.Report(new UpdateProgress
        {
            Stage = UpdateStage.Checking,
            Text = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationCopying),
            Percent = 5,
        });

        long bytes;
        try
        {
            // A false return means the whole-package route was not taken or failed and reset bytes
            // to 0. The split route then replaces that value with its own total.
            if (!TryMoveGamePackage(legacy, progress, out bytes))
            {
                bytes = MigratePlayerIfNeeded(legacy, progress);
                bytes += MigrateLocalData(legacy, progress);
            }

            // The version hint runs after the transfer so its fallback can read the migrated Local
            // folder.
            TryWriteVersionHint(legacy);
            WriteMarker($"migrated-from={legacy.Root};app={legacy.AppName}");
            _log?.Step("Migration.Done", $"bytes={bytes} from={legacy.Root}");

            progress?.Report(new UpdateProgress
            {
                Stage = UpdateStage.Checking,
                Text = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationCopyDone, FormatBytes(bytes)),
                Percent = 15,
            });

            return new MigrationResult
            {
                Attempted = true,
                Migrated = true,
                SourceRoot = legacy.Root,
                MigratedBytes = bytes,
                Message = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationCompleted),
            };
        }
        catch (Exception ex)
        {
            _log?.Error("migration failed", ex);
            return new MigrationResult
            {
                Attempted = true,
                Migrated = false,
                SourceRoot = legacy.Root,
                Message = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationFailed),
            };
        }
    }

    /// <summary>
    /// Every candidate is stored with the current settings' AppName, whichever name located it.
    /// Later file paths are therefore built from the current app's exe and `_Data` names.
    /// </summary>
    private LegacyInstall? FindBestLegacyInstall()
    {
        var candidates = new List<LegacyInstall>();

        foreach (var appName in EnumerateCandidateAppNames())
        {
            foreach (var root in FindRootsForAppName(appName))
            {
                if (!Directory.Exists(root))
                    continue;
                if (!MatchesCurrentApp(root, appName))
                    continue;

                // A score of 0 means there is neither an exe nor an Assets folder, so the root is
                // ignored.
                var score = ScoreRoot(root, _settings.AppName);
                if (score <= 0)
                    continue;

                candidates.Add(new LegacyInstall(root, _settings.AppName, score));
            }
        }

        // Configured roots may contain environment variables such as %LOCALAPPDATA%. They are
        // matched against the exe name actually found in the folder, not against a name from
        // settings.
        foreach (var root in _settings.LegacyInstallRoots ?? new List<string>())
        {
            if (string.IsNullOrWhiteSpace(root))
                continue;
            var expanded = Environment.ExpandEnvironmentVariables(root.Trim());
            if (!Directory.Exists(expanded))
                continue;
            if (!MatchesCurrentApp(expanded, DetectAppNameInRoot(expanded)))
                continue;

            var score = ScoreRoot(expanded, _settings.AppName);
            if (score <= 0)
                continue;

            candidates.Add(new LegacyInstall(expanded, _settings.AppName, score));
        }

        TryAddSharedLegacyRaptorGame(candidates);
        TryAddPreviousLocalAppDataModeGame(candidates);

        // The same folder can be reached through several sources with different spellings.
        // Grouping by full path, ignoring case and trailing separators, keeps one entry per
        // folder. For example, "C:\Games\X\" and "c:\games\x" collapse into one group, and the
        // highest-scoring entry overall is returned, or null if there are no candidates.
        return candidates
            .GroupBy(c => Path.GetFullPath(c.Root).TrimEnd('\\', '/'), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.Score).First())
            .OrderByDescending(x => x.Score)
            .FirstOrDefault();
    }

    /// <summary>
    /// Checks the fixed LocalAppData\Raptor\Game location. It is skipped when it is the current
    /// destination, which prevents migrating a folder onto itself.
    /// </summary>
    private void TryAddSharedLegacyRaptorGame(List<LegacyInstall> candidates)
    {
        var sharedGame = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Raptor",
            "Game");

        if (!Directory.Exists(sharedGame))
            return;
        if (PathsEqual(sharedGame, _paths.GameDir))
            return;
        if (!MatchesCurrentApp(sharedGame, _settings.AppName))
            return;

        var score = ScoreRoot(sharedGame, _settings.AppName);
        if (score <= 0)
            return;

        candidates.Add(new LegacyInstall(sharedGame, _settings.AppName, score));
        _log?.Info($"legacy shared Raptor\\Game candidate score={score}");
    }

    /// <summary>
    /// When PathLayout has no product name, the name is rebuilt from the normalized app mode,
    /// giving LocalAppData\Raptor-&lt;mode&gt;\Game.
    /// </summary>
    private void TryAddPreviousLocalAppDataModeGame(List<LegacyInstall> candidates)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var productName = string.IsNullOrWhiteSpace(_paths.ProductName)
            ? "Raptor-" + LocalSettings.NormalizeAppMode(_settings.AppMode)
            : _paths.ProductName;
        var gameRoot = Path.Combine(localAppData, productName, "Game");

        if (!Directory.Exists(gameRoot))
            return;
        if (PathsEqual(gameRoot, _paths.GameDir))
            return;
        if (!MatchesCurrentApp(gameRoot, _settings.AppName))
            return;

        var score = ScoreRoot(gameRoot, _settings.AppName);
        if (score <= 0)
            return;

        candidates.Add(new LegacyInstall(gameRoot, _settings.AppName, score));
        _log?.Info($"legacy LocalAppData {productName}\\Game candidate score={score}");
    }

    /// <summary>
    /// The names are trimmed and de-duplicated ignoring case, so "Foo" and " foo " produce a single
    /// lookup.
    /// </summary>
    private IEnumerable<string> EnumerateCandidateAppNames()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Add(_settings.AppName);
        Add("Raptor-" + _settings.Channel + "-" + LocalSettings.NormalizeAppMode(_settings.AppMode));
        if (_settings.LegacyAppNames is not null)
        {
            foreach (var legacy in _settings.LegacyAppNames)
                Add(legacy);
        }

        return seen;

        void Add(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;
            seen.Add(name.Trim());
        }
    }

    /// <summary>
    /// A root matches when the target's exe and `_Data` folder are both present. A root without an
    /// exe also matches, provided the supplied name equals the target and Local\Assets exists under
    /// `_Data`. An empty target app name rejects every root.
    /// </summary>
    private bool MatchesCurrentApp(string root, string? detectedOrCandidateName)
    {
        var targetApp = _settings.AppName;
        if (string.IsNullOrWhiteSpace(targetApp))
            return false;

        if (File.Exists(Path.Combine(root, targetApp + ".exe")) &&
            Directory.Exists(Path.Combine(root, targetApp + "_Data")))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(detectedOrCandidateName) &&
            detectedOrCandidateName.Equals(targetApp, StringComparison.OrdinalIgnoreCase) &&
            Directory.Exists(Path.Combine(root, targetApp + "_Data", "Local", "Assets")))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lazy sequence. The LocalAppData path is yielded without an existence check, so callers must
    /// test it. The registry lookup runs only if enumeration reaches it.
    /// </summary>
    private static IEnumerable<string> FindRootsForAppName(string appName)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(localAppData, appName);

        var fromRegistry = TryReadInstallLocationFromRegistry(appName);
        if (!string.IsNullOrWhiteSpace(fromRegistry))
            yield return fromRegistry!;
    }

    /// <summary>
    /// Checks HKCU, then HKLM, then HKLM's WOW6432Node view. The first InstallLocation that names
    /// an existing folder wins, with trailing separators removed. Registry errors yield null.
    /// </summary>
    private static string? TryReadInstallLocationFromRegistry(string appName)
    {
        try
        {
            const string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                using var key = hive.OpenSubKey(keyPath + appName);
                var loc = key?.GetValue("InstallLocation") as string;
                if (!string.IsNullOrWhiteSpace(loc) && Directory.Exists(loc))
                    return loc.Trim().TrimEnd('\\', '/');
            }

            using var wow = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + appName);
            var loc2 = wow?.GetValue("InstallLocation") as string;
            if (!string.IsNullOrWhiteSpace(loc2) && Directory.Exists(loc2))
                return loc2.Trim().TrimEnd('\\', '/');
        }
        catch
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// Returns the first top-level exe that has a sibling "&lt;name&gt;_Data" folder, in
    /// file-system enumeration order. Returns null if no exe qualifies or the folder cannot be
    /// read.
    /// </summary>
    private static string? DetectAppNameInRoot(string root)
    {
        try
        {
            return Directory.EnumerateFiles(root, "*.exe", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileNameWithoutExtension)
                .FirstOrDefault(n => n is not null && Directory.Exists(Path.Combine(root, n + "_Data")));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An exe adds 1,000,000, and the size of at most 8000 asset files is added on top. For
    /// example, an exe plus assets totalling 2,500,000 bytes scores 3,500,000. Assets alone
    /// totalling 2,500,000 bytes outrank an exe with no assets. Files whose size cannot be read add
    /// 0.
    /// </summary>
    private static long ScoreRoot(string root, string appName)
    {
        var exe = Path.Combine(root, appName + ".exe");
        var assets = Path.Combine(root, appName + "_Data", "Local", "Assets");
        long score = 0;

        if (File.Exists(exe))
            score += 1_000_000;

        // Without an Assets folder the score is only the exe bonus: 1,000,000 or 0.
        if (!Directory.Exists(assets))
            return score;

        try
        {
            score += Directory.EnumerateFiles(assets, "*", SearchOption.AllDirectories)
                .Take(8000)
                .Sum(f =>
                {
                    try
                    {
                        return new FileInfo(f).Length;
                    }
                    catch
                    {
                        return 0L;
                    }
                });
        }
        catch
        {
            // ignore
        }

        return score;
    }

    /// <summary>
    /// Takes the whole `_Data` folder only when the destination `_Data` holds no files at any
    /// depth, so no existing destination content is overwritten. A move is preferred when both
    /// sides share a volume root.
    /// </summary>
    private bool TryMoveGamePackage(
        LegacyInstall source,
        IProgress<UpdateProgress>? progress,
        out long bytes)
    {
        bytes = 0;

        var srcExe = Path.Combine(source.Root, source.AppName + ".exe");
        var srcData = Path.Combine(source.Root, source.AppName + "_Data");
        var destExe = Path.Combine(_paths.GameDir, _settings.AppName + ".exe");
        var destData = _paths.GameDataDir;

        if (!Directory.Exists(srcData))
            return false;

        if (!IsEffectivelyEmpty(destData))
            return false;

        try
        {
            // Only empty folders can remain here, given the check above. They are removed so the
            // transfer starts from a fresh tree.
            if (Directory.Exists(destData))
                Directory.Delete(destData, recursive: true);

            Directory.CreateDirectory(_paths.GameDir);

            var sameVolume = SameVolume(srcData, _paths.GameDir);
            bytes = TransferDirectoryWithProgress(
                srcData,
                destData,
                preferMove: sameVolume,
                skipRelativePrefixes: null,
                progress,
                UpdateStage.Game,
                LauncherStatusCatalog.Format(LauncherStatusCode.MigrationPlayerFiles),
                pctStart: 5,
                pctEnd: 92);

            // Not all files are moved even in move mode: a file whose destination already has the
            // same size is skipped. Leftover source files are possible.
            _log?.Info($"migration {(sameVolume ? "moved" : "copied")} _Data: {srcData} → {destData} bytes={bytes}");

            if (File.Exists(srcExe) && !File.Exists(destExe))
            {
                bytes += TransferFile(srcExe, destExe, preferMove: sameVolume);
            }

            // Reports 95% under the Patch stage because this route also carries the Local data,
            // which the split route handles in its own later phase.
            progress?.Report(new UpdateProgress
            {
                Stage = UpdateStage.Patch,
                Percent = 95,
                BytesCompleted = bytes,
                BytesTotal = bytes,
                Text = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationLocalCache),
            });

            return true;
        }
        catch (Exception ex)
        {
            _log?.Warn("migration whole-package transfer failed, fall back: " + ex.Message);
            // The delete above may have removed directories that the fallback route and later
            // steps expect, so they are recreated before returning false.
            try
            {
                _paths.EnsureDirectories();
            }
            catch
            {
                // ignore
            }

            bytes = 0;
            return false;
        }
    }

    /// <summary>
    /// Copies `_Data` except the Local subtree, which MigrateLocalData handles next. A move is used
    /// only when both sides share a volume and the destination is effectively empty. Existing
    /// destination files of matching size count as done.
    /// </summary>
    private long MigratePlayerIfNeeded(LegacyInstall source, IProgress<UpdateProgress>? progress)
    {
        var dest = Path.Combine(_paths.GameDir, _settings.AppName + ".exe");
        var src = Path.Combine(source.Root, source.AppName + ".exe");
        var srcData = Path.Combine(source.Root, source.AppName + "_Data");
        if (!Directory.Exists(srcData) && !File.Exists(src))
            return 0;

        long total = 0;
        if (Directory.Exists(srcData))
        {
            total += TransferDirectoryWithProgress(
                srcData,
                _paths.GameDataDir,
                preferMove: SameVolume(srcData, _paths.GameDataDir) && IsEffectivelyEmpty(_paths.GameDataDir),
                skipRelativePrefixes: new[] { "Local" },
                progress,
                UpdateStage.Game,
                LauncherStatusCatalog.Format(LauncherStatusCode.MigrationPlayerFiles),
                pctStart: 5,
                pctEnd: 45);
        }

        // An exe already at the destination is left untouched and adds no bytes.
        if (File.Exists(src) && !File.Exists(dest))
            total += TransferFile(src, dest, SameVolume(src, dest));

        return total;
    }

    private long MigrateLocalData(LegacyInstall source, IProgress<UpdateProgress>? progress)
    {
        var src = Path.Combine(source.Root, source.AppName + "_Data", "Local");
        if (!Directory.Exists(src))
            return 0;

        // IsEffectivelyEmpty is also true for a missing folder, hence the existence check.
        // Deleting an empty skeleton lets a fresh transfer rebuild the tree.
        if (IsEffectivelyEmpty(_paths.GameLocalDir) && Directory.Exists(_paths.GameLocalDir))
        {
            try
            {
                Directory.Delete(_paths.GameLocalDir, recursive: true);
            }
            catch
            {
                // ignore
            }
        }

        // Covers 45–95% of the overall bar, continuing after the player files' 5–45% slice.
        return TransferDirectoryWithProgress(
            src,
            _paths.GameLocalDir,
            SameVolume(src, _paths.GameLocalDir),
            null,
            progress,
            UpdateStage.Patch,
            LauncherStatusCatalog.Format(LauncherStatusCode.MigrationLocalCache),
            pctStart: 45,
            pctEnd: 95);
    }

    /// <summary>
    /// Treats a tree of folders with no files as empty. An unreadable folder counts as non-empty,
    /// which blocks the destructive whole-package route.
    /// </summary>
    private static bool IsEffectivelyEmpty(string dir)
    {
        if (!Directory.Exists(dir))
            return true;

        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                if (File.Exists(entry))
                    return false;
                if (Directory.Exists(entry) && !IsEffectivelyEmpty(entry))
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs only when no version file exists yet. The registry lookup uses HKLM only when the HKCU
    /// key is absent, not when the key lacks DisplayVersion.
    /// </summary>
    private void TryWriteVersionHint(LegacyInstall source)
    {
        if (File.Exists(_paths.GameVersionFile))
            return;

        try
        {
            var uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + source.AppName;
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(uninstallKey)
                            ?? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstallKey);
            var version = key?.GetValue("DisplayVersion") as string;
            if (!string.IsNullOrWhiteSpace(version))
            {
                ConfigService.WriteTextFile(_paths.GameVersionFile, version.Trim());
                return;
            }
        }
        catch
        {
            // ignore
        }

        // As a fallback, the newest file in Local whose name is only digits and dots is used,
        // compared as versions, so "10.0" sorts above "9.0".
        try
        {
            if (!Directory.Exists(_paths.GameLocalDir))
                return;

            // Reads the destination Local folder, which the migration has just filled. Names need
            // at least one dot and only digits and dots, so "1.2.3" qualifies and "1.2.3.txt" or
            // "123" do not.
            var marker = Directory.EnumerateFiles(_paths.GameLocalDir)
                .Select(Path.GetFileName)
                .Where(n => n is not null && n.Count(c => c == '.') >= 1 && n.All(c => char.IsDigit(c) || c == '.'))
                .OrderByDescending(n => n!, Comparer<string>.Create(UpdateOrchestrator.CompareVersions))
                .FirstOrDefault();

            if (!string.IsNullOrEmpty(marker))
                ConfigService.WriteTextFile(_paths.GameVersionFile, marker);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// A write failure is swallowed. The only effect is that migration runs again next time.
    /// </summary>
    private void WriteMarker(string detail)
    {
        try
        {
            File.WriteAllText(MarkerFile, $"{DateTimeOffset.Now:o}\n{detail}\n");
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Compares path roots only. "C:\a" and "c:\b" count as the same volume; "C:\a" and "D:\a" do
    /// not.
    /// </summary>
    private static bool SameVolume(string a, string b)
    {
        return string.Equals(
            Path.GetPathRoot(Path.GetFullPath(a)),
            Path.GetPathRoot(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Normalizes to full paths, drops trailing separators and ignores case. "C:\Game\" therefore
    /// equals "c:\game".
    /// </summary>
    private static bool PathsEqual(string a, string b)
    {
        return string.Equals(
            Path.GetFullPath(a).TrimEnd('\\', '/'),
            Path.GetFullPath(b).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the source size, or 0 when the destination already exists; in that case the source
    /// is left untouched. If a move fails, the file is copied and the source stays. A copy failure
    /// propagates to the caller.
    /// </summary>
    private static long TransferFile(string src, string dest, bool preferMove)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // The size is read first because a successful move would leave no source to measure.
        var size = new FileInfo(src).Length;
        if (File.Exists(dest))
            return 0;

        try
        {
            // 同盘直接 rename（几乎瞬间），跨盘再 copy
            if (preferMove)
                File.Move(src, dest);
            else
                File.Copy(src, dest, overwrite: false);
        }
        catch
        {
            File.Copy(src, dest, overwrite: false);
        }

        return size;
    }

    /// <summary>
    /// Runs in two passes: first list every file and sum the sizes, then transfer. Progress can
    /// then be a true byte fraction mapped between pctStart and pctEnd. Skip prefixes are matched
    /// against forward-slash relative paths, ignoring case.
    /// </summary>
    private long TransferDirectoryWithProgress(
        string sourceDir,
        string destDir,
        bool preferMove,
        IEnumerable<string>? skipRelativePrefixes,
        IProgress<UpdateProgress>? progress,
        UpdateStage stage,
        string phaseText,
        double pctStart,
        double pctEnd)
    {
        if (!Directory.Exists(sourceDir))
            return 0;

        var skip = (skipRelativePrefixes ?? Array.Empty<string>())
            .Select(NormalizePrefix)
            .ToArray();

        var files = new List<(string Src, string Rel, long Size)>();
        long totalBytes = 0;
        var scanSw = Stopwatch.StartNew();

        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(sourceDir, file);
            var norm = rel.Replace('\\', '/');
            if (skip.Any(s => norm.StartsWith(s, StringComparison.OrdinalIgnoreCase)))
                continue;

            long size;
            try
            {
                size = new FileInfo(file).Length;
            }
            catch
            {
                // Files that cannot be measured are left out of both the total and the transfer.
                continue;
            }

            files.Add((file, rel, size));
            totalBytes += size;

            // While scanning, the total is not known, so BytesTotal stays 0 and the percent stays
            // at pctStart. The text shows the bytes found so far, at most every 200 ms.
            if (progress is not null && scanSw.ElapsedMilliseconds >= 200)
            {
                progress.Report(new UpdateProgress
                {
                    Stage = stage,
                    Percent = pctStart,
                    BytesCompleted = totalBytes,
                    BytesTotal = 0,
                    Text = LauncherStatusCatalog.Format(LauncherStatusCode.MigrationScanning, FormatBytes(totalBytes)),
                });
                scanSw.Restart();
            }
        }

        // An empty or fully skipped source returns 0 without creating the destination folder.
        if (files.Count == 0)
            return 0;

        Directory.CreateDirectory(destDir);

        // Checked again here so that a caller's preferMove flag cannot force a move across
        // volumes.
        var sameVolume = preferMove && SameVolume(sourceDir, destDir);
        long done = 0;
        var transferSw = Stopwatch.StartNew();
        long lastReportMs = 0;

        void Report(bool force)
        {
            if (progress is null)
                return;

            var now = transferSw.ElapsedMilliseconds;
            // Limits reports to about one every 150 ms; the final forced call always reports.
            if (!force && now - lastReportMs < 150)
                return;

            lastReportMs = now;

            // Linear mapping: with pctStart 5, pctEnd 45 and 50 of 200 MB done, frac is 0.25 and
            // percent is 5 + 40 × 0.25 = 15. Speed is bytes done divided by elapsed seconds.
            var frac = totalBytes <= 0 ? 1.0 : Math.Clamp(done / (double)totalBytes, 0, 1);
            var percent = pctStart + (pctEnd - pctStart) * frac;
            double speed = done > 0 && now > 0 ? done / (now / 1000.0) : 0;

            progress.Report(new UpdateProgress
            {
                Stage = stage,
                Percent = percent,
                BytesCompleted = done,
                BytesTotal = totalBytes,
                SpeedBytesPerSecond = speed,
                Text = string.IsNullOrEmpty(phaseText)
                    ? LauncherStatusCatalog.Format(
                        LauncherStatusCode.MigrationWorking,
                        FormatBytes(done),
                        FormatBytes(totalBytes))
                    : phaseText,
            });
        }

        foreach (var (src, rel, size) in files)
        {
            var destFile = Path.Combine(destDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);

            // A destination file of the same size is assumed complete and counts toward done,
            // which lets an interrupted migration resume. In move mode its source copy is deleted
            // so the source tree empties.
            if (File.Exists(destFile))
            {
                try
                {
                    if (new FileInfo(destFile).Length == size)
                    {
                        done += size;
                        if (sameVolume)
                        {
                            try
                            {
                                File.Delete(src);
                            }
                            catch
                            {
                                // ignore
                            }
                        }

                        Report(force: false);
                        continue;
                    }
                }
                catch
                {
                    // overwrite below
                }
            }

            try
            {
                // File.Move without overwrite fails if the destination exists, so a
                // different-sized leftover is deleted first.
                if (sameVolume)
                {
                    if (File.Exists(destFile))
                        File.Delete(destFile);
                    File.Move(src, destFile);
                }
                else
                {
                    File.Copy(src, destFile, overwrite: true);
                }
            }
            catch
            {
                // If the move or copy fails, an overwriting copy is tried. In move mode the source
                // is then deleted so move semantics hold. A failure here propagates to Migrate's
                // catch.
                File.Copy(src, destFile, overwrite: true);
                if (sameVolume)
                {
                    try
                    {
                        File.Delete(src);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            done += size;
            Report(force: false);
        }

        // Forced, so the last percent reaches pctEnd when at least one progress report is sent.
        Report(force: true);

        // Only in move mode can the source folders be empty after transfer, so only then are they
        // pruned.
        if (sameVolume)
            TryDeleteEmptyDirs(sourceDir);

        return done;
    }

    /// <summary>
    /// Removes empty folders and then the root if it ends up empty; folders that still hold files
    /// remain. Failures are ignored per folder.
    /// </summary>
    private static void TryDeleteEmptyDirs(string root)
    {
        if (!Directory.Exists(root))
            return;

        try
        {
            // Longer paths come first, so "a\b\c" is handled before "a\b". A parent can become
            // empty after its child is deleted.
            foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
                }
                catch
                {
                    // ignore
                }
            }

            if (!Directory.EnumerateFileSystemEntries(root).Any())
                Directory.Delete(root);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Turns "Local" or "\Local" into "Local/". This skips "Local/x.bin" but not a sibling such as
    /// "LocalFoo/x.bin".
    /// </summary>
    private static string NormalizePrefix(string p)
    {
        p = p.Replace('\\', '/').TrimStart('/');
        if (!p.EndsWith('/'))
            p += '/';
        return p;
    }

    /// <summary>
    /// Uses binary units: 1,572,864 bytes gives "1.50 MB", and 1,023 bytes stays "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):0.00} GB";
        if (bytes >= 1024 * 1024)
            return $"{bytes / (1024.0 * 1024):0.00} MB";
        if (bytes >= 1024)
            return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Root is the candidate folder, AppName is the exe and `_Data` base name used for source
    /// paths, and Score orders candidates.
    /// </summary>
    private sealed record LegacyInstall(string Root, string AppName, long Score);
}
