/*
 * Tests settings loading and install migration. It covers ConfigService's check for the baked
 * launcher.settings.json beside the executable and the merge of a user-editable local settings
 * file with the baked one. It also covers parsing manifest database text into catalog error codes,
 * and LegacyInstallMigrator moving an older per-user game install into the PathLayout folders.
 * Each test works in its own temp folder, which Dispose deletes.
 */
using System.Text.Json;
using Raptor.Launcher.Core;
using Raptor.Launcher.Core.Models;
using Raptor.Launcher.Core.Services;
using Xunit;

namespace RaptorLauncher.Tests;

public sealed class SettingsAndMigrationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("raptor-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(null, "缺少启动器配置文件 launcher.settings.json")]
    [InlineData("{ \"appMode\": ", "启动器配置文件 launcher.settings.json 无法读取")]
    public void BakedSettings_MissingOrUnreadable_GivesErrorText(string? content, string expected)
    {
        // The null row leaves the file absent, and the other row writes truncated JSON.
        if (content != null)
            File.WriteAllText(Path.Combine(_dir, ConfigService.BakedSettingsFileName), content);

        // Both failures return false with null settings; only the start of the error text is
        // fixed, so details may follow it.
        Assert.False(ConfigService.TryRequireBakedSettingsBesideExe(_dir, out var settings, out var error));
        Assert.Null(settings);
        Assert.StartsWith(expected, error);
    }

    [Theory]
    [InlineData("Dev", "http://local.override")]
    [InlineData("Prod", "http://baked")]
    public void LocalSettings_OverrideWinsOnlyInDevOrTest(string mode, string expectedStorage)
    {
        var baked = new LocalSettings { AppMode = mode, StoragePublic = "http://baked", LauncherVersion = "0.2" };
        // ProductName follows AppMode and PathLayout is built from it, so this call has to come
        // first.
        baked.EnsureProductNameMatchesAppMode();
        var paths = new PathLayout(baked.ProductName, baked.AppName, _dir);
        var config = new ConfigService(paths, new HttpClient());
        // The first load finds no local file and writes one, which the next assert checks.
        config.LoadOrCreateLocalSettings(baked);
        Assert.True(File.Exists(config.LocalSettingsPath));

        var local = JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(config.LocalSettingsPath))!;
        // The local file is edited so its storage URL and launcher version disagree with the baked
        // values.
        local.StoragePublic = "http://local.override";
        local.LauncherVersion = "0.1";
        File.WriteAllText(config.LocalSettingsPath, JsonSerializer.Serialize(local));

        // On reload the local storage URL survives only in Dev, while Prod takes the baked one;
        // the launcher version comes from the baked settings in both modes.
        var loaded = config.LoadOrCreateLocalSettings(baked);
        Assert.Equal(expectedStorage, loaded.StoragePublic);
        Assert.Equal("0.2", loaded.LauncherVersion);
    }

    /// <summary>
    /// The rows cover a line without the separated fields, a negative size, and text made only of
    /// blank lines.
    /// </summary>
    [Theory]
    [InlineData("a.bundle|0123|12\nb", LauncherErrorCode.ManifestDbFormatInvalid)]
    [InlineData("a.bundle|0123|-1", LauncherErrorCode.ManifestDbSizeInvalid)]
    [InlineData("\n\n", LauncherErrorCode.ManifestDbEmpty)]
    public void ManifestDb_BadText_GivesCatalogCode(string text, LauncherErrorCode code)
    {
        var ex = Assert.Throws<InvalidOperationException>(() => ConfigService.ParseXAssetManifestDb(text, "0"));
        // The code travels in the exception's Data under LauncherErrorCode, as an int.
        Assert.Equal((int)code, ex.Data["LauncherErrorCode"]);
    }

    [Fact]
    public void Migration_MovesLegacyLocalAppDataGame_ThenSkips()
    {
        var settings = new LocalSettings();
        settings.EnsureProductNameMatchesAppMode();
        var xdg = Path.Combine(_dir, "xdg");
        // The legacy root is the ProductName/Game folder under LocalApplicationData, holding the
        // executable and an AppName_Data/Local tree with its Assets folder and a file named 1.0.
        var legacy = Path.Combine(xdg, settings.ProductName, "Game");
        var legacyAsset = Path.Combine(legacy, settings.AppName + "_Data", "Local", "Assets", "ui", "a.bundle");
        Directory.CreateDirectory(Path.GetDirectoryName(legacyAsset)!);
        File.WriteAllText(legacyAsset, "asset");
        File.WriteAllText(Path.Combine(legacy, settings.AppName + ".exe"), "exe");
        File.WriteAllText(Path.Combine(legacy, settings.AppName + "_Data", "Local", "1.0"), "0");

        // On Linux LocalApplicationData is $XDG_DATA_HOME; only the migrator reads it.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The environment variable is process-wide, so the finally block restores the earlier
        // value; if that value was null, restoring it removes the variable.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
        try
        {
            var paths = new PathLayout(settings.ProductName, settings.AppName, Path.Combine(_dir, "install"));
            var migrator = new LegacyInstallMigrator(paths, settings);

            var first = migrator.Migrate();
            // The migrator's message is shown if the migration did not happen.
            Assert.True(first.Migrated, first.Message);
            Assert.Equal(legacy, first.SourceRoot);
            Assert.Equal("asset", File.ReadAllText(Path.Combine(paths.GameAssetsDir, "ui", "a.bundle")));
            Assert.True(File.Exists(Path.Combine(paths.GameDir, settings.AppName + ".exe")));
            // The asset was moved rather than copied, since it is gone from the legacy tree.
            Assert.False(File.Exists(legacyAsset));
            // The version file reads 1.0, the name of the legacy marker file, not its content 0.
            Assert.Equal("1.0", ConfigService.ReadTextFileOrDefault(paths.GameVersionFile));

            // A second run finds nothing to move and reports Skipped without Migrated.
            var second = migrator.Migrate();
            Assert.True(second.Skipped);
            Assert.False(second.Migrated);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }
}
