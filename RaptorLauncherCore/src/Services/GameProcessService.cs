/*
 * Starts, detects, brings to the front and shuts down the processes of one game executable. Every
 * public method searches through FindGameProcesses. That search combines the process this instance
 * last started, kept in _started and _startedPath under _gate, with any running process that has
 * the exe's file name and whose main module resolves to the same full path, compared
 * case-insensitively. StartGame refuses to launch while a match exists and records the new
 * process. The other methods dispose every Process the search hands them. Closing asks each window
 * to close, waits up to ten seconds, then kills what is left along with its process tree.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Raptor.Launcher.Core.Models;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// 游戏进程：启动、运行检测、激活窗口、关闭（先请求关闭主窗口，超时后结束进程）。
/// 除本启动器拉起的进程外，同名且路径相同的进程也算作游戏在运行。
/// </summary>
public sealed class GameProcessService
{
    /// <summary>请求关闭主窗口后等待游戏自行退出的时长。</summary>
    private static readonly TimeSpan CloseGracePeriod = TimeSpan.FromSeconds(10);

    private readonly FileLogger? _log;
    /// <summary>
    /// Only written into the Game.Start log entry.
    /// </summary>
    private readonly string _channel;
    /// <summary>
    /// Guards _started and _startedPath so they are written and read as a pair: StartGame writes
    /// them, FindGameProcesses reads them.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The last process this instance started. It is kept after it exits; each search checks
    /// HasExited instead.
    /// </summary>
    private Process? _started;
    /// <summary>
    /// Full path of the exe behind _started, so that process only counts when the same executable
    /// is searched for.
    /// </summary>
    private string? _startedPath;

    public GameProcessService(FileLogger? log, string channel)
    {
        _log = log;
        _channel = channel;
    }

    /// <summary>
    /// Each argument becomes its own ArgumentList entry, so the runtime quotes it. Failures surface
    /// as catalog exceptions, not raw process errors.
    /// </summary>
    public Process StartGame(string exePath, IEnumerable<string> args)
    {
        // The running check comes first, so a running game reports GameStillRunning even when its
        // file is gone.
        if (IsGameRunning(exePath))
            throw LauncherErrorCatalog.Exception(LauncherErrorCode.GameStillRunning);
        if (!File.Exists(exePath))
            throw LauncherErrorCatalog.Exception(LauncherErrorCode.GameExeNotFound);

        // A bare file name gives an empty directory, and an empty WorkingDirectory leaves the
        // child in the launcher's current directory.
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? "",
            UseShellExecute = false
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        // Only the argument count is logged, not the values.
        _log?.Step("Game.Start", $"channel={_channel} exe={exePath} args={psi.ArgumentList.Count}");
        Process? process;
        try
        {
            // A Win32Exception here means the OS could not start the file; it is logged in full
            // and replaced by GameStartFailed.
            process = Process.Start(psi);
        }
        catch (Win32Exception ex)
        {
            _log?.Error("Game.Start failed", ex);
            throw LauncherErrorCatalog.Exception(LauncherErrorCode.GameStartFailed);
        }

        // A null result is treated as a failed start as well.
        if (process == null)
            throw LauncherErrorCatalog.Exception(LauncherErrorCode.GameStartFailed);

        lock (_gate)
        {
            _started = process;
            // FindGameProcesses compares against its own GetFullPath result, so a relative exePath
            // resolves against the launcher's current directory at each call.
            _startedPath = Path.GetFullPath(exePath);
        }

        _log?.Info("game started pid=" + process.Id);
        return process;
    }

    public bool IsGameRunning(string exePath)
    {
        // Any match counts, whether or not this launcher started it; the objects are only counted,
        // then released.
        var processes = FindGameProcesses(exePath);
        var running = processes.Count > 0;
        foreach (var p in processes)
            p.Dispose();
        return running;
    }

    /// <summary>把运行中的游戏窗口切到前台；没有可激活的窗口时返回 false。</summary>
    public bool TryActivateRunningGame(string exePath)
    {
        var activated = false;
        foreach (var p in FindGameProcesses(exePath))
        {
            using (p)
            {
                try
                {
                    var handle = p.MainWindowHandle;
                    // A zero handle means no main window yet. Once one window is activated, the
                    // rest are only disposed. On non-Windows the result is always false.
                    if (activated || handle == IntPtr.Zero || !OperatingSystem.IsWindows())
                        continue;
                    // A minimized window is restored before it is brought forward.
                    if (IsIconic(handle))
                        ShowWindow(handle, SwRestore);
                    // When SetForegroundWindow refuses, activated stays false and the next
                    // process's window is tried.
                    activated = SetForegroundWindow(handle);
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                    // The process may exit while we look at it.
                }
            }
        }

        _log?.Info($"activate running game activated={activated}");
        return activated;
    }

    /// <summary>
    /// 先请求游戏关闭主窗口并等待其退出，超时或无窗口可关时结束进程树。
    /// </summary>
    public async Task CloseOrKillGameAsync(string exePath, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // With no match, nothing is reported and nothing is disposed.
        var processes = FindGameProcesses(exePath);
        if (processes.Count == 0)
            return;

        try
        {
            _log?.Step("Game.Close", $"count={processes.Count} exe={exePath}");
            progress?.Report(new UpdateProgress
            {
                Stage = UpdateStage.Checking,
                Text = LauncherStatusCatalog.Format(LauncherStatusCode.ClosingGame)
            });

            // CloseMainWindow is false when there is no main window; those processes skip the wait
            // and go straight to the kill loop.
            var asked = new List<Process>();
            foreach (var p in processes)
            {
                try
                {
                    if (!p.HasExited && p.CloseMainWindow())
                        asked.Add(p);
                }
                catch (InvalidOperationException)
                {
                    // Exited meanwhile.
                }
            }

            if (asked.Count > 0)
            {
                progress?.Report(new UpdateProgress
                {
                    Stage = UpdateStage.Checking,
                    Text = LauncherStatusCatalog.Format(LauncherStatusCode.WaitingGameExit)
                });
                // Ends the wait on the caller's token or after CloseGracePeriod. A game that quits
                // after 3 s ends the wait then; one still up at 10 s is killed.
                using var grace = CancellationTokenSource.CreateLinkedTokenSource(ct);
                grace.CancelAfter(CloseGracePeriod);
                try
                {
                    // The filter lets a cancel by the caller propagate, while the grace timeout
                    // alone falls through to the kill.
                    await Task.WhenAll(asked.Select(p => p.WaitForExitAsync(grace.Token))).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    _log?.Info("game did not exit after close request, killing");
                }
            }

            // Every found process is checked again, including those that were asked to close,
            // because their wait may have timed out.
            foreach (var p in processes)
            {
                try
                {
                    if (p.HasExited)
                        continue;
                    p.Kill(entireProcessTree: true);
                    // This wait has no time limit of its own; a cancel of ct leaves the loop and
                    // the method with OperationCanceledException.
                    await p.WaitForExitAsync(ct).ConfigureAwait(false);
                    _log?.Info("game killed pid=" + p.Id);
                }
                catch (InvalidOperationException)
                {
                    // Exited meanwhile.
                }
            }
        }
        finally
        {
            // The list owns these objects; disposing them does not end the processes.
            foreach (var p in processes)
                p.Dispose();
        }
    }

    /// <summary>
    /// 本启动器拉起且尚未退出的进程，加上进程名与 exe 同名、主模块路径相同的进程（按 pid 去重）。
    /// 调用方负责释放返回的进程对象。
    /// </summary>
    private List<Process> FindGameProcesses(string exePath)
    {
        // Resolving the path makes relative and absolute forms of the same exe compare equal.
        var fullPath = Path.GetFullPath(exePath);
        var found = new List<Process>();
        lock (_gate)
        {
            if (_started != null && string.Equals(_startedPath, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A fresh object by id lets the caller dispose it without disposing _started.
                    // GetProcessById throws ArgumentException when the id is gone.
                    if (!_started.HasExited)
                        found.Add(Process.GetProcessById(_started.Id));
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                {
                    // Exited meanwhile.
                }
            }
        }

        // The name search drops the extension, so "Game.exe" finds processes named "Game".
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath)))
        {
            string? modulePath = null;
            try
            {
                // An unreadable module path leaves modulePath null, so that process is not counted
                // even if it runs the game.
                modulePath = p.MainModule?.FileName;
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
            {
                // Another user's or an exiting process.
            }

            // The pid check drops the name search's copy of a process already added from _started,
            // so it is returned once.
            if (modulePath != null
                && string.Equals(Path.GetFullPath(modulePath), fullPath, StringComparison.OrdinalIgnoreCase)
                && found.All(f => f.Id != p.Id))
                found.Add(p);
            else
                p.Dispose();
        }

        return found;
    }

    /// <summary>
    /// SW_RESTORE of the Win32 ShowWindow call.
    /// </summary>
    private const int SwRestore = 9;

    /// <summary>
    /// These user32 calls are only reached after the OperatingSystem.IsWindows check.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr hWnd);
}
