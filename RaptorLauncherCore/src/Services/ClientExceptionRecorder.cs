/*
 * Collects unhandled and unobserved-task exceptions and reports each one's ToString text, with a
 * Unix-millisecond time, as an Exception report through ClientReportService. Start hooks the two
 * runtime events. Until Attach supplies a service, records are buffered, deduplicated by text and
 * capped, then flushed when Attach runs. Each exception object is recorded at most once. An
 * AsyncLocal depth counter stops recording on the current async flow while reporting is in
 * progress. Stop unhooks the events and drops all state, and Gate guards the shared collections
 * and the report delegate.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Raptor.Launcher.Core.Gen.Proto;

namespace Raptor.Launcher.Core.Services;

public static class ClientExceptionRecorder
{
    /// <summary>
    /// At the cap, adding a new distinct text evicts the oldest pending record.
    /// </summary>
    private const int MaxPendingRecords = 1000;
    private static readonly object Gate = new();
    /// <summary>
    /// Because this is AsyncLocal, the depth follows the async flow rather than being shared
    /// process-wide. Any value above zero makes RecordUnhandled return at once.
    /// </summary>
    private static readonly AsyncLocal<int> SuppressionDepth = new();
    private static readonly List<(string Stack, long Time)> Pending = new();
    private static readonly HashSet<string> PendingKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Weak keys let recorded exceptions still be garbage collected while marking them as already
    /// seen.
    /// </summary>
    private static readonly ConditionalWeakTable<Exception, object> Recorded = new();
    private static Action<string, long>? _report;

    public static bool IsRunning { get; private set; }

    public static bool HasRecorded(Exception exception) => Recorded.TryGetValue(exception, out _);

    public static void Start()
    {
        lock (Gate)
        {
            if (IsRunning)
            {
                return;
            }
            IsRunning = true;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }
    }

    public static void Attach(ClientReportService service)
    {
        // Flushing runs under suppression, so anything Report raises on this flow is not recorded
        // again.
        using (Suppress())
        {
            lock (Gate)
            {
                // Captures the service, so records after Attach go straight to Report instead of
                // the buffer.
                _report = (stack, time) => service.Report(ClientReportType.Exception, stack, 1, time);
                foreach (var item in Pending)
                {
                    _report(item.Stack, item.Time);
                }
                Pending.Clear();
                // Both collections are cleared together so PendingKeys keeps matching Pending.
                PendingKeys.Clear();
            }
        }
    }

    public static void Stop()
    {
        lock (Gate)
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            IsRunning = false;
            _report = null;
            Pending.Clear();
            PendingKeys.Clear();
            // Clearing allows the same exception object to be recorded again after a later Start.
            Recorded.Clear();
        }
    }

    public static IDisposable Suppress()
    {
        return new SuppressionScope();
    }

    public static void RecordUnhandled(Exception? exception)
    {
        if (exception is null || SuppressionDepth.Value > 0)
        {
            return;
        }

        using (Suppress())
        {
            try
            {
                if (Recorded.TryGetValue(exception, out _))
                {
                    return;
                }
                // The exception is marked before the IsRunning check. An exception seen while
                // stopped is therefore never reported later.
                Recorded.GetValue(exception, _ => new object());
                var stack = exception.ToString();
                var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                lock (Gate)
                {
                    if (!IsRunning)
                    {
                        return;
                    }

                    if (_report is null)
                    {
                        AddPending(stack, time);
                    }
                    else
                    {
                        _report(stack, time);
                    }
                }
            }
            catch
            {
                // 异常上报不能影响原程序退出或状态变更。
            }
        }
    }

    private static void OnUnhandledException(object? sender, UnhandledExceptionEventArgs args)
    {
        RecordUnhandled(args.ExceptionObject as Exception);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        RecordUnhandled(args.Exception);
    }

    private static void AddPending(string stack, long time)
    {
        // A text already pending is dropped, and the time of its first occurrence is kept.
        if (!PendingKeys.Add(stack))
        {
            return;
        }
        Pending.Add((stack, time));
        if (Pending.Count <= MaxPendingRecords)
        {
            return;
        }
        // With 1000 pending, the 1001st addition removes index 0 and its key, so that text can be
        // buffered again later.
        var removed = Pending[0];
        Pending.RemoveAt(0);
        PendingKeys.Remove(removed.Stack);
    }

    private sealed class SuppressionScope : IDisposable
    {
        public SuppressionScope()
        {
            // Dispose decrements the count, so scopes must be disposed in nested order on the same
            // flow.
            SuppressionDepth.Value++;
        }

        public void Dispose()
        {
            SuppressionDepth.Value--;
        }
    }
}
