using System.Linq;
using Raptor.Launcher.Core.Gen.Proto;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// 客户端运行数据上报。记录按 Type+Text 聚合（合并 Count、取 StartTime/EndTime）；
/// 每次最多合并 100 个不同键，成功后才清除；定时 30s 且距上次尝试至少 10s。
/// </summary>
public sealed class ClientReportService {
    public static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MinSendInterval = TimeSpan.FromSeconds(10);
    public const int MaxBatchItems = 100;

    private readonly record struct ReportKey(ClientReportType Type, string Text);

    private sealed class ReportRecord(ReportKey key, long count, long startTime, long endTime) {
        public ReportKey Key { get; } = key;
        public long Count { get; } = count;
        public long StartTime { get; } = startTime;
        public long EndTime { get; } = endTime;
        /// <summary>
        /// Keeping the node handles lets a sent record be unlinked from both lists in O(1).
        /// </summary>
        public LinkedListNode<ReportRecord> QueueNode { get; set; } = null!;
        public LinkedListNode<ReportRecord> PoolNode { get; set; } = null!;
    }

    private readonly CgiClient _cgi;
    private readonly long _version;
    private readonly Func<string> _getAccessToken;
    private readonly FileLogger? _log;
    private readonly TimeProvider _clock;
    private long? _lastAttempt;
    private Task? _worker, _stopTask;
    private bool _stopped;
    private readonly object _gate = new();
    private readonly Dictionary<ClientReportType, LinkedList<ReportRecord>> _records = new() {
        [ClientReportType.Exception] = [], [ClientReportType.UI] = [],
    };
    private readonly Dictionary<ReportKey, LinkedList<ReportRecord>> _pool = [];
    private readonly SemaphoreSlim _flushLock = new(1, 1), _sendSignal = new(0, 1);
    private readonly CancellationTokenSource _stop = new();

    public ClientReportService(CgiClient cgi, string version, Func<string> getAccessToken,
        FileLogger? log = null, TimeProvider? timeProvider = null) {
        _cgi = cgi; _version = EncodeVersion(version); _getAccessToken = getAccessToken;
        _log = log; _clock = timeProvider ?? TimeProvider.System;
    }

    public void Start() {
        // Start has no effect after stop or when the workers are already running.
        lock (_gate) if (!_stopped && _worker == null)
            _worker = Task.WhenAll(RunTimerAsync(), RunSenderAsync());
    }

    public void NotifyLoggedIn() {
        // The semaphore allows a count of at most 1. Releasing only at zero merges repeated
        // signals into one wake-up and avoids SemaphoreFullException.
        lock (_gate) if (!_stopped && _sendSignal.CurrentCount == 0) _sendSignal.Release();
    }

    public void ReportException(string message, Exception? exception = null) {
        if (exception != null)
            Report(ClientReportType.Exception, exception.ToString());
    }

    static long EncodeVersion(string version) {
        if (string.IsNullOrEmpty(version)) return -1;
        long result = 0;
        try {
            foreach (string part in version.Split('.')) {
                int.TryParse(part, out int number);
                // Each dot-separated part takes four decimal digits, e.g. "1.2.3" becomes
                // 100020003. A part that does not parse counts as 0, and overflow gives -1.
                result = checked(result * 10000 + number);
            }
            return result;
        } catch (OverflowException) {
            return -1;
        }
    }

    /// <summary>记录一条上报，按 Type+Text 聚合。</summary>
    public void Report(ClientReportType type, string? stringData2 = null, long count = 1,
        long? startTime = null, long? endTime = null) {
        if (!_records.ContainsKey(type) || count <= 0 || string.IsNullOrEmpty(stringData2)) return;
        long start = startTime ?? _clock.GetUtcNow().ToUnixTimeMilliseconds();
        // A merged record (count > 1) must not end before it starts. A null endTime passes this
        // check and then defaults to start.
        if (start < 0 || (count > 1 && endTime < start)) return;
        var record = new ReportRecord(new ReportKey(type, stringData2!), count,
            start, count > 1 ? endTime ?? start : start);
        lock (_gate) {
            if (_stopped) return;
            record.QueueNode = _records[type].AddLast(record);
            if (!_pool.TryGetValue(record.Key, out LinkedList<ReportRecord>? group))
                _pool.Add(record.Key, group = []);
            record.PoolNode = group.AddLast(record);
        }
    }

    public async Task<bool> FlushAsync(CancellationToken ct = default) {
        // This suppresses exception recording, so a failing send cannot feed new Exception reports
        // back into the pool.
        using var suppression = ClientExceptionRecorder.Suppress();
        await _flushLock.WaitAsync(ct).ConfigureAwait(false);
        try {
            string? token = _getAccessToken();
            if (!_cgi.HasUrls || string.IsNullOrWhiteSpace(token)) return false;
            List<ReportRecord[]> batch;
            lock (_gate) {
                if (_pool.Count == 0) return true;
                // This returns false if the last attempt was under 10s ago. Returning true is
                // reserved for an empty pool or a successful send.
                if (GetSendDelay() > TimeSpan.Zero) return false;
                // Oldest groups go first, capped at 100 distinct keys. Each group is copied to an
                // array, so records added while the request is in flight are not in this batch and
                // stay queued.
                batch = _pool.Values.OrderBy(group => group.First!.Value.StartTime)
                    .Take(MaxBatchItems).Select(group => group.ToArray()).ToList();
            }
            var request = new Cpb_ClientReportReq();
            foreach (ReportRecord[] items in batch) {
                Cpb_ClientReportItem item = new() {
                    Type = (int)items[0].Key.Type, IntergerData1 = _version,
                    StringData1 = "Launcher", StringData2 = items[0].Key.Text,
                    Count = 0,
                    StartTime = items.Min(record => record.StartTime),
                    EndTime = items.Max(record => record.EndTime),
                };
                // This is a saturating add: the total stops at long.MaxValue instead of throwing
                // or wrapping when large counts are merged.
                foreach (ReportRecord record in items)
                    item.Count += Math.Min(record.Count, long.MaxValue - item.Count);
                request.Items.Add(item);
            }
            CgiResponse<Google.Protobuf.WellKnownTypes.Empty> response =
                await _cgi.PostAsync<Cpb_ClientReportReq,
                    Google.Protobuf.WellKnownTypes.Empty>(
                    CID.LOGGER_REQ_CLIENT_REPORT, request,
                    Google.Protobuf.WellKnownTypes.Empty.Parser, token,
                    ct, attachToken: true,
                    beforeAttempt: BeforeSendAsync).ConfigureAwait(false);
            if (response.HttpStatus != 200)
                throw new HttpRequestException($"Client report HTTP {response.HttpStatus}");
            lock (_gate)
                foreach (ReportRecord[] items in batch) {
                    // Only the records that were actually sent are removed. A group may have
                    // gained new records during the send, so it is dropped only once it is empty.
                    LinkedList<ReportRecord> group = _pool[items[0].Key];
                    foreach (ReportRecord record in items) {
                        _records[record.Key.Type].Remove(record.QueueNode);
                        group.Remove(record.PoolNode);
                    }
                    if (group.Count == 0) _pool.Remove(items[0].Key);
                }
            return true;
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            return false;
        } catch (Exception e) {
            _log?.Warn($"Client report deferred: {e.Message}");
            return false;
        } finally {
            _flushLock.Release();
        }
    }

    public Task StopAsync() {
        lock (_gate) {
            _stopped = true;
            // Repeated calls return the same task, so shutdown runs once.
            return _stopTask ??= StopCoreAsync();
        }
    }

    TimeSpan GetSendDelay() => _lastAttempt is not { } last ? TimeSpan.Zero
        : MinSendInterval - _clock.GetElapsedTime(last);

    async Task BeforeSendAsync(CancellationToken ct) {
        while (true) {
            TimeSpan wait;
            lock (_gate) wait = GetSendDelay();
            if (wait <= TimeSpan.Zero) break;
            // Rounding up keeps a sub-millisecond remainder from becoming a zero delay, which
            // would make the loop spin.
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(wait.TotalMilliseconds)),
                _clock, ct).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(_getAccessToken()))
            throw new InvalidOperationException("Client report waits for login");
        // The attempt time is stamped before every try, including retries that go on to fail, so
        // the 10s minimum spacing also applies to retries.
        lock (_gate) _lastAttempt = _clock.GetTimestamp();
    }

    async Task RunTimerAsync() {
        using var timer = new PeriodicTimer(ReportInterval, _clock);
        try {
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                NotifyLoggedIn();
        } catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    async Task RunSenderAsync() {
        try {
            while (true) {
                await _sendSignal.WaitAsync(_stop.Token).ConfigureAwait(false);
                while (true) {
                    TimeSpan wait;
                    lock (_gate) {
                        if (_pool.Count == 0) break;
                        wait = GetSendDelay();
                    }
                    if (wait > TimeSpan.Zero)
                        await Task.Delay(wait, _clock, _stop.Token).ConfigureAwait(false);
                    using var timeout = CancellationTokenSource
                        .CreateLinkedTokenSource(_stop.Token);
                    // Each flush is capped at 15s so one hung request cannot stall the sender.
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    try {
                        // A false result means no login, no URLs, throttling or a failed send. The
                        // loop then waits for the next signal instead of retrying at once.
                        if (!await FlushAsync(timeout.Token).ConfigureAwait(false)) break;
                    } catch (OperationCanceledException) when (timeout.IsCancellationRequested) {
                        break;
                    }
                }
            }
        } catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    async Task StopCoreAsync() {
        await _stop.CancelAsync().ConfigureAwait(false);
        // The workers finish before the final flush. After stop, Report drops new entries, so the
        // flush sees a settled pool.
        if (_worker != null) await _worker.ConfigureAwait(false);
        // The final flush gets 3s and is abandoned on timeout. Unsent records are lost.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await FlushAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }
}
