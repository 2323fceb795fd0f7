/*
 * Coordinates one launcher process per channel on Windows. A named mutex decides which process is
 * first, and later launches forward their arguments to it over a named pipe. The first process
 * runs StartServer, which reads one newline-joined payload per connection and hands the split
 * arguments to a callback. A later process calls NotifyRunningInstance, which first grants the
 * running launchers foreground rights and then writes its arguments. ActivateMainWindow and
 * TrySetForeground restore and focus the existing window, using Win32 input attachment when the
 * plain WPF calls are refused. Mutex and pipe names share the normalized channel suffix, so
 * launchers on different channels never see each other.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Raptor.Launcher.Core.Models; // LocalSettings

namespace Raptor.Launcher;

/// <summary>
/// 系统级单实例协调：
///   1. 用命名互斥体确保只有一个启动器进程；
///   2. 重复启动时把拉起参数转发给已运行实例（命名管道），由它结合 autoLaunch 决定弹窗或直接拉起游戏，
///      而不是把"拉起"决策留给心跳-失败-看门狗-重连这条慢路径（现状约 40~120s 才有反应）。
/// </summary>
internal static class SingleInstance
{
    // 仅靠 BringWindowToTop + SetForegroundWindow 无法稳定抢回「已有前台窗口 / 抢前台权限不足」两种场景，
    // 需要配合以下接口使用
    private const int SwRestore = 9;

    /// <summary>
    /// Win32 calls used only by the foreground helpers below.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint dwProcessId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    // 单实例注意：UI 与 IPC 管道都必须进入同一个渠道命名空间。
    // 否则正式包和 PTU 包虽然可以同时启动，但后启动实例会把前启动实例判定为“已有实例”并退出，
    // 进而表现为“世界之外只能启动正式版”。
    public static string MutexNameForChannel(string channel)
        => "Local\\RaptorLauncher_SingleInstance_" + LocalSettings.NormalizeChannel(channel);

    public static string PipeNameForChannel(string channel)
        => "RaptorLauncher_IPC_" + LocalSettings.NormalizeChannel(channel);

    public static string TokenPipeNameForChannel(string channel)
        => "RaptorLauncher_Token_" + LocalSettings.NormalizeChannel(channel);

    /// <summary>尝试获取单实例互斥体。返回 true 表示"本实例是唯一实例,继续启动"。</summary>
    public static bool TryAcquire(string channel, out Mutex mutex)
    {
        // Ownership is requested at creation. createdNew is false when another process in the same
        // session already holds a mutex of this name.
        mutex = new Mutex(initiallyOwned: true, name: MutexNameForChannel(channel), out var createdNew);
        // The caller must keep the returned mutex referenced and undisposed while the instance
        // runs. Releasing it would let a second launch succeed.
        if (createdNew) return true;
        // Only this handle is closed here; the other process keeps its mutex.
        mutex.Dispose();
        mutex = null;
        return false;
    }

    /// <summary>把参数发给已运行的第一实例，尽量让它自己把窗口带到前台；发送失败只丢弃本轮转发（已有实例通常自会显示）。</summary>
    public static void NotifyRunningInstance(string channel, string[] args)
    {
        try
        {
            // 甩掉「已有前台窗口」的场景：现有实例得到授权后才能把自己抢回来
            AllowForegroundForExistingLaunchers();

            using var client = new NamedPipeClientStream(".", PipeNameForChannel(channel), PipeDirection.Out);
            // Waits up to 2000 ms for the server. A timeout throws, and the catch below drops the
            // forwarded arguments.
            client.Connect(2000);
            // There is no length prefix: the message ends when this client is disposed, which ends
            // the server's read. Arguments containing '\n' arrive split, and empty ones are
            // dropped.
            var payload = string.Join('\n', args ?? Array.Empty<string>());
            var bytes = Encoding.UTF8.GetBytes(payload);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
        }
        catch { /* 已有实例未响应 / 管道未就绪——本次转发丢弃 */ }
    }

    /// <summary>向正在运行的启动器进程授权 SetForegroundWindow（避免「窗口已在前台时无法抢焦点」）。</summary>
    private static void AllowForegroundForExistingLaunchers()
    {
        try
        {
            var currentPid = Environment.ProcessId;
            // Both process names are checked.
            foreach (var name in new[] { "RaptorLauncher", "Raptor.Launcher" })
            {
                Process[] procs;
                try { procs = Process.GetProcessesByName(name); }
                catch { continue; }
                foreach (var p in procs)
                {
                    try
                    {
                        // The current process is skipped, so the grant goes only to other
                        // launchers.
                        if (p.Id == currentPid) continue;
                        AllowSetForegroundWindow((uint)p.Id);
                    }
                    catch { /* 忽略已退出或无权限的进程 */ }
                    finally { p.Dispose(); }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// 第一实例后台监听：收到来自重复启动的参数后交给 onArgs（已在 UI 线程调度由调用方负责）。
    /// 服务端单并发、单请求 —— 命名管道服务端实例阻塞式 WaitForConnection。
    /// </summary>
    public static void StartServer(string channel, Action<string[]> onArgs, CancellationToken ct)
    {
        var pipeName = PipeNameForChannel(channel);
        Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance exists at a time. It is recreated after every
                    // message, so a client arriving between iterations waits inside its 2000 ms
                    // Connect.
                    await using var server = new NamedPipeServerStream(
                        pipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    using var ms = new MemoryStream();
                    // Reads until the client closes its end, which is how the message boundary is
                    // found.
                    await server.CopyToAsync(ms, ct).ConfigureAwait(false);
                    var payload = Encoding.UTF8.GetString(ms.ToArray());
                    var args = string.IsNullOrWhiteSpace(payload)
                        ? Array.Empty<string>()
                        : payload.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                    // onArgs runs on a thread-pool thread. Any exception it throws falls into the
                    // generic catch, which waits 200 ms and then keeps listening.
                    onArgs(args);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch
                {
                    // 管道服务端异常 —— 短暂退让后继续监听，避免 spin。
                    try { await Task.Delay(200, ct).ConfigureAwait(false); } catch { }
                }
            }
        }, ct);
    }

    /// <summary>把已有实例的窗口带到前台（托盘隐藏窗口、最小化等场景）。</summary>
    public static void ActivateMainWindow()
    {
        var app = Application.Current;
        if (app is null) return;
        // Invoke is synchronous, so this can be called from the pipe thread and returns after the
        // window work finishes.
        app.Dispatcher.Invoke(() =>
        {
            var wnd = app.MainWindow;
            if (wnd is null) return;
            if (!wnd.IsVisible) wnd.Show();
            if (wnd.WindowState == WindowState.Minimized) wnd.WindowState = WindowState.Normal;
            wnd.Activate();
            // 抢前台权限常常被系统阻断；临时 Topmost 能把窗口顶到最前。
            wnd.Topmost = true;
            // Setting Topmost on and then off raises the window to the top of the z-order without
            // leaving it pinned there.
            wnd.Topmost = false;
            wnd.Focus();
            TrySetForeground(wnd);
        });
    }

    /// <summary>用 SetForegroundWindow 拉窗（用 AttachThreadInput 绕开前台锁）。</summary>
    private static void TrySetForeground(Window window)
    {
        try
        {
            // EnsureHandle creates the native window if it does not exist yet, so a window that
            // was never shown still gets a handle.
            var hwnd = new WindowInteropHelper(window).EnsureHandle();
            if (hwnd == IntPtr.Zero) return;
            // Nine is SW_RESTORE, which brings back a minimized window before it is focused.
            if (IsIconic(hwnd)) ShowWindow(hwnd, SwRestore);
            var fg = GetForegroundWindow();
            // Nothing more is needed when the window is already in the foreground.
            if (fg == hwnd) return;

            var tid = GetWindowThreadProcessId(hwnd, out _);
            var fgTid = GetWindowThreadProcessId(fg, out _);
            var ourTid = GetCurrentThreadId();
            var attachedFg = false;
            var attachedSelf = false;
            try
            {
                // Attaching to the foreground thread's input lets SetForegroundWindow succeed
                // where the system would otherwise refuse it. Threads equal to ours are skipped,
                // because a thread cannot attach to itself.
                if (fgTid != 0 && fgTid != ourTid) attachedFg = AttachThreadInput(ourTid, fgTid, true);
                // The window's own thread is attached only when it differs from both ours and the
                // foreground thread, which avoids a duplicate attach.
                if (tid != 0 && tid != ourTid && tid != fgTid)
                    attachedSelf = AttachThreadInput(ourTid, tid, true);

                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
            }
            finally
            {
                // Each attachment is undone only if it succeeded, in reverse order, even when the
                // calls above throw.
                if (attachedSelf) AttachThreadInput(ourTid, tid, false);
                if (attachedFg) AttachThreadInput(ourTid, fgTid, false);
            }
        }
        catch { /* 抢前台屡次可能被系统阻断——用户自行点击任务栏即可，不视为致命 */ }
    }
}
