/*
 * Hosts the launcher's WebView2 page and bridges it to the native services held by a LauncherApp.
 * The window builds the app, maps the bundled home page onto a virtual host, navigates to it, and
 * then exchanges JSON messages in both directions. Page commands arrive in OnWebMessageReceived
 * and are routed to auth handling, update checks, game start and stop, toasts and confirm dialogs.
 * Native state goes back as typed messages such as hello, cms, progress, gameRunning and confirm.
 * Auto-login waits until both the CMS fetch and the first home navigation have finished, and a
 * shared _busy flag keeps update, launch and stop from overlapping. Closing is deferred once so
 * client reports can flush before the WebView, HTTP client and log are disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Raptor.Launcher.Auth;
using Raptor.Launcher.Core;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models;
using Raptor.Launcher.Core.Models.Auth;
using Raptor.Launcher.Core.Services;
using Raptor.Launcher.Core.Services.Auth;

namespace Raptor.Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Host name mapped to the home folder. OnWebMessageReceived also compares it with a
        /// message's source host before accepting clientReport items, so it must match the host in
        /// HomeNavigateUrl.
        /// </summary>
        private const string HomeVirtualHost = "launcher.app";
        /// <summary>
        /// Second virtual host, served from the announcement image cache folder that
        /// MapHomeVirtualHost creates.
        /// </summary>
        private const string NewsImageVirtualHost = AnnunciateImageCache.VirtualHost;
        /// <summary>
        /// First page loaded after WebView2 starts; it resolves through the HomeVirtualHost
        /// mapping, so that mapping must exist before this is navigated to.
        /// </summary>
        private const string HomeNavigateUrl = "https://launcher.app/index.html";

        /// <summary>
        /// Shared by every JSON payload posted to the page, so C# property names reach the script
        /// in camelCase.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Root of all services used here (auth, reports, orchestrator, game process, HTTP, log);
        /// disposed piecemeal in the Closed handler.
        /// </summary>
        private readonly LauncherApp _app;
        private readonly AuthWebBridge _authBridge;
        /// <summary>
        /// Serves token snapshots to the game and receives token updates from it, through the two
        /// callbacks passed in the constructor.
        /// </summary>
        private readonly GameTokenIpcServer _gameTokenIpc;
        /// <summary>
        /// Cancelled only in the Closed handler; cancels CMS fetches, update work, news polls and
        /// pending confirm waits.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();

        /// <summary>
        /// Result of the most recent update check; other methods fall back to it for versions and
        /// remote config when nothing newer is at hand.
        /// </summary>
        private UpdateCheckResult? _lastCheck;
        /// <summary>
        /// Plain UI-thread flag, not interlocked, guarding update checks, game start and game stop
        /// so they never overlap; a command that finds it set is dropped, not queued.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set once, when the first home navigation completes; before that, CMS payloads are only
        /// stored and confirm dialogs fall back to a message box.
        /// </summary>
        private bool _homeReady;
        /// <summary>
        /// Replaced on every native toast so an older timer cannot hide a newer toast early.
        /// </summary>
        private DispatcherTimer? _nativeToastTimer;

        /// <summary>
        /// Last CMS payload handed to PostCms, replayed when the home page becomes ready.
        /// </summary>
        private RemoteLauncherConfig? _pendingCms;
        /// <summary>
        /// Separate from _pendingCms because a null remote is still a valid payload (it posts an
        /// empty news list), so null alone cannot mean nothing is pending.
        /// </summary>
        private bool _hasPendingCms;

        /// <summary>
        /// Completion source of the confirm dialog currently shown in the page; resolved false when
        /// superseded, cancelled or the window closes.
        /// </summary>
        private TaskCompletionSource<bool>? _confirmTcs;
        /// <summary>
        /// Id of that dialog; a confirmResult message carrying a different id is ignored.
        /// </summary>
        private string? _pendingConfirmId;
        /// <summary>
        /// Last non-null remote config, the first choice for news polling.
        /// </summary>
        private RemoteLauncherConfig? _cmsRemote;
        private DispatcherTimer? _newsPollTimer;
        /// <summary>
        /// Exact callback URI last fetched on the host, used to skip the duplicate event fired for
        /// the same navigation.
        /// </summary>
        private string? _lastFetchedWxRedirectUri;
        /// <summary>
        /// Interval of the running news timer, or null when polling is off; compared so an
        /// unchanged interval does not restart the timer.
        /// </summary>
        private int? _newsPollSec;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so only one news poll runs at a time.
        /// </summary>
        private int _pollNewsBusy;
        private DispatcherTimer? _gameRunningPollTimer;
        /// <summary>
        /// Game running state last sent to the page; null until the first post.
        /// RefreshGameRunningState acts only when the current state differs from it.
        /// </summary>
        private bool? _lastPostedGameRunning;
        /// <summary>
        /// Together with _homeReady and _autoLoginStarted, gates RunAutoLoginAsync to a single run
        /// after both the CMS fetch and the home navigation.
        /// </summary>
        private bool _cmsFetchFinished;
        private bool _autoLoginStarted;
        /// <summary>
        /// Session requests sent to the game in the current restore attempt; reset at the start of
        /// each restore and logged on timeout.
        /// </summary>
        private int _sessionRestoreAttempts;
        /// <summary>
        /// Earliest time a non-forced session request may be sent again; every sent request pushes
        /// it 2 seconds ahead.
        /// </summary>
        private DateTime _nextSessionRestoreAttemptUtc = DateTime.MinValue;
        /// <summary>
        /// Shutdown flags: started makes repeated close requests no-ops while reports flush;
        /// complete lets the final Close pass through.
        /// </summary>
        private bool _reportShutdownStarted;
        private bool _reportShutdownComplete;

        /// <summary>
        /// Loads the settings baked beside the executable and throws if they are missing or
        /// invalid, so the window never starts without them.
        /// </summary>
        public MainWindow()
            : this(RequireBakedSettings())
        {
        }

        public MainWindow(LocalSettings bakedSettings)
        {
            // Runs first because the title label and WebView referenced below come from the XAML.
            InitializeComponent();
            _app = LauncherApp.Create(bakedSettings);
            // The IPC server may call its callbacks from other threads, which is why
            // GetGameTokenSnapshot and ApplyTokenUpdateFromGame marshal onto the dispatcher
            // themselves.
            _gameTokenIpc = new GameTokenIpcServer(
                _app.Settings.Channel,
                _app.Log,
                GetGameTokenSnapshot,
                ApplyTokenUpdateFromGame);
            _gameTokenIpc.Start();
            _app.Auth.AccessTokenRefreshed += OnAccessTokenRefreshed;
            Title = _app.Settings.WindowTitle;
            TitleBarLabel.Text = Title;
            // The bridge gets IsGameProcessRunning so it can consult the game's state itself.
            _authBridge = new AuthWebBridge(_app, IsGameProcessRunning);
            _authBridge.AuthSucceededForNews += OnAuthSucceededForNews;
            _app.Auth.SessionInvalidated += OnAuthSessionInvalidated;
            _app.Log.Step("UI.MainWindow", $"constructed channel={_app.Settings.Channel} title={Title}");
            Loaded += OnLoaded;
            Closing += OnClosing;
            // Process-wide handlers; they are removed again in the Closed handler so a closed
            // window is not kept referenced.
            Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            // Runs only after OnClosing has let the close through, that is after reports have
            // flushed. Services are stopped and unhooked first, waiters are released, then native
            // resources are freed; the HTTP client and the log go last because earlier steps still
            // log.
            Closed += (_, _) =>
            {
                Application.Current.DispatcherUnhandledException -= OnDispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
                TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
                _app.Log.Step("UI.Closed");
                StopPollTimers();
                _authBridge.StopWxPoll();
                _authBridge.AuthSucceededForNews -= OnAuthSucceededForNews;
                _app.Auth.SessionInvalidated -= OnAuthSessionInvalidated;
                _app.Auth.AccessTokenRefreshed -= OnAccessTokenRefreshed;
                _app.Auth.StopTokenMaintenance();
                _gameTokenIpc.Dispose();
                // Resolves any open confirm dialog as cancelled so a StopGameAsync awaiting it can
                // finish.
                _confirmTcs?.TrySetResult(false);
                _cts.Cancel();
                try
                {
                    WebView.Dispose();
                }
                catch
                {
                    // Best-effort release of native process resources.
                }
                // Disposed only now, after the WebView, since report flushing and in-flight
                // requests use it.
                _app.Http.Dispose();
                _app.Log.Dispose();
            };
        }

        private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles between maximized and normal and skips the drag.
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                return;
            }

            // DragMove requires the primary button to be down, so a click whose button is already
            // released never reaches it.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Minimize_OnClick(object sender, RoutedEventArgs e)
        {
            // Like web-side mapped clicks, title bar clicks are reported only while this window is
            // the foreground one.
            if (IsActive)
            {
                _app.Reports.Report(ClientReportType.ClickUiMapped, "MainWindow/RootGrid/TitleBar/TitleBarButtons/MinimizeButton");
            }

            WindowState = WindowState.Minimized;
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            if (IsActive)
            {
                _app.Reports.Report(ClientReportType.ClickUiMapped, "MainWindow/RootGrid/TitleBar/TitleBarButtons/CloseButton");
            }

            Close();
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Both process-wide crash paths share ReportFatalException; the exception is logged
            // and the crash is not marked handled here.
            ReportFatalException("Unhandled UI exception", e.Exception);
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not always an Exception, in which case null is logged as the
            // exception.
            ReportFatalException("Unhandled application exception", e.ExceptionObject as Exception);
        }

        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            // Only logged; the exception is not marked observed here.
            _app.Log.Error("Unobserved task exception", e.Exception);
        }

        /// <summary>
        /// Logs the crash and then gives pending client reports at most about one second to flush,
        /// bounded both by the token and by the Wait timeout, so the crash path cannot hang.
        /// </summary>
        private void ReportFatalException(string message, Exception? exception)
        {
            _app.Log.Error(message, exception);
            using var shutdown = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                _app.Reports.FlushAsync(shutdown.Token).Wait(TimeSpan.FromSeconds(1));
            }
            catch
            {
                // Exit remains bounded; diagnostics cannot block the crashed UI.
            }
        }

        /// <summary>
        /// Two-phase close: the first request is cancelled, reports are stopped, and Close is
        /// called again; that second call finds _reportShutdownComplete set and goes through. Close
        /// requests that arrive while the flush is running are cancelled and otherwise ignored.
        /// </summary>
        private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_reportShutdownComplete)
            {
                return;
            }

            // Set synchronously, before the first await, because WPF reads Cancel as soon as this
            // handler returns.
            e.Cancel = true;
            if (_reportShutdownStarted)
            {
                return;
            }
            _reportShutdownStarted = true;

            // Stop UI-side timers/polls, but leave the native WebView alive while
            // CMS/game reports flush. Closing WebView2 first could cut off the
            // WindowClosed report and delayed responses to in-flight POSTs.
            StopPollTimers();
            // Makes sure the Close call in the finally block never runs inside this Closing event,
            // even if StopAsync completes synchronously; WPF rejects Close while a window is
            // closing.
            await Task.Yield();
            try
            {
                await _app.Reports.StopAsync();
            }
            catch (Exception ex)
            {
                _app.Log.Warn("Stop client reports failed: " + ex.Message);
            }
            finally
            {
                // Set in finally so a failed report shutdown still lets the window close instead
                // of cancelling forever.
                _reportShutdownComplete = true;
                Close();
            }
        }

        private static LocalSettings RequireBakedSettings()
        {
            // Returns the loaded settings or throws with the error text from ConfigService.
            if (ConfigService.TryRequireBakedSettingsBesideExe(AppContext.BaseDirectory, out var settings, out var error))
            {
                return settings!;
            }

            throw new InvalidOperationException(error);
        }

        /// <summary>
        /// Startup sequence: create the WebView2 environment, lock down browser features, hook the
        /// page events, map the virtual hosts and navigate home. A delayed task on the UI thread
        /// then runs CMS fetch, legacy migration and any pending protocol action. Any failure
        /// before that task starts shows a message box and closes the window.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _app.Log.Step("UI.OnLoaded");
                _app.Log.Info($"logDir={_app.Paths.LogDir}");
                _app.Log.Info($"logFile={_app.Log.LogFilePath}");

                // WebView2 user data lives under the launcher folder; the folder is created first
                // so the environment can use it.
                var webView2Folder = Path.Combine(_app.Paths.LauncherDir, "WebView2");
                Directory.CreateDirectory(webView2Folder);

                _app.Log.Step("UI.WebView2.Init", webView2Folder);
                await EnsureWebView2Async(webView2Folder);

                // Opaque dark color shown behind the page wherever it has not painted yet.
                WebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 7, 10, 15);
                // Dev tools, status bar, context menus, zoom and browser shortcuts are switched
                // off; web messages stay on because every command from the page arrives that way.
                WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                WebView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                // Handlers are hooked before navigating so the very first navigation is already
                // filtered by OnNavigationStarting.
                WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                WebView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                WebView.CoreWebView2.FrameNavigationStarting += OnFrameNavigationStarting;
                WebView.CoreWebView2.FrameNavigationCompleted += OnFrameNavigationCompleted;
                WebView.CoreWebView2.WebResourceResponseReceived += OnWebResourceResponseReceived;

                // Must run before Navigate, since the home URL resolves only through this mapping.
                MapHomeVirtualHost(WebView.CoreWebView2);

                _app.Log.Step("UI.NavigateHome", HomeNavigateUrl);
                WebView.CoreWebView2.Navigate(HomeNavigateUrl);
                // Subscribed right after Navigate; the completion event is raised later on the UI
                // thread, so it is not missed.
                WebView.CoreWebView2.NavigationCompleted += OnHomeNavigationCompleted;
                // Waits 400 ms off the UI thread, then does the rest on the dispatcher, so these
                // steps run in parallel with the first page load.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(400);
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        // Started first, without awaiting, so the CMS fetch runs while migration
                        // works on the thread pool.
                        var cmsTask = FetchCmsContentAsync();
                        try
                        {
                            await RunLegacyMigrationAsync();
                        }
                        catch (Exception ex)
                        {
                            // A failed migration must not skip the protocol action or the welcome status.
                            _app.Log.Error("UI.LegacyMigration failed", ex);
                        }
                        // A pending protocol action takes priority over the welcome idle status;
                        // CMS is still awaited afterwards.
                        var protocolAction = (Application.Current as App)?.ConsumePendingAction();
                        if (protocolAction != null)
                        {
                            await ApplyProtocolActionAsync(protocolAction.Value);
                            try
                            {
                                await cmsTask;
                            }
                            catch
                            {
                                // CMS follows the protocol action; its failure must not abort the action.
                            }
                        }
                        else
                        {
                            // FetchCmsContentAsync catches its own exceptions, so this await
                            // normally completes and the welcome status follows it.
                            await cmsTask;
                            PostWelcomeIdle();
                        }
                    });
                });
            }
            catch (Exception ex)
            {
                _app.Log.Error("UI.OnLoaded failed", ex);
                MessageBox.Show(
                    FormatWebViewInitError(ex),
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Closing here still goes through OnClosing, so reports flush before exit.
                Close();
            }
        }

        private async Task EnsureWebView2Async(string userData)
        {
            // Passing null as the browser folder uses the installed WebView2 runtime; userData
            // keeps profile data in the launcher's folder.
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await WebView.EnsureCoreWebView2Async(env);
        }

        /// <summary>
        /// Builds the user-facing error for a failed WebView2 start. The log path and the raw
        /// exception message are added only when detailed logging is on. The specific HResult
        /// checked below, found on the exception or its inner exception, gets its own explanatory
        /// message.
        /// </summary>
        private string FormatWebViewInitError(Exception ex)
        {
            var detailed = _app.Log.DetailedEnabled;
            const LauncherErrorCode code = LauncherErrorCode.WebViewInitFailed;
            var logPathLine = detailed
                ? "\n\n日志: " + _app.Log.LogFilePath
                : null;

            if (ex.HResult == unchecked((int)0x800700AA) || ex.InnerException?.HResult == unchecked((int)0x800700AA))
            {
                return LauncherErrorCatalog.WithCode(code,
                        "启动器界面加载失败：WebView2 配置目录正在被占用。\n\n" +
                        "通常是上次启动器未完全退出，残留了 msedgewebview2 进程。\n" +
                        "请先关闭已打开的启动器窗口，或在任务管理器结束相关进程后重试。")
                       + logPathLine;
            }

            var detailLine = detailed ? "\n\n" + ex.Message : "";
            return LauncherErrorCatalog.WithCode(code,
                       "启动器界面加载失败。" + detailLine + "\n\n" +
                       "若提示缺少 WebView2，请安装 Microsoft Edge WebView2 Runtime。")
                   + logPathLine;
        }

        /// <summary>
        /// Handles only the first home navigation and unsubscribes itself, so later navigations do
        /// not repeat it; it runs whether or not the navigation succeeded.
        /// </summary>
        private void OnHomeNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (WebView.CoreWebView2 == null)
            {
                return;
            }

            WebView.CoreWebView2.NavigationCompleted -= OnHomeNavigationCompleted;
            _homeReady = true;
            // From here the page can receive messages, so hello goes first, then game-running
            // polling starts, the stored CMS payload is replayed, and auto-login is tried in case
            // the CMS fetch is already done.
            PostHello();
            StartGameRunningPoll();
            if (_hasPendingCms)
            {
                PostCms(_pendingCms);
            }
            TryScheduleAutoLogin();
        }

        /// <summary>
        /// Sends the initial hello with launcher and game versions and the running flag, then the
        /// current auth state. Callable from any thread; it re-enters itself on the dispatcher.
        /// </summary>
        private void PostHello()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(PostHello);
                return;
            }

            if (WebView.CoreWebView2 == null)
            {
                return;
            }

            // Prefers the version from the last update check, otherwise reads the game version
            // file; a blank result is sent as null.
            var version = _lastCheck?.LocalGameVersion
                          ?? ConfigService.ReadTextFileOrDefault(_app.Paths.GameVersionFile);
            var gameRunning = IsGameProcessRunning();
            // Recorded here so the first poll refresh sees no change and does not immediately
            // repost the same state.
            _lastPostedGameRunning = gameRunning;

            var hello = new
            {
                type = "hello",
                launcherVersion = _app.Settings.LauncherVersion,
                gameVersion = string.IsNullOrWhiteSpace(version) ? null : version,
                gameRunning
            };

            WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(hello, JsonOptions));
            // Auth state is posted through a plain PostWebMessageAsJson, so unlike PostAuthMessage
            // it never mirrors a toast.
            _authBridge.PostAuthState(json =>
            {
                WebView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(json, JsonOptions));
            });
        }

        /// <summary>
        /// Applies a launcher:// protocol action.
        /// </summary>
        public void ApplyProtocolAction(ProtocolAction action)
        {
            // Fire-and-forget entry point; it returns immediately while the action runs on the
            // caller's context.
            _ = ApplyProtocolActionAsync(action);
        }

        /// <summary>
        /// Stores the game launch context carried by the action before dispatching on its name.
        /// Sync actions update the session, wx-auth opens the login panel, and every other name,
        /// including unknown ones, runs an update check. AutoLaunch is only logged here; nothing in
        /// this method starts the game.
        /// </summary>
        private async Task ApplyProtocolActionAsync(ProtocolAction action)
        {
            _app.Log.Step("UI.ProtocolAction", $"{action.Name} autoLaunch={action.AutoLaunch} gamePassthrough={(action.Game?.HasPassthrough == true ? "yes" : "no")}");
            if (action.Game != null)
            {
                _app.Orchestrator.SetGameLaunchContext(action.Game);
            }

            switch (action.Name)
            {
                case "token-sync":
                case "session-sync":
                    HandleSessionOrTokenSync(action);
                    break;
                case "wx-auth":
                    await HandleWxAuthAsync(action);
                    break;
                case "repair":
                case "launch":
                case "update":
                default:
                    await CheckUpdateAsync();
                    break;
            }
        }
        /// <summary>
        /// Pushes refreshed tokens to the game over IPC, and only while the game process is
        /// running.
        /// </summary>
        private void OnAccessTokenRefreshed(string token, long generation)
        {
            if (!IsGameProcessRunning())
            {
                return;
            }

            _gameTokenIpc.PublishTokenUpdate(token, generation);
        }

        /// <summary>
        /// IPC callback returning the current access token and its generation. Off the UI thread it
        /// re-invokes itself on the dispatcher; if that marshaling throws, it returns a null token
        /// with generation 0 instead of letting the exception reach the IPC server.
        /// </summary>
        private GameTokenIpcServer.TokenSnapshot GetGameTokenSnapshot()
        {
            if (Dispatcher.CheckAccess())
            {
                return new GameTokenIpcServer.TokenSnapshot(
                    _app.Auth.GetAccessToken(),
                    _app.Auth.TokenGeneration);
            }

            try
            {
                return Dispatcher.Invoke(GetGameTokenSnapshot);
            }
            catch
            {
                return new GameTokenIpcServer.TokenSnapshot(null, 0);
            }
        }

        /// <summary>
        /// IPC callback for a token sent by the game, marshaled onto the dispatcher, with false
        /// returned if marshaling fails. The full profile is applied, unpersisted, only when no
        /// user is logged in and the profile decodes; otherwise just the token is applied.
        /// </summary>
        private bool ApplyTokenUpdateFromGame(string token, string? profileBase64)
        {
            if (!Dispatcher.CheckAccess())
            {
                try
                {
                    return Dispatcher.Invoke(() => ApplyTokenUpdateFromGame(token, profileBase64));
                }
                catch
                {
                    return false;
                }
            }

            if (!_app.Auth.IsLoggedIn
                && !string.IsNullOrWhiteSpace(profileBase64)
                && AuthSessionStore.TryDecodeProfile(profileBase64!, out var profile)
                && profile != null)
            {
                profile.Token = token.Trim();
                return _app.Auth.ApplySessionFromGame(profile, false);
            }

            return _app.Auth.ApplyTokenFromGame(token);
        }

        /// <summary>
        /// Applies a token passed by the game through a protocol action. session-sync, an attached
        /// profile, or having no logged-in user all lead to a full session; otherwise, for
        /// token-sync, only the token is replaced. A blank token is rejected before either path.
        /// </summary>
        private void HandleSessionOrTokenSync(ProtocolAction action)
        {
            var token = action.Game?.AccessToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                _app.Log.Warn("UI." + action.Name + " ignored: empty access_token");
                return;
            }

            if (string.Equals(action.Name, "session-sync", StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrWhiteSpace(action.LauncherProfile)
                || !_app.Auth.IsLoggedIn)
            {
                AuthSession session;
                // A decodable profile wins; its token is replaced by the action's token, trimmed.
                if (!string.IsNullOrWhiteSpace(action.LauncherProfile)
                    && AuthSessionStore.TryDecodeProfile(action.LauncherProfile!, out var decoded)
                    && decoded != null)
                {
                    session = decoded;
                    session.Token = token.Trim();
                }
                else
                {
                    // Without a profile, the current session's fields are copied and the token
                    // swapped in. With no current session the defaults are empty strings and
                    // zeros, except ISVerify, which defaults to 1.
                    var current = _app.Auth.CurrentSession;
                    session = new AuthSession
                    {
                        Token = token.Trim(),
                        Account = current?.Account ?? "",
                        Name = current?.Name ?? "",
                        DisplayId = current?.DisplayId ?? "",
                        Phone = current?.Phone ?? "",
                        Setting = current?.Setting ?? "",
                        NeedNppa = current?.NeedNppa ?? 0,
                        ISVerify = current?.ISVerify ?? 1,
                        ISMsg = current?.ISMsg ?? 0,
                        ISWx = current?.ISWx ?? 0,
                        Language = current?.Language ?? 0
                    };
                }

                // The session is persisted only when the game is not running; while it runs, the
                // session stays in memory.
                var persistSession = !IsGameProcessRunning();
                if (!_app.Auth.ApplySessionFromGame(session, persistSession))
                {
                    _app.Log.Warn("UI.SessionSync apply failed");
                    return;
                }

                _authBridge.PostAuthState(PostAuthMessage);
                _app.Log.Info($"UI.SessionSync applied via={action.Name} account={session.Account} name={session.Name} " +
                              $"tokenLen={session.Token.Length}");
                return;
            }

            if (!_app.Auth.ApplyTokenFromGame(token))
            {
                _app.Log.Warn("UI.TokenSync ignored: apply failed");
            }
        }

        /// <summary>
        /// Asks the page to open its login panel for the Wx flow. The scene defaults to register
        /// and the Wx token is passed through as is, possibly null; completes synchronously.
        /// </summary>
        private Task HandleWxAuthAsync(ProtocolAction action)
        {
            var tokenState = string.IsNullOrEmpty(action.WxToken) ? "(empty)" : "(set)";
            var scene = string.IsNullOrEmpty(action.WxScene) ? "register" : action.WxScene;
            _app.Log.Info("UI.WxAuth open login panel token=" + tokenState + " scene=" + scene);
            PostAuthMessage(new
            {
                type = "openLoginPanel",
                source = "wx-auth",
                scene,
                wxToken = action.WxToken
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Posts an auth-related payload to the page from any thread. Every payload is serialized
        /// once and checked by TryShowToastFromJson, so toast-bearing auth results also appear as
        /// native and page toasts.
        /// </summary>
        private void PostAuthMessage(object payload)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => PostAuthMessage(payload));
                return;
            }

            if (WebView.CoreWebView2 == null)
            {
                return;
            }

            var json = JsonSerializer.Serialize(payload, JsonOptions);
            WebView.CoreWebView2.PostWebMessageAsJson(json);
            TryShowToastFromJson(json);
        }

        /// <summary>
        /// Shows a toast from any thread; the native popup is shown even when the WebView is not
        /// ready, while the page toast needs it.
        /// </summary>
        private void PostToast(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => PostToast(text));
                return;
            }

            ShowNativeToast(text);
            if (WebView.CoreWebView2 == null)
            {
                return;
            }

            InvokeShowToastScript(text);
        }

        /// <summary>
        /// Shows a lightweight popup in the launcher window (always visible above WebView2).
        /// </summary>
        private void ShowNativeToast(string text)
        {
            // Blank text is ignored; other text is trimmed for display and logged untrimmed.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            ToastText.Text = text.Trim();
            ToastPopup.IsOpen = true;

            // The previous timer is stopped before being replaced, so its tick cannot close this
            // newer toast early; the 2500 ms delay matches the page script's hide delay.
            _nativeToastTimer?.Stop();
            _nativeToastTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(2500)
            };
            _nativeToastTimer.Tick += (_, _) =>
            {
                ToastPopup.IsOpen = false;
                _nativeToastTimer?.Stop();
            };
            _nativeToastTimer.Start();
            _app.Log.Info("UI.toast native text=" + text);
        }

        /// <summary>
        /// Mirrors toast-bearing messages to the native overlay and the page toast.
        /// </summary>
        private void TryShowToastFromJson(string json)
        {
            // Only the toast type and the four success types listed below produce a toast. Text
            // comes from text, or from message when text is missing or blank; nothing is shown if
            // both are blank.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var typeEl))
                {
                    return;
                }

                var type = typeEl.GetString();
                if (type != "toast"
                    && type != "changePasswordSuccess"
                    && type != "changePhoneSuccess"
                    && type != "bindPhoneSuccess"
                    && type != "deleteAccountSuccess")
                {
                    return;
                }

                string? text = null;
                if (root.TryGetProperty("text", out var textEl))
                {
                    text = textEl.GetString();
                }

                if (string.IsNullOrWhiteSpace(text) && root.TryGetProperty("message", out var messageEl))
                {
                    text = messageEl.GetString();
                }

                if (!string.IsNullOrWhiteSpace(text))
                {
                    ShowNativeToast(text);
                    InvokeShowToastScript(text);
                }
            }
            catch
            {
                // not a JSON message
            }
        }

        /// <summary>
        /// Shows the toast inside the page. The text is JSON-serialized so it becomes a valid,
        /// escaped JavaScript string literal. The $$ raw string keeps single braces literal for the
        /// script and uses double braces for interpolation. The script prefers a page-defined
        /// showToast and otherwise creates or reuses a toast element that hides after 2500 ms.
        /// </summary>
        private void InvokeShowToastScript(string text)
        {
            if (WebView.CoreWebView2 == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var encoded = JsonSerializer.Serialize(text);
            var script = $$"""
(function() {
  var msg = {{encoded}};
  if (typeof window.showToast === 'function') { window.showToast(msg); return; }
  var el = document.getElementById('toast');
  if (!el) {
    el = document.createElement('div');
    el.id = 'toast';
    el.className = 'toast';
    el.setAttribute('role', 'status');
    el.setAttribute('aria-live', 'polite');
    document.body.appendChild(el);
  }
  el.textContent = msg;
  el.classList.add('show');
  if (window.__toastHideTimer) clearTimeout(window.__toastHideTimer);
  window.__toastHideTimer = setTimeout(function() { el.classList.remove('show'); }, 2500);
})();
""";

            _ = InvokeShowToastScriptCoreAsync(script, text);
        }

        /// <summary>
        /// Runs the script without blocking the caller; failures are logged as warnings and never
        /// thrown.
        /// </summary>
        private async Task InvokeShowToastScriptCoreAsync(string script, string text)
        {
            try
            {
                if (WebView.CoreWebView2 == null)
                {
                    return;
                }

                await WebView.CoreWebView2.ExecuteScriptAsync(script).ConfigureAwait(true);
                _app.Log.Info("UI.toast web text=" + text);
            }
            catch (Exception ex)
            {
                _app.Log.Warn("UI.toast web failed text=" + text + " err=" + ex.Message);
            }
        }

        /// <summary>
        /// Reacts to an invalidated session from any thread: shows the error, opens the login panel
        /// marked sessionExpired, then sends the updated auth state, in that order.
        /// </summary>
        private void OnAuthSessionInvalidated(CgiSessionInvalidReason reason, string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnAuthSessionInvalidated(reason, message));
                return;
            }

            _app.Log.Warn($"UI auth session invalidated reason={reason}");
            PostAuthMessage(new
            {
                type = "authError",
                message
            });
            PostAuthMessage(new
            {
                type = "openLoginPanel",
                source = "sessionExpired"
            });
            _authBridge.PostAuthState(PostAuthMessage);
        }

        /// <summary>
        /// Routes auth commands to the bridge and returns true when the command was one of them.
        /// Anything not in the set returns false so the caller's switch handles it. Names are
        /// matched case-sensitively, and the set is rebuilt on each call.
        /// </summary>
        private async Task<bool> TryHandleAuthCommandAsync(string command, JsonElement root)
        {
            var authCommands = new HashSet<string>(StringComparer.Ordinal)
            {
                "getAuthState",
                "getSavedAccounts",
                "login",
                "register",
                "sendSms",
                "forgotPassword",
                "changePassword",
                "sendChangePhoneSms",
                "changePhone",
                "sendBindPhoneSms",
                "bindPhone",
                "sendCancelAccountSms",
                "deleteAccount",
                "logout",
                "switchAccount",
                "getRegisterPolicy",
                "wxStartSession",
                "wxStopSession",
                "wxConfirmLogin",
                "submitRealName",
                "sendPhoneVerifySms",
                "submitPhoneVerify"
            };

            if (!authCommands.Contains(command))
            {
                return false;
            }

            await _authBridge.HandleCommandAsync(command, root, PostAuthMessage).ConfigureAwait(true);
            return true;
        }

        /// <summary>
        /// Runs the legacy migrator on the thread pool. The Progress instance is created there with
        /// no synchronization context, so its callbacks run on pool threads and PostProgress
        /// marshals them to the dispatcher. A final message is posted only when migration was
        /// attempted and produced a message: 15% if something migrated, otherwise 0%.
        /// </summary>
        private Task RunLegacyMigrationAsync()
        {
            return Task.Run(() =>
            {
                var migrationProgress = new Progress<UpdateProgress>(PostProgress);
                var result = _app.Migrator.Migrate(migrationProgress);
                if (result.Attempted && !string.IsNullOrEmpty(result.Message))
                {
                    PostProgress(new UpdateProgress
                    {
                        Stage = UpdateStage.Checking,
                        Percent = result.Migrated ? 15 : 0,
                        Text = result.Message
                    });
                }
            });
        }

        /// <summary>
        /// Maps both virtual hosts onto local folders with full access: the home page folder and
        /// the announcement image cache, which is created first so the mapping targets an existing
        /// folder.
        /// </summary>
        private void MapHomeVirtualHost(CoreWebView2 core)
        {
            var homeDir = ResolveHomeDirectory();
            core.SetVirtualHostNameToFolderMapping(
                HomeVirtualHost,
                homeDir,
                CoreWebView2HostResourceAccessKind.Allow);
            _app.Log.Info($"home virtual host: https://{HomeVirtualHost}/index.html -> {homeDir}");

            var announceImageDir = _app.AnnunciateImages.CacheDirectory;
            Directory.CreateDirectory(announceImageDir);
            core.SetVirtualHostNameToFolderMapping(
                NewsImageVirtualHost,
                announceImageDir,
                CoreWebView2HostResourceAccessKind.Allow);
            _app.Log.Info($"news image virtual host: https://{NewsImageVirtualHost}/ -> {announceImageDir}");
        }

        /// <summary>
        /// Filters top-level navigations in this order: protocol URIs are handled natively and
        /// cancelled, Wx callbacks are fetched on the host and cancelled, home-host pages and
        /// about:blank are allowed, and everything else is cancelled so the home page stays.
        /// </summary>
        private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (TryHandleProtocolNavigation(e.Uri))
            {
                e.Cancel = true;
                return;
            }

            if (TryInterceptWxRedirectCallback(e.Uri))
            {
                e.Cancel = true;
                return;
            }

            if (IsAllowedTopLevelNavigation(e.Uri))
            {
                return;
            }

            _app.Log.Warn("UI.Navigation blocked (keep home): " + e.Uri);
            e.Cancel = true;
        }

        /// <summary>
        /// Frames go through the same protocol and Wx callback interception, but other frame
        /// navigations are not blocked, only logged when Wx-related.
        /// </summary>
        private void OnFrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (TryHandleProtocolNavigation(e.Uri))
            {
                e.Cancel = true;
                return;
            }

            if (TryInterceptWxRedirectCallback(e.Uri))
            {
                e.Cancel = true;
                return;
            }

            // 微信二维码 iframe / redirect 跳转（CMS 同时保存了二维码链接时）
            if (IsWxRelatedFrameNavigation(e.Uri))
            {
                _app.Log.Info("UI.WxFrameNav start: " + e.Uri);
            }
        }

        private void OnFrameNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Aborted and cancelled frame loads are not logged as failures; other unsuccessful
            // completions are.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.ConnectionAborted
                && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                _app.Log.Warn($"UI.WxFrameNav completed fail status={e.WebErrorStatus}");
            }
        }

        /// <summary>
        /// Logs the response of any resource request that looks like a Wx callback, without
        /// awaiting.
        /// </summary>
        private void OnWebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            var uri = e.Request?.Uri;
            if (!IsWxRedirectCallbackRequest(uri))
            {
                return;
            }

            _ = LogWxRedirectResponseAsync(uri!, e);
        }

        /// <summary>
        /// Cancel host redirect and fetch via HttpClient. WebView2 blocks top-level https:// navigation
        /// from a https://launcher.app page (ERR_BLOCKED_BY_CLIENT, cross-site).
        /// </summary>
        private bool TryInterceptWxRedirectCallback(string uri)
        {
            // Returning true tells both navigation handlers to cancel the navigation.
            if (!IsWxRedirectCallbackRequest(uri))
            {
                return false;
            }

            // NavigationStarting and FrameNavigationStarting can both fire for the same callback.
            if (string.Equals(_lastFetchedWxRedirectUri, uri, StringComparison.Ordinal))
            {
                _app.Log.Info("UI.WxRedirectFetch skip duplicate: " + uri);
                return true;
            }

            // Only the latest URI is remembered, so a different callback replaces it and an exact
            // repeat is skipped for as long as it stays the latest.
            _lastFetchedWxRedirectUri = uri;
            _app.Log.Info("UI.WxRedirectFetch intercept (host GET, avoid mixed-content): " + uri);
            _ = FetchWxRedirectCallbackAsync(uri);
            return true;
        }

        /// <summary>
        /// Fetches the callback with the app's HttpClient and only logs the result.
        /// ConfigureAwait(false) is fine because nothing here touches the UI; failures are logged,
        /// never thrown.
        /// </summary>
        private async Task FetchWxRedirectCallbackAsync(string uri)
        {
            try
            {
                using var resp = await _app.Http.GetAsync(uri).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A 350-character body becomes its first 200 characters plus an ellipsis; line
                // breaks become spaces so the preview stays on one log line.
                var preview = body.Length > 200 ? body.Substring(0, 200) + "…" : body;
                preview = preview.Replace('\r', ' ').Replace('\n', ' ').Trim();
                _app.Log.Info($"UI.WxRedirectFetch done status={(int)resp.StatusCode} " +
                              $"{resp.ReasonPhrase} body={preview} uri={uri}");
            }
            catch (Exception ex)
            {
                _app.Log.Warn("UI.WxRedirectFetch failed uri=" + uri + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Logs status, reason and a 200-character body preview of a Wx callback response. A body
        /// read failure becomes part of the preview, and any other failure becomes a warning, so
        /// this never throws.
        /// </summary>
        private async Task LogWxRedirectResponseAsync(
            string uri,
            CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                var status = e.Response?.StatusCode ?? 0;
                var reason = e.Response?.ReasonPhrase ?? "";
                string bodyPreview = "";
                try
                {
                    var stream = await e.Response.GetContentAsync().ConfigureAwait(false);
                    if (stream != null)
                    {
                        using var reader = new StreamReader(stream, Encoding.UTF8, true, 256, leaveOpen: false);
                        var body = await reader.ReadToEndAsync().ConfigureAwait(false);
                        bodyPreview = body.Length > 200 ? body.Substring(0, 200) + "…" : body;
                        bodyPreview = bodyPreview.Replace('\r', ' ').Replace('\n', ' ').Trim();
                    }
                }
                catch (Exception bodyEx)
                {
                    bodyPreview = "(body unread: " + bodyEx.Message + ")";
                }

                _app.Log.Info($"UI.WxRedirect response status={status} reason={reason} body={bodyPreview} uri={uri}");
            }
            catch (Exception ex)
            {
                _app.Log.Warn("UI.WxRedirect log failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether an http or https URI is a Wx callback. It first matches the bridge's
        /// last expected redirect URI by prefix, cut before any ? or # and compared
        /// case-insensitively. Otherwise URIs on the host checked below are excluded, and any
        /// remaining URI containing both code= and state= counts.
        /// </summary>
        private bool IsWxRedirectCallbackRequest(string? uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                return false;
            }

            if (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var expected = _authBridge.LastWxRedirectUri;
            if (!string.IsNullOrWhiteSpace(expected)
                && uri.StartsWith(expected.Split('?', '#')[0], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (uri.Contains("open.weixin.qq.com", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return uri.Contains("code=", StringComparison.OrdinalIgnoreCase)
                   && uri.Contains("state=", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Inner navigations inside WeChat QR iframe (CMS-provided link).
        /// </summary>
        private static bool IsWxRelatedFrameNavigation(string? uri)
        {
            // Any http or https frame URI outside the home host counts; about: and blank URIs do
            // not.
            if (string.IsNullOrWhiteSpace(uri))
            {
                return false;
            }

            if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (uri.StartsWith("https://launcher.app/", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                   || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any URI containing :// is offered to ProtocolAction.Parse; a non-null result is applied
        /// in the background and the navigation is reported as handled, otherwise the other checks
        /// run.
        /// </summary>
        private bool TryHandleProtocolNavigation(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri) || !uri.Contains("://", StringComparison.Ordinal))
            {
                return false;
            }

            var action = ProtocolAction.Parse(new[] { uri });
            if (action == null)
            {
                return false;
            }

            _app.Log.Info("UI.ProtocolNavigation: " + uri);
            _ = ApplyProtocolActionAsync(action.Value);
            return true;
        }

        private static bool IsAllowedTopLevelNavigation(string uri)
        {
            // Only pages under the home virtual host and about:blank may load at top level.
            if (string.IsNullOrWhiteSpace(uri))
            {
                return false;
            }

            if (uri.StartsWith("https://launcher.app/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        private string ResolveHomeDirectory()
        {
            // Returns the folder holding the resolved index.html; that folder becomes the home
            // virtual host root.
            var index = ResolveHomeIndexPath();
            var dir = Path.GetDirectoryName(index);
            if (string.IsNullOrEmpty(dir))
            {
                throw new InvalidOperationException("无法解析 home 目录: " + index);
            }

            return dir;
        }

        private string ResolveHomeIndexPath()
        {
            // Candidates are tried in this order: beside the executable, the launcher folder, then
            // three, four and five levels above the executable; the first existing file wins.
            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "home", "index.html"),
                Path.Combine(_app.Paths.LauncherDir, "home", "index.html"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "home", "index.html")),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "home", "index.html")),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "home", "index.html"))
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // With no file found, index.html is extracted from the embedded resources into the
            // launcher's home folder, overwriting any earlier copy.
            var extractRoot = Path.Combine(_app.Paths.LauncherDir, "home");
            Directory.CreateDirectory(extractRoot);
            var extractIndex = Path.Combine(extractRoot, "index.html");

            var asm = Assembly.GetExecutingAssembly();
            // Takes the first manifest resource whose name ends with either suffix, in manifest
            // order, so a longer home.index.html name is not preferred over another index.html
            // resource.
            var resourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("home.index.html", StringComparison.OrdinalIgnoreCase)
                                     || n.EndsWith("index.html", StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                throw new FileNotFoundException("未找到 home/index.html（输出目录与嵌入资源均缺失）");
            }

            using var stream = asm.GetManifestResourceStream(resourceName)
                               ?? throw new FileNotFoundException("无法读取嵌入资源: " + resourceName);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(extractIndex, reader.ReadToEnd(), new UTF8Encoding(false));
            return extractIndex;
        }

        /// <summary>
        /// Entry point for every message from the page. The command comes from a JSON command
        /// property or from a bare string message; url, id and confirmed are read when present.
        /// clientReport is handled first and never logged, auth commands go to the bridge, and the
        /// remaining commands are switched on here; unknown commands are ignored.
        /// </summary>
        private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string raw;
            try
            {
                // Throws when the message was posted as JSON rather than a string, in which case
                // the JSON text is used instead.
                raw = e.TryGetWebMessageAsString();
            }
            catch
            {
                raw = e.WebMessageAsJson;
            }

            string? command = null;
            string? url = null;
            string? confirmId = null;
            bool? confirmed = null;
            JsonElement root = default;
            var hasRoot = false;

            try
            {
                using var doc = JsonDocument.Parse(raw);
                // Cloned so the element stays valid after the document is disposed at the end of
                // this block.
                root = doc.RootElement.Clone();
                hasRoot = true;
                // If command is present but null, the raw message text is used; without a command
                // property, the raw text minus surrounding quotes is.
                command = root.TryGetProperty("command", out var cmd) ? cmd.GetString() ?? raw : raw.Trim('"');
                if (root.TryGetProperty("url", out var urlEl))
                {
                    url = urlEl.GetString();
                }

                if (root.TryGetProperty("id", out var idEl))
                {
                    confirmId = idEl.GetString();
                }

                if (root.TryGetProperty("confirmed", out var confirmedEl)
                    && (confirmedEl.ValueKind == JsonValueKind.True || confirmedEl.ValueKind == JsonValueKind.False))
                {
                    confirmed = confirmedEl.GetBoolean();
                }
            }
            catch
            {
                // Text that is not valid JSON is treated as a bare command name.
                command = raw.Trim().Trim('"');
            }

            if (string.Equals(command, "clientReport", StringComparison.Ordinal))
            {
                // Report items are accepted only from an https source on the home virtual host, so
                // content loaded from other hosts cannot submit reports.
                if (hasRoot
                    && Uri.TryCreate(e.Source, UriKind.Absolute, out var source)
                    && source.Scheme == Uri.UriSchemeHttps
                    && string.Equals(source.Host, HomeVirtualHost, StringComparison.Ordinal)
                    && root.TryGetProperty("items", out var items))
                {
                    ReportWebItems(items);
                }
                return;
            }

            _app.Log.Info("UI.command=" + command);

            // Auth commands need the parsed root, so bare string commands skip this step.
            if (hasRoot && await TryHandleAuthCommandAsync(command ?? "", root).ConfigureAwait(true))
            {
                return;
            }

            switch (command)
            {
                case "minimize":
                    WindowState = WindowState.Minimized;
                    break;
                case "close":
                    Close();
                    break;
                case "checkUpdate":
                case "startDownload":
                    await CheckUpdateAsync();
                    break;
                case "startGame":
                    await StartGameAsync();
                    break;
                case "stopGame":
                    await StopGameAsync();
                    break;
                case "openUrl":
                    // A null url is harmless: normalization returns null and nothing opens.
                    OpenExternalUrl(url!);
                    break;
                case "confirmResult":
                    // A result is accepted when a dialog is pending and the message's id either is
                    // absent or matches; the id is cleared before resolving so a repeated result
                    // is ignored.
                    if (_pendingConfirmId == null || (confirmId != null && !string.Equals(confirmId, _pendingConfirmId, StringComparison.Ordinal)))
                    {
                        break;
                    }

                    _pendingConfirmId = null;
                    // Anything but an explicit true counts as cancel.
                    _confirmTcs?.TrySetResult(confirmed == true);
                    break;
                case "copyDeviceId":
                    CopyDeviceIdToClipboard();
                    break;
                case "showToast":
                    if (hasRoot && root.TryGetProperty("text", out var toastTextEl))
                    {
                        PostToast(toastTextEl.GetString() ?? "");
                    }
                    break;
            }
        }

        /// <summary>
        /// Forwards page click reports to the reports service. At most 32 items are read, each must
        /// be an object whose numeric type is ClickUi or ClickUiMapped, and anything else is
        /// skipped. count defaults to 1, and times are null unless they are integers.
        /// </summary>
        private void ReportWebItems(JsonElement items)
        {
            if (items.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            // Treat rendered content as untrusted: cap the item count and skip malformed entries.
            foreach (var item in items.EnumerateArray().Take(32))
            {
                // Declared inside the loop so it reads from the current item; non-number and
                // non-integer values give null.
                long? ReadInteger(string name)
                {
                    return item.TryGetProperty(name, out var value)
                           && value.ValueKind == JsonValueKind.Number
                           && value.TryGetInt64(out var number)
                        ? number
                        : null;
                }

                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("type", out var typeElement)
                    || typeElement.ValueKind != JsonValueKind.Number
                    || !typeElement.TryGetInt32(out var rawType)
                    || (rawType != (int)ClientReportType.ClickUi
                        && rawType != (int)ClientReportType.ClickUiMapped))
                {
                    continue;
                }

                // Plain clicks are always reported; mapped clicks only while the launcher is in the foreground.
                if (rawType != (int)ClientReportType.ClickUi && !IsActive)
                {
                    continue;
                }

                var stringData2 = item.TryGetProperty("stringData2", out var value)
                    && value.ValueKind == JsonValueKind.String
                        ? value.GetString()
                        : null;
                _app.Reports.Report(
                    (ClientReportType)rawType,
                    stringData2,
                    ReadInteger("count") ?? 1,
                    ReadInteger("startTime"),
                    ReadInteger("endTime"));
            }
        }

        /// <summary>
        /// Copies the device id to the clipboard on the UI thread and reports the outcome as a
        /// toast; a blank id or any exception gives the failure toast.
        /// </summary>
        private void CopyDeviceIdToClipboard()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(CopyDeviceIdToClipboard);
                return;
            }

            try
            {
                var id = DeviceIdService.Get();
                if (string.IsNullOrWhiteSpace(id))
                {
                    _app.Log.Warn("UI.copyDeviceId failed: empty");
                    PostToast("复制失败");
                    return;
                }

                Clipboard.SetText(id);
                _app.Log.Info("UI.copyDeviceId ok");
                PostToast("复制成功");
            }
            catch (Exception ex)
            {
                _app.Log.Warn("UI.copyDeviceId failed: " + ex.Message);
                PostToast("复制失败");
            }
        }

        internal static string? NormalizeExternalHttpUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            var trimmed = url.Trim();
            if (trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                return "https:" + trimmed;
            }

            if (!trimmed.Contains("://", StringComparison.Ordinal))
            {
                return "https://" + trimmed;
            }

            return trimmed;
        }

        /// <summary>
        /// Opens a link in the system's default handler, and only for absolute http or https URIs;
        /// anything else is logged and dropped.
        /// </summary>
        private void OpenExternalUrl(string? url)
        {
            var resolved = NormalizeExternalHttpUrl(url);
            if (string.IsNullOrWhiteSpace(resolved))
            {
                return;
            }

            if (!Uri.TryCreate(resolved, UriKind.Absolute, out var uri))
            {
                _app.Log.Warn("openUrl rejected (invalid): " + url);
                return;
            }

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                _app.Log.Warn("openUrl rejected (scheme): " + uri.Scheme);
                return;
            }

            try
            {
                // UseShellExecute hands the URL to the shell, which opens the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                });
                _app.Log.Info("openUrl: " + uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                _app.Log.Error("openUrl failed", ex);
            }
        }

        /// <summary>
        /// Sends CMS content to the page from any thread. It always records the payload first, so
        /// the home-ready handler can replay the latest one. A non-null remote also updates the
        /// news poll timer, even before the page is ready. Only news visible at the current time is
        /// sent.
        /// </summary>
        private void PostCms(RemoteLauncherConfig? remote)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => PostCms(remote));
                return;
            }

            _pendingCms = remote;
            _hasPendingCms = true;

            if (remote != null)
            {
                _cmsRemote = remote;
                ApplyNewsPollTimer(remote);
            }

            if (WebView.CoreWebView2 == null || !_homeReady)
            {
                return;
            }

            var nowOffset = DateTimeOffset.Now;
            var news = (remote?.News ?? new List<NewsItem>())
                .Where(n => n.IsVisibleAt(nowOffset))
                .ToList();
            // Blank background and id become null, a blank kind becomes notice, and trimmed values
            // are sent; other news fields pass through unchanged.
            var payload = new
            {
                type = "cms",
                background = string.IsNullOrWhiteSpace(remote?.Background) ? null : remote!.Background!.Trim(),
                news = news.Select(n => new
                {
                    id = string.IsNullOrWhiteSpace(n.Id) ? null : n.Id!.Trim(),
                    kind = string.IsNullOrWhiteSpace(n.Kind) ? "notice" : n.Kind!.Trim(),
                    title = n.Title,
                    body = n.Body,
                    date = n.Date,
                    image = n.Image,
                    link = n.Link,
                    linkText = n.LinkText,
                    forceRead = n.ForceRead
                }).ToList()
            };

            WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload, JsonOptions));
        }

        /// <summary>
        /// Fetches remote config, gives its CGI URLs to the auth bridge, then posts it as CMS.
        /// Failures are logged and swallowed.
        /// </summary>
        private async Task FetchCmsContentAsync()
        {
            try
            {
                _app.Log.Step("UI.FetchCms");
                var remote = await _app.Orchestrator.FetchRemoteConfigAsync(_cts.Token);
                _authBridge.ApplyRemoteCgiUrls(remote);
                PostCms(remote);
            }
            catch (Exception ex)
            {
                _app.Log.Error("UI.FetchCms failed", ex);
            }
            finally
            {
                // Marked finished even after a failure, so auto-login is never blocked by a broken
                // CMS fetch.
                _cmsFetchFinished = true;
                TryScheduleAutoLogin();
            }
        }

        /// <summary>
        /// Auto-login runs at most once, and only after both the home navigation and the CMS fetch
        /// have finished; both completion points call this, so whichever comes second starts it.
        /// </summary>
        private void TryScheduleAutoLogin()
        {
            if (_autoLoginStarted || !_homeReady || !_cmsFetchFinished)
            {
                return;
            }

            _autoLoginStarted = true;
            _ = RunAutoLoginAsync();
        }

        /// <summary>
        /// The only automatic sign-in is restoring the session from a running game; with no game
        /// running it just logs that silent auto-login is disabled. Failures are logged, not
        /// thrown.
        /// </summary>
        private async Task RunAutoLoginAsync()
        {
            try
            {
                if (IsGameProcessRunning())
                {
                    _app.Log.Info("UI auto-login skipped: game running, restore session from game");
                    await TryRestoreSessionFromRunningGameAsync().ConfigureAwait(true);
                    return;
                }

                _app.Log.Info("UI silent auto-login disabled");
            }
            catch (Exception ex)
            {
                _app.Log.Warn("UI auto-login failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Between-windows launcher: ask the running game to serve its session over IPC.
        /// Does not enter the game-running UI/progress state.
        /// </summary>
        private async Task TryRestoreSessionFromRunningGameAsync()
        {
            // Does nothing when already logged in.
            if (_app.Auth.IsLoggedIn)
            {
                return;
            }

            // The first request is forced, then the loop checks every 250 ms for up to 8 seconds.
            // Later requests obey the 2-second throttle, which gives requests at about 0, 2, 4 and
            // 6 seconds, possibly one more at the deadline.
            _sessionRestoreAttempts = 0;
            RequestSessionFromGameIfDue(force: true);
            var deadline = DateTime.UtcNow.AddSeconds(8);
            while (!_app.Auth.IsLoggedIn && DateTime.UtcNow < deadline)
            {
                await Task.Delay(250).ConfigureAwait(true);
                if (!_app.Auth.IsLoggedIn)
                {
                    RequestSessionFromGameIfDue(force: false);
                }
            }

            if (_app.Auth.IsLoggedIn)
            {
                _app.Log.Info("UI session restored from running game");
            }
            else
            {
                _app.Log.Warn($"UI session restore from game timed out attempts={_sessionRestoreAttempts} " +
                              "(确认游戏包已含 LauncherSessionServeBridge，且经启动器进入)");
            }
        }

        /// <summary>
        /// Sends one session request to the game, unless a user is logged in, the game is not
        /// running, or, when not forced, the 2-second throttle has not passed. The poll timer
        /// shares the same throttle state, so the two callers do not double the request rate.
        /// </summary>
        private void RequestSessionFromGameIfDue(bool force)
        {
            if (_app.Auth.IsLoggedIn || !IsGameProcessRunning())
            {
                return;
            }

            var now = DateTime.UtcNow;
            if (!force && now < _nextSessionRestoreAttemptUtc)
            {
                return;
            }

            _nextSessionRestoreAttemptUtc = now.AddSeconds(2);
            _sessionRestoreAttempts++;
            var requestWritten = GameSessionSyncClient.TryRequestSession(_app.Paths.LauncherLocalDir, _app.Log);
            _app.Log.Info($"UI session-request attempt#{_sessionRestoreAttempts} ok={requestWritten}");
        }

        /// <summary>
        /// Used after the game exits without a logged-in session; the restore call returns early
        /// when no game is running.
        /// </summary>
        private async Task TryAutoLoginAfterGameExitAsync()
        {
            try
            {
                await TryRestoreSessionFromRunningGameAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _app.Log.Warn("UI auto-login after game exit failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops and unhooks both timers. _newsPollSec is reset so a later ApplyNewsPollTimer with
        /// the same interval builds a new timer instead of keeping none.
        /// </summary>
        private void StopPollTimers()
        {
            if (_newsPollTimer != null)
            {
                _newsPollTimer.Stop();
                _newsPollTimer.Tick -= OnNewsPollTick;
                _newsPollTimer = null;
            }
            _newsPollSec = null;

            if (_gameRunningPollTimer != null)
            {
                _gameRunningPollTimer.Stop();
                _gameRunningPollTimer.Tick -= OnGameRunningPollTick;
                _gameRunningPollTimer = null;
            }
        }

        /// <summary>
        /// Idempotent. It checks every 1.5 seconds, plus once immediately without exit handling.
        /// </summary>
        private void StartGameRunningPoll()
        {
            if (_gameRunningPollTimer != null)
            {
                return;
            }

            _gameRunningPollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1500)
            };
            _gameRunningPollTimer.Tick += OnGameRunningPollTick;
            _gameRunningPollTimer.Start();
            RefreshGameRunningState(forceStatusOnExit: false);
        }

        private void OnGameRunningPollTick(object? sender, EventArgs e)
        {
            // Ticks pass forceStatusOnExit true so a game exit seen here runs the logout and token
            // upkeep handling.
            RefreshGameRunningState(forceStatusOnExit: true);
            if (IsGameProcessRunning() && !_app.Auth.IsLoggedIn && _homeReady)
            {
                RequestSessionFromGameIfDue(force: false);
            }
        }

        private bool IsGameProcessRunning()
        {
            // The process is identified by the executable path built from the configured app name.
            return _app.GameProcess.IsGameRunning(ResolveGameExePath());
        }

        private string IdleOrReadyStatusText(string whenNotRunning)
        {
            // Status text defaults to the caller's text but switches to the game-running status
            // whenever the game process is found.
            return IsGameProcessRunning()
                ? LauncherStatusCatalog.Format(LauncherStatusCode.GameAlreadyRunning)
                : whenNotRunning;
        }

        /// <summary>
        /// Acts only when the running state differs from the last one posted; the new state is
        /// posted in every such case. An exit with forceStatusOnExit set and no busy operation
        /// handles a game logout, then restarts token upkeep or tries a session restore, and shows
        /// ready-to-play. A start while not busy shows the running status. Any start finding no
        /// logged-in user on a ready page forces a session request.
        /// </summary>
        private void RefreshGameRunningState(bool forceStatusOnExit)
        {
            var running = IsGameProcessRunning();
            if (_lastPostedGameRunning == running)
            {
                return;
            }

            // Null, meaning nothing posted yet, counts as not running, so the first observation
            // can never look like an exit.
            var wasRunning = _lastPostedGameRunning == true;
            PostGameRunning(running);

            if (forceStatusOnExit && wasRunning && !running && !_busy)
            {
                _app.Auth.TryHandleGameLogout();
                if (_app.Auth.IsLoggedIn)
                {
                    _app.Auth.StartTokenMaintenance();
                }
                else
                {
                    _ = TryAutoLoginAfterGameExitAsync();
                }

                PostReadyKeepProgress(LauncherStatusCatalog.Format(LauncherStatusCode.UpToDateCanPlay));
            }
            else if (running && !_busy)
            {
                PostReadyKeepProgress(LauncherStatusCatalog.Format(LauncherStatusCode.GameAlreadyRunning));
                if (!_app.Auth.IsLoggedIn && _homeReady)
                {
                    RequestSessionFromGameIfDue(force: true);
                }
            }
            else if (running && !_app.Auth.IsLoggedIn && _homeReady)
            {
                RequestSessionFromGameIfDue(force: true);
            }
        }

        /// <summary>
        /// Sends the running flag from any thread. The flag is recorded even when the WebView is
        /// missing, so transition tracking stays correct.
        /// </summary>
        private void PostGameRunning(bool running)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => PostGameRunning(running));
                return;
            }

            _lastPostedGameRunning = running;
            if (WebView.CoreWebView2 == null)
            {
                return;
            }

            var payload = new
            {
                type = "gameRunning",
                running
            };
            WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload, JsonOptions));
        }

        /// <summary>
        /// Applies the remote news poll interval after normalization, where null disables polling.
        /// An unchanged interval keeps the current timer and its phase; a changed one replaces it.
        /// </summary>
        private void ApplyNewsPollTimer(RemoteLauncherConfig remote)
        {
            var sec = RemoteLauncherConfig.NormalizeIntervalSec(remote.NewsPollIntervalSec);
            if (sec == _newsPollSec)
            {
                return;
            }

            _newsPollSec = sec;

            if (_newsPollTimer != null)
            {
                _newsPollTimer.Stop();
                _newsPollTimer.Tick -= OnNewsPollTick;
                _newsPollTimer = null;
            }

            if (sec != null)
            {
                _newsPollTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(sec.Value)
                };
                _newsPollTimer.Tick += OnNewsPollTick;
                _newsPollTimer.Start();
                _app.Log.Info($"news poll enabled intervalSec={sec.Value}");
            }
            else
            {
                _app.Log.Info("news poll disabled");
            }
        }

        private void OnNewsPollTick(object? sender, EventArgs e)
        {
            // Fire-and-forget; overlap with an already running poll is prevented inside
            // PollNewsAsync.
            _ = PollNewsAsync();
        }

        private void OnAuthSucceededForNews()
        {
            // A successful sign-in triggers an immediate news refresh outside the timer schedule.
            _ = PollNewsAsync();
        }

        /// <summary>
        /// Refreshes news in the background and reposts CMS only when the orchestrator reports a
        /// change. A call that finds another poll running returns at once rather than queueing.
        /// </summary>
        private async Task PollNewsAsync()
        {
            if (Interlocked.Exchange(ref _pollNewsBusy, 1) == 1)
            {
                return;
            }

            try
            {
                if (_cts.IsCancellationRequested)
                {
                    return;
                }

                // The CMS remote is preferred; the last update check's remote is the fallback.
                var remote = _cmsRemote ?? _lastCheck?.Remote;
                if (remote == null)
                {
                    return;
                }

                // Skipped when neither the remote config nor local settings provide a CGI URL.
                if (remote.ResolveCgiUrls().Count == 0 && string.IsNullOrWhiteSpace(_app.Settings.GameCgiUrl))
                {
                    return;
                }

                _app.Log.Step("UI.PollNews");
                var refreshed = await _app.Orchestrator
                    .RefreshNewsAsync(remote, _cts.Token)
                    .ConfigureAwait(true);

                if (refreshed)
                {
                    PostCms(remote);
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // ignore shutdown
            }
            catch (Exception ex)
            {
                _app.Log.Warn("UI.PollNews failed: " + ex.Message);
            }
            finally
            {
                // Cleared in finally so a failed or cancelled poll does not block later ones.
                Interlocked.Exchange(ref _pollNewsBusy, 0);
            }
        }

        /// <summary>
        /// Idle status at 0%, showing the welcome text, or the game-running text when the game is
        /// found.
        /// </summary>
        private void PostWelcomeIdle()
        {
            PostProgress(new UpdateProgress
            {
                Stage = UpdateStage.Idle,
                Percent = 0,
                Text = IdleOrReadyStatusText(LauncherStatusCatalog.Format(LauncherStatusCode.WelcomePleaseCheck)),
                LocalGameVersion = ConfigService.ReadTextFileOrDefault(_app.Paths.GameVersionFile),
                NeedsUpdate = false,
                NeedsLauncherUpdate = false
            });
        }

        /// <summary>
        /// Posts Ready at 100% with the given text and the versions from the last check; only the
        /// local game version falls back to the version file.
        /// </summary>
        private void PostReadyKeepProgress(string text)
        {
            PostProgress(new UpdateProgress
            {
                Stage = UpdateStage.Ready,
                Percent = 100,
                Text = text,
                LocalGameVersion = _lastCheck?.LocalGameVersion
                                   ?? ConfigService.ReadTextFileOrDefault(_app.Paths.GameVersionFile),
                RemoteGameVersion = _lastCheck?.GameVersion,
                LocalPatchVersion = _lastCheck?.LocalPatchVersion,
                RemotePatchVersion = _lastCheck?.PatchVersion,
                NeedsUpdate = false,
                NeedsLauncherUpdate = false
            });
        }

        /// <summary>
        /// Busy-guarded CMS refresh followed by the welcome status.
        /// </summary>
        private async Task FetchCmsAsync()
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            try
            {
                await FetchCmsContentAsync();
                PostWelcomeIdle();
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Busy-guarded update check; a call made while another operation runs is dropped.
        /// Afterwards the running state is resynced without exit handling, since the check may have
        /// closed the game.
        /// </summary>
        private async Task CheckUpdateAsync()
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            try
            {
                await CheckAndSyncCoreAsync();
            }
            finally
            {
                _busy = false;
                RefreshGameRunningState(forceStatusOnExit: false);
            }
        }

        /// <summary>
        /// Returns true only when, at the end, neither the launcher, the game nor the patch needs
        /// an update. Errors are turned into an Error progress message and give false; they never
        /// propagate.
        /// </summary>
        private async Task<bool> CheckAndSyncCoreAsync()
        {
            try
            {
                _app.Log.Step("UI.CheckUpdate");
                var progress = new Progress<UpdateProgress>(PostProgress);

                // A running game is closed or killed before any check, so files are not replaced
                // under a live process.
                await EnsureGameClosedBeforeUpdateAsync(progress).ConfigureAwait(true);

                _lastCheck = await _app.Orchestrator.CheckAsync(progress, _cts.Token);
                PostCms(_lastCheck.Remote);

                // A launcher update starts the installer and then closes this window after 800 ms,
                // so nothing else runs afterwards.
                if (_lastCheck.NeedsLauncherUpdate)
                {
                    await _app.Orchestrator.UpdateLauncherAsync(_lastCheck, progress, _cts.Token);
                    PostProgress(new UpdateProgress
                    {
                        Stage = UpdateStage.Downloading,
                        Percent = 100,
                        Text = LauncherStatusCatalog.Format(LauncherStatusCode.InstallerStarted),
                        NeedsLauncherUpdate = true,
                        LauncherLatestVersion = _lastCheck.LauncherLatestVersion
                    });
                    await Task.Delay(800);
                    Close();
                    return false;
                }

                if (_lastCheck.NeedsGameUpdate || _lastCheck.NeedsPatchUpdate)
                {
                    await _app.Orchestrator.UpdateAsync(_lastCheck, progress, _cts.Token);
                    // Rechecked without progress, and with honorGameForce false, to confirm what
                    // the update left behind.
                    _lastCheck = await _app.Orchestrator.CheckAsync(null, _cts.Token, honorGameForce: false);
                    PostCms(_lastCheck.Remote);
                }

                if (_lastCheck is { NeedsLauncherUpdate: false, NeedsGameUpdate: false, NeedsPatchUpdate: false })
                {
                    PostProgress(new UpdateProgress
                    {
                        Stage = UpdateStage.Ready,
                        Percent = 100,
                        Text = IdleOrReadyStatusText(LauncherStatusCatalog.Format(LauncherStatusCode.UpToDateCanPlay)),
                        LocalGameVersion = _lastCheck.LocalGameVersion,
                        RemoteGameVersion = _lastCheck.GameVersion,
                        LocalPatchVersion = _lastCheck.LocalPatchVersion,
                        RemotePatchVersion = _lastCheck.PatchVersion,
                        NeedsUpdate = false,
                        NeedsLauncherUpdate = false
                    });
                    return true;
                }

                // Reached when an update is still needed afterwards; the page gets an Idle,
                // update-available status, with NeedsUpdate sent as false.
                if (_lastCheck.NeedsGameUpdate || _lastCheck.NeedsPatchUpdate)
                {
                    PostProgress(new UpdateProgress
                    {
                        Stage = UpdateStage.Idle,
                        Percent = 0,
                        Text = LauncherStatusCatalog.Format(LauncherStatusCode.UpdateAvailable),
                        LocalGameVersion = _lastCheck.LocalGameVersion,
                        RemoteGameVersion = _lastCheck.GameVersion,
                        LocalPatchVersion = _lastCheck.LocalPatchVersion,
                        RemotePatchVersion = _lastCheck.PatchVersion,
                        NeedsUpdate = false,
                        NeedsLauncherUpdate = false
                    });
                }

                return false;
            }
            catch (Exception ex)
            {
                _app.Log.Error("UI.CheckUpdate failed", ex);

                PostProgress(new UpdateProgress
                {
                    Stage = UpdateStage.Error,
                    Text = LauncherErrorCatalog.Format(LauncherErrorCode.CheckFailed),
                    Error = UpdateOrchestrator.FormatError(ex)
                });
                return false;
            }
        }

        private Task StartDownloadAsync()
        {
            // Kept as an alias: download and check share one path.
            return CheckUpdateAsync();
        }

        /// <summary>
        /// If the game is running, waits up to 8 seconds for the page so close progress can show,
        /// brings the window forward, then closes or kills the game and posts it as stopped.
        /// </summary>
        private async Task EnsureGameClosedBeforeUpdateAsync(IProgress<UpdateProgress> progress)
        {
            var exePath = ResolveGameExePath();
            if (!_app.GameProcess.IsGameRunning(exePath))
            {
                return;
            }

            _app.Log.Info("UI.CheckUpdate game still running: " + exePath);

            await WaitUntilHomeReadyAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(true);

            try
            {
                Activate();
                // Setting Topmost on and straight off raises the window without leaving it pinned
                // above others.
                Topmost = true;
                Topmost = false;
            }
            catch
            {
                // Best-effort focus.
            }

            await _app.GameProcess.CloseOrKillGameAsync(exePath, progress, _cts.Token).ConfigureAwait(true);
            PostGameRunning(false);
        }

        /// <summary>
        /// Waits in 100 ms steps for the page and WebView, returning silently when the timeout
        /// passes or shutdown is requested. Cancellation during a delay throws
        /// OperationCanceledException to the caller.
        /// </summary>
        private async Task WaitUntilHomeReadyAsync(TimeSpan timeout)
        {
            if (_homeReady && WebView.CoreWebView2 != null)
            {
                return;
            }

            var sw = Stopwatch.StartNew();
            while ((!_homeReady || WebView.CoreWebView2 == null) && sw.Elapsed < timeout)
            {
                if (_cts.IsCancellationRequested)
                {
                    return;
                }

                await Task.Delay(100, _cts.Token).ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Asks the user for a yes/no answer, marshaled to the UI thread. Before the page is ready
        /// it falls back to a message box defaulting to Yes. Otherwise it posts a confirm message
        /// with a fresh id and waits for the matching confirmResult. Window close or cancellation
        /// resolves it as false.
        /// </summary>
        private async Task<bool> ShowConfirmAsync(
            string message,
            string title = "确认",
            string eyebrow = "提示",
            string okText = "确定",
            string cancelText = "取消")
        {
            if (!Dispatcher.CheckAccess())
            {
                return await Dispatcher.InvokeAsync(() => ShowConfirmAsync(message, title, eyebrow, okText, cancelText)).Task.Unwrap();
            }

            if (WebView.CoreWebView2 == null || !_homeReady)
            {
                var result = MessageBox.Show(this, message, Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                return result == MessageBoxResult.Yes;
            }

            // A newer dialog supersedes any open one, whose waiter receives false.
            _confirmTcs?.TrySetResult(false);
            var id = Guid.NewGuid().ToString("N");
            _pendingConfirmId = id;
            // Continuations run asynchronously, so resolving from the message handler does not run
            // the awaiting caller inline inside that handler.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _confirmTcs = tcs;

            var payload = new
            {
                type = "confirm",
                id,
                eyebrow,
                title,
                message,
                okText,
                cancelText
            };
            WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload, JsonOptions));

            using var reg = _cts.Token.Register(() => tcs.TrySetResult(false));
            return await tcs.Task.ConfigureAwait(true);
        }

        /// <summary>
        /// 始终使用启动器配置中的应用名（AppName），不依赖 CMS RunningGameName。
        /// </summary>
        private string ResolveGameExePath()
        {
            // For an AppName of Foo this is Foo.exe inside the game folder.
            var exe = _app.Settings.AppName + ".exe";
            return Path.Combine(_app.Paths.GameDir, exe);
        }

        /// <summary>
        /// Handles the page's startGame command, which acts as a toggle: a running game goes to the
        /// stop flow. Otherwise it checks, in order, for login, phone verify and real-name, opening
        /// the matching login panel scene on the first that fails. Then, marked busy, it checks and
        /// updates, confirms the game is still not running, prepares a fresh session and launches.
        /// </summary>
        private async Task StartGameAsync()
        {
            if (_busy)
            {
                return;
            }

            if (IsGameProcessRunning())
            {
                await StopGameAsync().ConfigureAwait(true);
                return;
            }

            if (!_app.Auth.IsLoggedIn)
            {
                _app.Log.Info("UI.StartGame refused: not logged in");
                PostAuthMessage(new
                {
                    type = "openLoginPanel",
                    source = "startGame"
                });
                return;
            }

            if (_app.Auth.RequiresPhoneVerify)
            {
                _app.Log.Info("UI.StartGame refused: phone verify required");
                PostAuthMessage(new
                {
                    type = "openLoginPanel",
                    source = "phoneVerify",
                    scene = "phoneVerify"
                });
                return;
            }

            if (_app.Auth.RequiresRealName)
            {
                _app.Log.Info("UI.StartGame refused: real-name required");
                PostAuthMessage(new
                {
                    type = "openLoginPanel",
                    source = "realName",
                    scene = "realName"
                });
                return;
            }

            _busy = true;
            try
            {
                _app.Log.Step("UI.StartGame", "check then launch");
                // Launch goes ahead only when everything is up to date; a launcher update or a
                // failed check stops here.
                if (!await CheckAndSyncCoreAsync().ConfigureAwait(true))
                {
                    return;
                }

                var exePath = ResolveGameExePath();
                // Checked again because the check and update took time, during which the game may
                // have been started.
                if (_app.GameProcess.IsGameRunning(exePath))
                {
                    _app.Log.Info("UI.StartGame refused: already running");
                    _app.GameProcess.TryActivateRunningGame(exePath);
                    PostGameRunning(true);
                    PostReadyKeepProgress(LauncherStatusCatalog.Format(LauncherStatusCode.GameAlreadyRunning));
                    return;
                }

                PostProgress(new UpdateProgress
                {
                    Stage = UpdateStage.StartingGame,
                    Percent = 100,
                    Text = LauncherStatusCatalog.Format(LauncherStatusCode.StartingGame)
                });

                var launchSession = await _app.Auth.PrepareSessionForGameLaunchAsync(
                    _app.Settings,
                    _lastCheck?.Remote,
                    _cts.Token).ConfigureAwait(true);
                // Null means the session could not be refreshed, so the user is sent to log in
                // again.
                if (launchSession == null)
                {
                    _app.Log.Warn("UI.StartGame refused: token refresh failed before launch");
                    PostAuthMessage(new
                    {
                        type = "openLoginPanel",
                        source = "sessionExpired"
                    });
                    return;
                }

                // The game takes over token renewal once it is launched.
                _app.Auth.StopTokenMaintenance();
                _app.Orchestrator.Launch(_lastCheck?.Remote, launchSession);
                PostGameRunning(true);
                PostReadyKeepProgress(LauncherStatusCatalog.Format(LauncherStatusCode.GameAlreadyRunning));
            }
            catch (Exception ex)
            {
                _app.Log.Error("UI.StartGame failed", ex);
                // An exception tagged with the GameStillRunning code is treated as the game
                // already running, not as a launch failure.
                if (ex.Data["LauncherErrorCode"] is int code && code == (int)LauncherErrorCode.GameStillRunning)
                {
                    var exePath = ResolveGameExePath();
                    _app.GameProcess.TryActivateRunningGame(exePath);
                    PostGameRunning(true);
                    PostReadyKeepProgress(LauncherStatusCatalog.Format(LauncherStatusCode.GameAlreadyRunning));
                    return;
                }

                PostProgress(new UpdateProgress
                {
                    Stage = UpdateStage.Error,
                    Text = LauncherErrorCatalog.Format(LauncherErrorCode.LaunchFailed),
                    Error = UpdateOrchestrator.FormatError(ex)
                });
            }
            finally
            {
                _busy = false;
                // Resyncs the running flag without exit handling once busy is cleared.
                RefreshGameRunningState(forceStatusOnExit: false);
            }
        }

        /// <summary>
        /// Closes the running game after the user confirms. Busy is checked before and again after
        /// the confirm, because another operation may start while the dialog is open. If the game
        /// already stopped, it just reports ready to play.
        /// </summary>
        private async Task StopGameAsync()
        {
            if (_busy)
            {
                return;
            }

            var exePath = ResolveGameExePath();
            if (!_app.GameProcess.IsGameRunning(exePath))
            {
                PostGameRunning(false);
                PostReadyKeepProgress(LauncherStatusCatalog.Format(LauncherStatusCode.UpToDateCanPlay));
                return;
            }

            await WaitUntilHomeReadyAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(true);

            var confirmed = await ShowConfirmAsync(
                "确定要关闭正在运行的游戏吗？",
                "关闭游戏",
                "提示",
                "关闭游戏",
                "取消").ConfigureAwait(true);

            if (!confirmed)
            {
                _app.Log.Info("UI.StopGame user cancelled");
                // Cancelling re-sends the running state so the page leaves any stopping state.
                PostGameRunning(true);
                PostReadyKeepProgress(LauncherStatusCatalog.Format(LauncherStatusCode.GameAlreadyRunning));
                return;
            }

            if (_busy)
            {
                return;
            }

            _busy = true;
            try
            {
                // Checked again because the game may have exited while the dialog was open.
                if (!_app.GameProcess.IsGameRunning(exePath))
                {
                    PostGameRunning(false);
                    PostReadyKeepProgress(LauncherStatusCatalog.Format(LauncherStatusCode.UpToDateCanPlay));
                    return;
                }

                _app.Log.Step("UI.StopGame");
                var progress = new Progress<UpdateProgress>(PostProgress);
                await _app.GameProcess.CloseOrKillGameAsync(exePath, progress, _cts.Token).ConfigureAwait(true);
                // The exit goes through the running-state transition, so token upkeep restarts and a
                // pending game logout is handled.
                _busy = false;
                RefreshGameRunningState(forceStatusOnExit: true);
                PostReadyKeepProgress(LauncherStatusCatalog.Format(LauncherStatusCode.UpToDateCanPlay));
            }
            catch (Exception ex)
            {
                _app.Log.Error("UI.StopGame failed", ex);
                // After a failure the state is resynced without exit handling, and the error uses
                // the game-running status text.
                RefreshGameRunningState(forceStatusOnExit: false);
                PostProgress(new UpdateProgress
                {
                    Stage = UpdateStage.Error,
                    Text = LauncherStatusCatalog.Format(LauncherStatusCode.GameAlreadyRunning),
                    Error = UpdateOrchestrator.FormatError(ex)
                });
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Turns an update progress into a progress message, from any thread. Errors are logged as
        /// warnings; other updates are logged only for the main stages or at 0% and 100% and above,
        /// so intermediate download ticks stay out of the log. Any attached remote config is
        /// forwarded to PostCms even when the WebView is missing.
        /// </summary>
        private void PostProgress(UpdateProgress p)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => PostProgress(p));
                return;
            }

            if (!string.IsNullOrEmpty(p.Error) || p.Stage == UpdateStage.Error)
            {
                _app.Log.Warn($"progress stage={p.Stage} text={p.Text} error={p.Error}");
            }
            else if (p.Stage is UpdateStage.Checking or UpdateStage.Downloading
                     or UpdateStage.Ready or UpdateStage.StartingGame
                     || p.Percent == 0 || p.Percent >= 100)
            {
                _app.Log.Info($"progress stage={p.Stage} {p.Percent:0.#}% {p.Text}");
            }

            if (p.RemoteConfig != null)
            {
                PostCms(p.RemoteConfig);
            }

            if (WebView.CoreWebView2 == null)
            {
                return;
            }

            double? eta = null;
            // ETA is the remaining bytes over the current speed: 1000 total, 400 done at 200 bytes
            // per second gives 3 seconds. Otherwise it is sent as null.
            if (p.SpeedBytesPerSecond > 0 && p.BytesTotal > p.BytesCompleted)
            {
                eta = (p.BytesTotal - p.BytesCompleted) / p.SpeedBytesPerSecond;
            }

            var payload = new
            {
                type = "progress",
                stage = p.Stage.ToString().ToLowerInvariant(),
                percent = Math.Round(p.Percent, 2),
                bytesCompleted = p.BytesCompleted,
                bytesTotal = p.BytesTotal,
                speedBytesPerSecond = p.SpeedBytesPerSecond,
                etaSeconds = eta,
                text = p.Text,
                error = p.Error,
                localGameVersion = p.LocalGameVersion,
                remoteGameVersion = p.RemoteGameVersion,
                localPatchVersion = p.LocalPatchVersion,
                remotePatchVersion = p.RemotePatchVersion,
                needsUpdate = p.NeedsUpdate || p.NeedsLauncherUpdate,
                needsLauncherUpdate = p.NeedsLauncherUpdate,
                launcherLatestVersion = p.LauncherLatestVersion,
                launcherDownloadUrl = p.LauncherUrl,
                launcherVersion = _app.Settings.LauncherVersion,
                gameRunning = _lastPostedGameRunning ?? IsGameProcessRunning()
            };

            WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload, JsonOptions));
        }
    }
}
