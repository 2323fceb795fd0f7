/*
 * Runs UpdateOrchestrator end to end. Each test copies the sample storage into a temp folder,
 * serves it from a StubServer and points a fresh install layout at it, so checks, downloads and
 * launches touch real files and real HTTP. The tests cover an install from empty, repair of a
 * damaged game or patch file, refusal of a manifest path that leaves its target, the error text
 * for a missing manifest, and launching and closing a shell script at the game executable's path.
 * DisposeAsync closes any game still running before it stops the server and deletes the folder.
 */
using Raptor.Launcher.Core;
using Raptor.Launcher.Core.Models;
using Raptor.Launcher.Core.Services;
using Raptor.Stubs;
using Xunit;

namespace RaptorLauncher.Tests;

/// <summary>
/// The update and launch jobs against the stand-in storage (a temp copy of stubs/storage) on
/// loopback, with the services built the way LauncherApp.Create builds them.
/// </summary>
public sealed class UpdateFlowTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raptor-update-").FullName;
    private readonly HttpClient _http = new();
    /// <summary>
    /// These fields are assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private StubServer _server = null!;
    private LocalSettings _settings = null!;
    private PathLayout _paths = null!;
    private GameProcessService _process = null!;
    private UpdateOrchestrator _orch = null!;

    private string StorageDir => Path.Combine(_dir, "storage");
    /// <summary>
    /// This is the game package folder in the storage copy; its Manifest.json is the game manifest
    /// UpdateAsync fetches, and one test deletes it.
    /// </summary>
    private string GameBase => Path.Combine(StorageDir, "Builds", "Game", "Bot", "1.0", "Default", _settings.AppName);
    private string ExePath => Path.Combine(_paths.GameDir, _settings.AppName + ".exe");

    public async Task InitializeAsync()
    {
        // Working on a copy lets tests delete or add storage files without changing stubs/storage
        // itself.
        CopyDirectory(FindSampleStorage(), StorageDir);
        _server = await StubServer.StartAsync(StorageDir);
        // A zero backoff keeps retries of failing downloads from slowing the tests.
        _settings = new LocalSettings { StoragePublic = _server.StorageUrl, DownloadRetryBackoffMs = 0 };
        _settings.EnsureProductNameMatchesAppMode();
        _paths = new PathLayout(_settings.ProductName, _settings.AppName, Path.Combine(_dir, "install"));
        _paths.EnsureDirectories();
        // The launch test writes LastSelectName into this folder.
        Directory.CreateDirectory(_paths.LauncherLocalDir);
        var config = new ConfigService(_paths, _http);
        var sync = new ManifestSyncService(_http, _settings.DownloadConcurrency, null, _settings.DownloadRetryCount, _settings.DownloadRetryBackoffMs);
        _process = new GameProcessService(null, _settings.Channel);
        _orch = new UpdateOrchestrator(_paths, config, sync, _process, _http, _settings);
    }

    public async Task DisposeAsync()
    {
        // Any launched game is closed first, so no process outlives the test or keeps running
        // inside the folder about to be deleted.
        await _process.CloseOrKillGameAsync(ExePath, null, CancellationToken.None);
        await _server.DisposeAsync();
        _http.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task EmptyInstall_NeedsGame_UpdateMakesFilesMatch_ThenUpToDate()
    {
        // From an empty install both the game and the patch are needed, the launcher is current,
        // and the storage offers game version 1.0.
        var first = await _orch.CheckAsync(null, CancellationToken.None);
        Assert.True(first.NeedsGameUpdate);
        Assert.True(first.NeedsPatchUpdate);
        Assert.False(first.NeedsLauncherUpdate);
        Assert.Equal("1.0", first.GameVersion);

        await _orch.UpdateAsync(first, null, CancellationToken.None);

        // Fetches the same game manifest the update used and checks the MD5 of every file it lists
        // on disk.
        var manifest = await ConfigService.FetchManifestAsync(_http, _server.StorageUrl + "/Builds/Game/Bot/1.0/Default/" + _settings.AppName + "/Manifest.json", default, "游戏清单");
        foreach (var entry in manifest.Files)
            Assert.Equal(entry.Md5, ConfigService.ComputeMd5(Path.Combine(_paths.GameDir, entry.Path)));
        Assert.Equal("ui bundle stand-in\n", File.ReadAllText(Path.Combine(_paths.GameAssetsDir, "ui", "main.bundle")));
        Assert.Equal("1.0", _orch.LocalGameVersion);
        // Patch version 0 is recorded under game version 1.0.
        Assert.Equal("0", ConfigService.ReadTextFileOrDefault(_paths.PatchVersionFile("1.0")));

        var progress = new ListProgress();
        // The second check finds nothing to do, and its last progress report has stage Ready.
        var second = await _orch.CheckAsync(progress, CancellationToken.None);
        Assert.False(second.NeedsGameUpdate || second.NeedsPatchUpdate || second.NeedsLauncherUpdate);
        Assert.Equal(UpdateStage.Ready, progress.Items[^1].Stage);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CorruptedFile_IsFoundAndFetchedAgain(bool gameFile)
    {
        // Starts from a complete install, so only the damage below differs from the storage.
        await _orch.UpdateAsync(await _orch.CheckAsync(null, default), null, default);
        var file = gameFile
            ? Path.Combine(_paths.GameDataDir, "app.info")
            : Path.Combine(_paths.GameAssetsDir, "ui", "main.bundle");
        var good = File.ReadAllText(file);
        // Appending changes the file's MD5 without deleting the file.
        File.AppendAllText(file, "garbage");

        var check = await _orch.CheckAsync(null, default);
        // A file under GameDataDir needs a game update and an asset under GameAssetsDir does not;
        // the patch update is flagged in both cases.
        Assert.Equal(gameFile, check.NeedsGameUpdate);
        Assert.True(check.NeedsPatchUpdate);

        await _orch.UpdateAsync(check, null, default);
        // The update restores the original content.
        Assert.Equal(good, File.ReadAllText(file));
    }

    [Fact]
    public async Task ManifestPathLeavingTheTarget_IsRefusedAndNotWritten()
    {
        // The storage root really holds escape.txt, so a request for /pkg/../escape.txt could find
        // a real file; the refusal therefore cannot come from a failed download.
        File.WriteAllText(Path.Combine(StorageDir, "escape.txt"), "x");
        var manifest = new FileManifest { Files = [new ManifestEntry { Path = "../escape.txt", Size = 1 }] };
        // Manifest sync is called directly with a hand-made manifest.
        var sync = new ManifestSyncService(_http, retryBackoffMs: 0);

        var ex = await Assert.ThrowsAsync<AggregateException>(() =>
            sync.SyncAsync(_server.StorageUrl + "/pkg", _paths.GameDir, manifest, null, UpdateStage.Game, default));

        // The failure arrives wrapped in an AggregateException whose single inner exception
        // carries DownloadFailed.
        Assert.Equal((int)LauncherErrorCode.DownloadFailed, Assert.Single(ex.InnerExceptions).Data["LauncherErrorCode"]);
        // Nothing was written one level above GameDir.
        Assert.False(File.Exists(Path.Combine(_paths.GameDir, "..", "escape.txt")));
    }

    [Fact]
    public async Task MissingManifest_GivesCatalogHttpText()
    {
        // CheckAsync still returns a result without the game manifest; UpdateAsync then fails when
        // fetching it.
        File.Delete(Path.Combine(GameBase, "Manifest.json"));
        var check = await _orch.CheckAsync(null, default);
        var progress = new ListProgress();

        var ex = await Assert.ThrowsAsync<LauncherHttpException>(() => _orch.UpdateAsync(check, progress, default));

        // The message is the catalog's HTTP fetch text for a 404 on the game manifest, and
        // FormatError and the Error progress report give the same text.
        var expected = LauncherErrorCatalog.HttpFetch("游戏清单", 404, "Not Found");
        Assert.Equal(expected, ex.Message);
        Assert.Equal(expected, UpdateOrchestrator.FormatError(ex));
        Assert.Contains(progress.Items, p => p.Stage == UpdateStage.Error && p.Error == expected);
    }

    [Fact]
    public async Task Launch_StartsGameWithArguments_RunningIsSeen_CloseEndsIt()
    {
        var argsFile = Path.Combine(_dir, "args.txt");
        Directory.CreateDirectory(_paths.GameDir);
        // The shell script writes its arguments one per line to a temp file and renames it, so the
        // polling loop never reads a half-written file. It then execs sleep, so the process keeps
        // running.
        File.WriteAllText(ExePath, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{argsFile}.tmp'\nmv '{argsFile}.tmp' '{argsFile}'\nexec sleep 30\n");
        // Only non-Windows systems need the execute bit set.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(ExePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The last selected name is read from this file and passed on without its newline.
        File.WriteAllText(Path.Combine(_paths.LauncherLocalDir, "LastSelectName"), "Hero\n");

        using var game = _orch.Launch();
        // Polls up to 100 times at 50 ms, about five seconds, for the script to start.
        for (var i = 0; i < 100 && !File.Exists(argsFile); i++)
            await Task.Delay(50);

        // The channel, launcher channel and author come from the settings, and the last argument
        // comes from LastSelectName.
        Assert.Equal(
            ["--channel=Default", "--launcher-channel=Default", "--author=Bot", "--last-select-name=Hero"],
            File.ReadAllLines(argsFile));
        Assert.True(_process.IsGameRunning(ExePath));
        // A second launch while the game runs is refused, with GameStillRunning in the exception's
        // Data.
        var again = Assert.Throws<InvalidOperationException>(() => _orch.Launch());
        Assert.Equal((int)LauncherErrorCode.GameStillRunning, again.Data["LauncherErrorCode"]);

        var progress = new ListProgress();
        // Closing reports ClosingGame as its first progress text and ends the sleeping process.
        await _process.CloseOrKillGameAsync(ExePath, progress, default);

        Assert.True(game.HasExited);
        Assert.False(_process.IsGameRunning(ExePath));
        Assert.Equal(LauncherStatusCatalog.Format(LauncherStatusCode.ClosingGame), progress.Items[0].Text);
    }

    private static string FindSampleStorage()
    {
        // Walks up from the test output folder until a stubs/storage folder appears, so the sample
        // storage is found at any output depth.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var storage = Path.Combine(dir.FullName, "stubs", "storage");
            if (Directory.Exists(storage))
                return storage;
        }

        // Reaching the filesystem root without a match fails the test setup.
        throw new DirectoryNotFoundException("stubs/storage");
    }

    private static void CopyDirectory(string from, string to)
    {
        // Only files are enumerated, so empty folders are not copied; File.Copy without overwrite
        // would throw on an existing target, which a fresh folder avoids.
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest);
        }
    }

    private sealed class ListProgress : IProgress<UpdateProgress>
    {
        public List<UpdateProgress> Items { get; } = [];
        public void Report(UpdateProgress value)
        {
            // The lock serializes Add in case progress is reported from more than one thread at
            // once.
            lock (Items)
                Items.Add(value);
        }
    }
}
