using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using Raptor.Launcher.Core.Gen.Proto;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// Collects first-chance exceptions and buffers them until a report service is attached, then
/// forwards them directly.
/// </summary>
public static class ClientExceptionRecorder
{
    private static readonly object Gate = new();
    /// <summary>
    /// AsyncLocal keeps the suppression depth per async flow, so suppressing one flow does not mute
    /// exceptions raised on others.
    /// </summary>
    private static readonly AsyncLocal<int> SuppressionDepth = new();
    private static readonly List<(string Stack, long Time)> Pending = [];
    private static readonly ConditionalWeakTable<Exception, object> Recorded = new();

    private sealed class SuppressionScope : IDisposable
    {
        public SuppressionScope() => SuppressionDepth.Value++;
        public void Dispose() => SuppressionDepth.Value--;
    }

    private static Action<string, long>? _report;
    public static bool IsRunning { get; private set; }
    public static bool HasRecorded(Exception exception) => Recorded.TryGetValue(exception, out _);

    public static void Start()
    {
        lock (Gate)
        {
            if (IsRunning) return;
            IsRunning = true;
            AppDomain.CurrentDomain.FirstChanceException += OnException;
        }
    }

    public static void Attach(ClientReportService service)
    {
        // Suppressed because the report service may throw and catch internally, which would fire
        // the handler again while Gate is held.
        using (Suppress())
        {
            lock (Gate)
            {
                _report = (stack, time) => service.Report(ClientReportType.Exception, stack, 1, time);
                foreach (var item in Pending)
                    _report(item.Stack, item.Time);
                Pending.Clear();
            }
        }
    }

    public static void Stop()
    {
        lock (Gate)
        {
            AppDomain.CurrentDomain.FirstChanceException -= OnException;
            IsRunning = false;
            _report = null;
            Pending.Clear();
            // Recorded is cleared, so HasRecorded returns false for earlier exceptions after a
            // restart.
            Recorded.Clear();
        }
    }

    public static IDisposable Suppress() => new SuppressionScope();

    private static void OnException(object? sender, FirstChanceExceptionEventArgs args)
    {
        // Re-entry guard: exceptions thrown while recording, even inside ToString, would otherwise
        // recurse into this handler.
        if (SuppressionDepth.Value > 0) return;
        using var _ = Suppress();
        try
        {
            var stack = args.Exception.ToString();
            // Marks the exception so HasRecorded can see it; the weak table holds no strong
            // reference to the exception.
            Recorded.GetValue(args.Exception, _ => new object());
            var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            lock (Gate)
            {
                // Checked under the lock because Stop may have run between the event firing and
                // this point.
                if (!IsRunning) return;
                if (_report is null) Pending.Add((stack, time));
                else _report(stack, time);
            }
        }
        catch { }
    }
}
