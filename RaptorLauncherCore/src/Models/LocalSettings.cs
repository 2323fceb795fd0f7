/*
 * Launcher settings object serialized with System.Text.Json. Members marked JsonIgnore, namely
 * ProductName, Platform, the mode flags and the download tuning values, never come from JSON and
 * keep their defaults unless code sets them. NormalizeAppMode and NormalizeChannel turn raw
 * strings into canonical values. The derived properties call them on every access, so those
 * properties always follow the current AppMode and Channel. ProductName, however, changes only
 * when EnsureProductNameMatchesAppMode runs, so it must be called after AppMode or Channel change.
 * BuildRemoteConfigUrl derives the config address, and Clone copies every property, giving the
 * clone its own list instances.
 */
using System.Text.Json.Serialization;

namespace Raptor.Launcher.Core.Models;

public sealed class LocalSettings {
    /// <summary>
    /// 默认分发频道。
    /// </summary>
    public const string GamePackageChannel = "Default";

    /// <summary>
    /// 产品名：Raptor-{AppMode}；Troop 频道为 Raptor-Troop-{AppMode}。
    /// </summary>
    [JsonIgnore] public string ProductName { get; set; } = "Raptor-Dev";

    /// <summary>
    /// Nothing in this class recomputes AppName from AppMode or Channel, so it keeps whatever value
    /// was loaded or assigned.
    /// </summary>
    [JsonPropertyName("appName")] public string AppName { get; set; } = "Raptor-Default-Dev";

    [JsonPropertyName("author")] public string Author { get; set; } = "Bot";

    /// <summary>
    /// 应用模式：<c>Dev</c> | <c>Test</c> | <c>Staging</c> | <c>Prod</c>。
    /// </summary>
    [JsonPropertyName("appMode")]
    public string AppMode { get; set; } = "Dev";

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = GamePackageChannel;

    [JsonIgnore] public string Platform { get; set; } = "Windows";

    [JsonPropertyName("storagePublic")]
    public string StoragePublic { get; set; } = "https://example.com";

    /// <summary>对象存储 Endpoint。</summary>
    [JsonPropertyName("storageEndpoint")]
    public string? LegacyStorageEndpoint { get; set; }

    /// <summary>对象存储桶名。</summary>
    [JsonPropertyName("storageBucket")]
    public string? LegacyStorageBucket { get; set; }

    /// <summary>远程配置完整 URL；为空时按 StoragePublic+Author+Channel+LauncherVersion 推导。</summary>
    [JsonPropertyName("remoteConfigUrl")]
    public string? RemoteConfigUrl { get; set; }

    /// <summary>游戏 CGI 地址。</summary>
    [JsonPropertyName("Game/Cgi/Url")]
    public string? GameCgiUrl { get; set; }

    /// <summary>CGI 请求使用的密钥。</summary>
    [JsonPropertyName("XEnv/Secret")]
    public string? XEnvSecret { get; set; }

    /// <summary>
    /// Blank values fall back to "0.1" when the remote config URL is built.
    /// </summary>
    [JsonPropertyName("launcherVersion")]
    public string LauncherVersion { get; set; } = "0.1";

    /// <summary>
    /// Not serialized, so a settings file cannot change this value or the two retry values below.
    /// Only code can move them from 8, 3 and 1000.
    /// </summary>
    [JsonIgnore] public int DownloadConcurrency { get; set; } = 8;

    [JsonIgnore] public int DownloadRetryCount { get; set; } = 3;

    [JsonIgnore] public int DownloadRetryBackoffMs { get; set; } = 1000;

    /// <summary>迁移时额外扫描的旧产品名。</summary>
    [JsonPropertyName("legacyAppNames")]
    public List<string>? LegacyAppNames { get; set; }

    /// <summary>迁移时额外扫描的旧安装路径。</summary>
    [JsonPropertyName("legacyInstallRoots")]
    public List<string>? LegacyInstallRoots { get; set; }

    /// <summary>
    /// 是否允许本地覆盖配置（仅 Dev/Test）。
    /// </summary>
    [JsonIgnore]
    public bool AllowsLocalPreferenceOverride => IsDevOrTest;

    /// <summary>是否在启动器日志与主界面输出调试级明细（Dev/Test；Staging/Prod 不展示）。</summary>
    [JsonIgnore]
    public bool AllowsDetailedLogging => NormalizeAppMode(AppMode)
        .Equals("Dev", StringComparison.OrdinalIgnoreCase)
        || NormalizeAppMode(AppMode).Equals("Test", StringComparison.OrdinalIgnoreCase);

    /// <summary>是否为 Staging/Prod 模式。</summary>
    [JsonIgnore]
    public bool IsStagingOrProd => NormalizeAppMode(AppMode)
        .Equals("Staging", StringComparison.OrdinalIgnoreCase)
        || NormalizeAppMode(AppMode).Equals("Prod", StringComparison.OrdinalIgnoreCase);

    /// <summary>是否为 Dev/Test 模式。</summary>
    [JsonIgnore]
    private bool IsDevOrTest => NormalizeAppMode(AppMode)
        .Equals("Dev", StringComparison.OrdinalIgnoreCase)
        || NormalizeAppMode(AppMode).Equals("Test", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 规范化为 Dev/Test/Staging/Prod；历史值 Production 统一映射为 Prod。
    /// </summary>
    public static string NormalizeAppMode(string? mode) {
        // Null becomes "" and surrounding whitespace is removed before the case-insensitive
        // comparisons below.
        var value = (mode ?? "").Trim();
        if (value.Equals("Dev", StringComparison.OrdinalIgnoreCase)) return "Dev";
        if (value.Equals("Test", StringComparison.OrdinalIgnoreCase)) return "Test";
        if (value.Equals("Staging", StringComparison.OrdinalIgnoreCase))
            return "Staging";
        // "Production" is accepted as an alias, so both spellings end up as "Prod".
        if (value.Equals("Prod", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Production", StringComparison.OrdinalIgnoreCase))
            return "Prod";
        // Empty or null input counts as "Prod". Other unknown values are only re-cased, for
        // example " qa " becomes "Qa" and "BETA" becomes "Beta". Such values fail both the
        // Dev/Test and the Staging/Prod checks, so AllowsDetailedLogging and IsStagingOrProd are
        // both false for them.
        return string.IsNullOrEmpty(value)
            ? "Prod"
            : char.ToUpperInvariant(value[0]) + value[1..].ToLowerInvariant();
    }

    /// <summary>
    /// 规范化分发频道：Troop 保留，其余统一为 Default。
    /// </summary>
    public static string NormalizeChannel(string? channel) {
        // Matching is trimmed and case-insensitive, so "troop " gives "Troop". Anything else,
        // including null, empty and "Beta", collapses to "Default".
        if ((channel ?? "").Trim().Equals("Troop", StringComparison.OrdinalIgnoreCase))
            return "Troop";
        return GamePackageChannel;
    }

    public bool IsTroopChannel => NormalizeChannel(Channel).Equals("Troop", StringComparison.OrdinalIgnoreCase);

    /// <summary>URL 协议段：Troop 频道为 raptor-troop，其余为 raptor。</summary>
    public static string UrlSchemeForChannel(string? channel) =>
        NormalizeChannel(channel).Equals("Troop", StringComparison.OrdinalIgnoreCase) ? "raptor-troop" : "raptor";

    public string UrlScheme => UrlSchemeForChannel(Channel);

    /// <summary>向玩家展示的应用名称。</summary>
    public static string DisplayNameForChannel(string? channel) {
        if (NormalizeChannel(channel).Equals("Troop", StringComparison.OrdinalIgnoreCase))
            return "恐龙岛6.0";
        return "龙岛异兽：起源";
    }

    public string WindowTitle => DisplayNameForChannel(Channel);

    /// <summary>
    /// 产品名格式：Raptor-{AppMode}；Troop 频道为 Raptor-Troop-{AppMode}。
    /// AppMode：Dev/Test/Staging/Prod。
    /// </summary>
    public static string ProductNameForAppMode(string? appMode, string? channel = null) {
        // Examples: ("production", "troop") gives "Raptor-Troop-Prod", and (null, null) gives
        // "Raptor-Prod", because an unset mode counts as Prod.
        var mode = NormalizeAppMode(appMode);
        if (NormalizeChannel(channel).Equals("Troop", StringComparison.OrdinalIgnoreCase))
            return "Raptor-Troop-" + mode;
        return $"Raptor-{mode}";
    }

    /// <summary>
    /// 按当前 AppMode 与 Channel 重算 productName。
    /// </summary>
    public void EnsureProductNameMatchesAppMode() {
        // Writes the normalized values back so later serialization stores canonical appMode and
        // channel strings. ProductNameForAppMode normalizes its inputs anyway, so the order of
        // these three lines does not change the resulting name.
        AppMode = NormalizeAppMode(AppMode);
        Channel = NormalizeChannel(Channel);
        ProductName = ProductNameForAppMode(AppMode, Channel);
    }

    /// <summary>
    /// 远程配置 URL：优先 <see cref="RemoteConfigUrl"/>；
    /// 否则按 {StoragePublic}/Preferences/{Author}/{Channel}/Launcher/{LauncherVersion}.json 推导。
    /// </summary>
    public string BuildRemoteConfigUrl() {
        // An explicit URL wins and is used verbatim apart from trimming. No channel or version
        // substitution is applied to it.
        if (!string.IsNullOrWhiteSpace(RemoteConfigUrl))
            return RemoteConfigUrl.Trim();
        // A trailing "/" on the base is removed to avoid a double slash. A blank base falls back
        // to the built-in default host.
        var baseUrl = (StoragePublic ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(baseUrl))
            baseUrl = "https://example.com";
        var version = string.IsNullOrWhiteSpace(LauncherVersion) ? "0.1" : LauncherVersion.Trim();
        // Author is inserted untrimmed and unnormalized. Example: Author "Bot", Channel "troop"
        // and LauncherVersion " 1.2 " give "{base}/Preferences/Bot/Troop/Launcher/1.2.json".
        return $"{baseUrl}/Preferences/{Author}/{NormalizeChannel(Channel)}/Launcher/{version}.json";
    }

    /// <summary>
    /// The legacy lists are copied into new lists, so adding to or removing from the clone's lists
    /// leaves the original untouched. ProductName is copied as is, not recomputed.
    /// </summary>
    public LocalSettings Clone() => new() {
        ProductName = ProductName,
        AppName = AppName,
        Author = Author,
        AppMode = AppMode,
        Channel = Channel,
        Platform = Platform,
        StoragePublic = StoragePublic,
        LegacyStorageEndpoint = LegacyStorageEndpoint,
        LegacyStorageBucket = LegacyStorageBucket,
        RemoteConfigUrl = RemoteConfigUrl,
        GameCgiUrl = GameCgiUrl,
        XEnvSecret = XEnvSecret,
        LauncherVersion = LauncherVersion,
        DownloadConcurrency = DownloadConcurrency,
        DownloadRetryCount = DownloadRetryCount,
        DownloadRetryBackoffMs = DownloadRetryBackoffMs,
        LegacyAppNames = LegacyAppNames == null ? null : [.. LegacyAppNames ],
        LegacyInstallRoots = LegacyInstallRoots == null ? null : [.. LegacyInstallRoots ]
    };
}
