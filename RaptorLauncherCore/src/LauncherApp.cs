/*
 * Builds the launcher's long-lived services and wires them together. Create normalizes the default
 * settings, creates the directories and a file logger, and loads the persisted settings. If those
 * settings name a different product or app, it rebuilds the path layout. It then builds one shared
 * HttpClient, the CGI client, the auth stack and the update, migration and process services, and
 * hands them to the private constructor. The constructor connects error reporting: logged errors
 * that carry an exception go to the report service, and establishing a session triggers its login
 * notification.
 */
using System;
using System.IO;
using System.Net.Http;
using Raptor.Launcher.Core.Models;
using Raptor.Launcher.Core.Services;
using Raptor.Launcher.Core.Services.Auth;

namespace Raptor.Launcher.Core;

public sealed class LauncherApp
{
    public PathLayout Paths { get; }
    public LocalSettings Settings { get; }
    public UpdateOrchestrator Orchestrator { get; }
    public LegacyInstallMigrator Migrator { get; }
    public GameProcessService GameProcess { get; }
    public FileLogger Log { get; }
    public HttpClient Http { get; }
    public AuthService Auth { get; }
    public CgiClient Cgi { get; }
    public AnnunciateImageCache AnnunciateImages { get; }

    /// <summary>
    /// 统一异常上报:所有 ErrorLogged 中带异常的错误一律经 client_report 上报;
    /// 登录成功后自动补偿上报离线/早期错误。
    /// </summary>
    public ClientReportService Reports { get; }

    /// <summary>
    /// Only reachable through Create, which builds every dependency and loads the auth session
    /// before this runs.
    /// </summary>
    private LauncherApp(
        PathLayout paths,
        LocalSettings settings,
        HttpClient http,
        UpdateOrchestrator orchestrator,
        LegacyInstallMigrator migrator,
        GameProcessService gameProcess,
        FileLogger log,
        AuthService auth,
        CgiClient cgi,
        AnnunciateImageCache annunciateImages)
    {
        Paths = paths;
        Settings = settings;
        Http = http;
        Orchestrator = orchestrator;
        Migrator = migrator;
        GameProcess = gameProcess;
        Log = log;
        Auth = auth;
        Cgi = cgi;
        AnnunciateImages = annunciateImages;
        // The token delegate is evaluated on each call, so reports get null until the user is
        // logged in and the current token afterwards.
        Reports = new ClientReportService(
            cgi,
            settings.LauncherVersion,
            () => auth.IsLoggedIn ? auth.GetAccessToken() : null,
            log);

        // 先接收启动期/早期与离线缓冲的异常;实际发送在登录成功后立即补偿上报。
        ClientExceptionRecorder.Attach(Reports);

        // Errors logged without an exception are not reported from here.
        log.ErrorLogged += (message, ex) =>
        {
            // 统一在此上报带异常的错误事件;若异常已被 ClientExceptionRecorder 记录过则跳过,避免重复上报。
            if (ex != null)
            {
                // The recorder lookup only applies while it is running; otherwise every logged
                // exception is forwarded.
                bool alreadyReported = ClientExceptionRecorder.IsRunning
                    && ClientExceptionRecorder.HasRecorded(ex);
                if (!alreadyReported)
                    Reports.ReportException(message, ex);
            }
        };
        // Create calls auth.LoadSession before this constructor runs, so any event raised while
        // restoring a session fires before this subscription exists. The explicit IsLoggedIn check
        // below covers that case.
        auth.SessionEstablished += Reports.NotifyLoggedIn;
        Reports.Start();
        if (auth.IsLoggedIn)
        {
            Reports.NotifyLoggedIn();
        }
    }

    /// <summary>
    /// A null argument falls back to a new LocalSettings instance. That object is then mutated in
    /// place by normalization and the app-mode check.
    /// </summary>
    public static LauncherApp Create(LocalSettings? defaults = null)
    {
        defaults ??= new LocalSettings();
        ConfigService.NormalizeStorageFields(defaults);
        defaults.EnsureProductNameMatchesAppMode();
        var baseDir = AppContext.BaseDirectory;
        var paths = new PathLayout(defaults.ProductName, defaults.AppName, baseDir);
        paths.EnsureDirectories();
        // LauncherLocalDir is created explicitly here in addition to EnsureDirectories.
        Directory.CreateDirectory(paths.LauncherLocalDir);

        // The logger is created outside the try block so the catch can still log a construction
        // failure.
        var log = new FileLogger(paths.LogDir, defaults.AllowsDetailedLogging);
        try
        {
            log.Step("Create", $"defaults product={defaults.ProductName} app={defaults.AppName} ver={defaults.LauncherVersion}");
            log.Info($"detailedLogging={log.DetailedEnabled} logFile={log.LogFilePath}");
            log.Info("installRoot=" + paths.Root);
            log.Info("launcherDir=" + paths.LauncherDir);
            log.Info("gameDir=" + paths.GameDir);

            // Every request on this shared client passes through LoggingHttpHandler. The 30-minute
            // timeout applies to all requests, including manifest downloads.
            var http = new HttpClient(new LoggingHttpHandler(log, new HttpClientHandler()))
            {
                Timeout = TimeSpan.FromMinutes(30),
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("RaptorLauncher/" + defaults.LauncherVersion);

            var configSvc = new ConfigService(paths, http, log);
            var settings = configSvc.LoadOrCreateLocalSettings(defaults);
            // Ordinal comparison, so a difference only in letter case also triggers the rebuild.
            if (!string.Equals(settings.ProductName, defaults.ProductName, StringComparison.Ordinal)
                || !string.Equals(settings.AppName, defaults.AppName, StringComparison.Ordinal))
            {
                log.Info("reload paths from settings product=" + settings.ProductName + " app=" + settings.AppName);
                // The logger keeps writing to the LogDir from the defaults-based layout; only the
                // paths and the config service are replaced.
                paths = new PathLayout(settings.ProductName, settings.AppName, baseDir);
                paths.EnsureDirectories();
                Directory.CreateDirectory(paths.LauncherLocalDir);
                Directory.CreateDirectory(paths.LogDir);
                configSvc = new ConfigService(paths, http, log);
            }

            log.Info($"appMode={settings.AppMode} allowLocalOverride={settings.AllowsLocalPreferenceOverride}");
            log.Info("storagePublic=" + settings.StoragePublic);
            log.Info("remoteConfigUrl=" + settings.BuildRemoteConfigUrl());
            log.Info($"launcherVersion={settings.LauncherVersion} platform={settings.Platform} channel={settings.Channel} author={settings.Author}");

            var cgi = new CgiClient(http, log);
            var urlResolver = new CgiUrlResolver(cgi);
            var reqBuilder = new LoginRequestBuilder(settings, paths, configSvc);
            var sessionStore = new AuthSessionStore(paths, log);
            var wechatProvider = new WeChatLoginProvider(cgi, reqBuilder, log);
            var wxFlow = new WxAuthFlow(wechatProvider);
            var refreshSvc = new RefreshTokenService(cgi);
            var auth = new AuthService(
                sessionStore,
                new LoginService(cgi, reqBuilder, log),
                new RegisterService(cgi, reqBuilder, log),
                new SmsService(cgi),
                new ForgotPasswordService(cgi),
                new ChangeBindingPhoneService(cgi),
                new BindingPhoneService(cgi),
                new CancelAccountService(cgi),
                new RealNameService(cgi),
                new PhoneVerifyService(cgi),
                wxFlow,
                wechatProvider,
                urlResolver,
                refreshSvc,
                log);
            // The CGI client and the auth service reference each other, so the coordinator can
            // only be set once auth exists.
            cgi.SetTokenCoordinator(auth);
            // The session is loaded before the CGI URLs are applied and before any service that
            // receives auth is built.
            auth.LoadSession(settings);
            auth.ApplyCgiUrls(settings);

            var manifestSync = new ManifestSyncService(http, settings.DownloadConcurrency, log, settings.DownloadRetryCount, settings.DownloadRetryBackoffMs);
            var gameProc = new GameProcessService(log, settings.Channel);
            var annImages = new AnnunciateImageCache(paths, http, log);
            var annNews = new AnnunciateNewsService(cgi, log, annImages);
            var orch = new UpdateOrchestrator(paths, configSvc, manifestSync, gameProc, http, settings, log, auth, annNews);
            var migrator = new LegacyInstallMigrator(paths, settings, log);
            return new LauncherApp(paths, settings, http, orch, migrator, gameProc, log, auth, cgi, annImages);
        }
        catch (Exception ex)
        {
            // A bare throw rethrows the same exception with its original stack after it is logged.
            log.Error("LauncherApp.Create failed", ex);
            throw;
        }
    }
}
