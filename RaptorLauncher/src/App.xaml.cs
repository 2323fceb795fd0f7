/*
 * Starts the launcher only if the settings beside the executable load, then uses a per-channel
 * mutex to decide which process owns the launcher. A later process forwards its arguments to the
 * owner and exits. The owner turns its own arguments into a pending action and runs an IPC server
 * whose messages become actions queued on the UI thread. The main window applies actions or takes
 * the startup one through ConsumePendingAction, and exit stops the server and releases the mutex.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using Raptor.Launcher.Core.Models;
using Raptor.Launcher.Core.Services;

namespace Raptor.Launcher;

public partial class App
{
    private Mutex? _mutex;
    private CancellationTokenSource? _ipcCts;
    private ProtocolAction? _pendingAction;
    private string _channel = "Default";

    public App()
    {
        ClientExceptionRecorder.Start();
    }

    /// <summary>
    /// Reads and clears in one step, so each pending action is returned at most once.
    /// </summary>
    public ProtocolAction? ConsumePendingAction()
    {
        var pending = _pendingAction;
        _pendingAction = null;
        return pending;
    }

    /// <summary>
    /// The action is also kept as pending, so one that arrives before the main window exists is not
    /// lost.
    /// </summary>
    public void EnqueueAction(ProtocolAction action)
    {
        _pendingAction = action;
        if (MainWindow is MainWindow mw)
        {
            _ = mw.Dispatcher.InvokeAsync(() => mw.ApplyProtocolAction(action));
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        if (!ConfigService.TryRequireBakedSettingsBesideExe(AppContext.BaseDirectory, out var cfg, out var cfgErr))
        {
            MessageBox.Show(cfgErr!, "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        cfg.EnsureProductNameMatchesAppMode();
        _channel = cfg.Channel;

        if (!SingleInstance.TryAcquire(_channel, out _mutex))
        {
            SingleInstance.NotifyRunningInstance(_channel, e.Args);
            Shutdown();
            return;
        }

        _pendingAction = ProtocolAction.Parse(e.Args);

        _ipcCts = new CancellationTokenSource();
        SingleInstance.StartServer(_channel, args =>
        {
            // Forwarded arguments that parse to nothing fall back to an "update" action.
            var act = ProtocolAction.Parse(args) ?? new ProtocolAction("update", false);
            // wx-auth / token-sync / session-sync 不拉起主窗口
            var silentToken = string.Equals(act.Name, "wx-auth", StringComparison.OrdinalIgnoreCase)
                || string.Equals(act.Name, "token-sync", StringComparison.OrdinalIgnoreCase)
                || string.Equals(act.Name, "session-sync", StringComparison.OrdinalIgnoreCase);
            if (!silentToken)
                SingleInstance.ActivateMainWindow();
            Dispatcher.Invoke(() => EnqueueAction(act));
        }, _ipcCts.Token);

        // The server starts before the window is created, so actions received in between wait in
        // _pendingAction.
        base.OnStartup(e);

        var win = new MainWindow(cfg);
        MainWindow = win;
        win.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ClientExceptionRecorder.Stop();
        // Each cleanup step has its own try, so a failure in one does not skip the mutex release.
        try
        {
            _ipcCts?.Cancel();
        }
        catch
        {
            // ignore
        }

        try
        {
            _ipcCts?.Dispose();
        }
        catch
        {
            // ignore
        }

        try
        {
            if (_mutex is not null)
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
            }
        }
        catch
        {
            // ignore
        }

        base.OnExit(e);
    }
}
