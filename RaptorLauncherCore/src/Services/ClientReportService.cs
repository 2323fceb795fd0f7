/*
 * Buffers client report events in memory and uploads them in batches through one CGI call. Report
 * appends each record to a per-type queue and to a group keyed by type and text, all under _gate.
 * FlushAsync snapshots up to 100 groups, marks them in flight, sends one item per group and
 * unlinks the records only after HTTP 200. Start runs a 30-second timer that signals a sender
 * loop, which flushes while anything is pooled; NotifyLoggedIn gives the same signal at once.
 * Attempts are spaced at least 10 seconds apart, and StopAsync ends both loops before a last
 * flush.
 */
using System.Net;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf.WellKnownTypes;
using Raptor.Launcher.Core.Gen.Proto;
namespace Raptor.Launcher.Core.Services;

public sealed class ClientReportService
{
    /// <summary>
    /// MaxBatchItems counts groups per request, not records; MaxExceptionRecords caps both the
    /// exception queue and the remembered exception keys.
    /// </summary>
    public const int MaxBatchItems = 100, MaxExceptionRecords = 1000;

    private readonly CgiClient _cgi;
    private readonly long _version;
    private readonly Func<string> _getAccessToken;
    private readonly FileLogger? _log;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Clock timestamp of the last send attempt, set just before posting whether or not the post
    /// succeeds; null lets the first send go at once.
    /// </summary>
    private long? _lastAttempt;
    private Task? _worker;
    private Task? _stopTask;
    private bool _stopped;
    private readonly object _gate = new();
    /// <summary>
    /// Report accepts only these three types. Each record also sits in one _pool group.
    /// </summary>
    private readonly Dictionary<ClientReportType, LinkedList<ReportRecord>> _records = new()
    {
        [ClientReportType.Exception] = [],
        [ClientReportType.UI] = [],
        [ClientReportType.ClickUiMapped] = []
    };
    /// <summary>
    /// Groups of records sharing type and text; a group is removed as soon as it empties, so every
    /// group here has a First.
    /// </summary>
    private readonly Dictionary<ReportKey, LinkedList<ReportRecord>> _pool = [];
    /// <summary>
    /// Exception keys already accepted, trimmed in FIFO order through _exceptionSeenOrder; a repeat
    /// of a remembered text is dropped even after it was sent.
    /// </summary>
    private readonly HashSet<ReportKey> _exceptionSeen = [];
    private readonly LinkedList<ReportKey> _exceptionSeenOrder = [];
    /// <summary>
    /// _flushLock lets one flush run at a time; _sendSignal has a maximum of one, so pending
    /// wakeups collapse into one.
    /// </summary>
    private readonly SemaphoreSlim _flushLock = new(1, 1), _sendSignal = new(0, 1);
    private readonly CancellationTokenSource _stop = new();
    public static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(30), MinSendInterval = TimeSpan.FromSeconds(10);

    public ClientReportService(CgiClient cgi, string version, Func<string> getAccessToken, FileLogger? log = null, TimeProvider? timeProvider = null)
    {
        _cgi = cgi;
        _version = EncodeVersion(version);
        _getAccessToken = getAccessToken;
        _log = log;
        _clock = timeProvider ?? TimeProvider.System;
    }

    public void Start()
    {
        lock (_gate)
        {
            // Starting twice or after StopAsync does nothing; both loops join into one task that
            // StopCoreAsync awaits.
            if (_stopped || _worker is not null) return;
            _worker = Task.WhenAll(RunTimerAsync(), RunSenderAsync());
        }
    }

    public void NotifyLoggedIn()
    {
        // The CurrentCount check sits inside the lock because releasing past the maximum of one
        // would throw SemaphoreFullException.
        lock (_gate) if (!_stopped && _sendSignal.CurrentCount == 0) _sendSignal.Release();
    }

    private readonly record struct ReportKey(ClientReportType Type, string Text);
    private sealed class ReportRecord(ReportKey key, long count, long startTime, long endTime)
    {
        public ReportKey Key { get; } = key;
        public long Count { get; } = count;
        public long StartTime { get; } = startTime;
        public long EndTime { get; } = endTime;
        /// <summary>
        /// Both nodes are kept so a record can be unlinked from its queue and its group without
        /// searching.
        /// </summary>
        public LinkedListNode<ReportRecord>? QueueNode { get; set; }
        public LinkedListNode<ReportRecord>? PoolNode { get; set; }
        /// <summary>
        /// True while a flush holds this record in its batch; eviction skips such records.
        /// </summary>
        public bool InFlight { get; set; }
    }

    /// <summary>
    /// Packs each dotted part into four decimal digits: "1.2.3" gives ((1*10000)+2)*10000+3 =
    /// 100020003. A part that fails to parse counts as 0; an empty version or overflow of long
    /// gives -1.
    /// </summary>
    private static long EncodeVersion(string? version)
    {
        if (string.IsNullOrEmpty(version)) return -1;
        IEnumerable<string> parts = version.Split('.');
        long value = 0;
        try { foreach (string part in parts) { int.TryParse(part, out int piece); value = checked((value * 10000) + piece); } return value; }
        catch (OverflowException) { return -1; }
    }

    public void ReportException(string message, Exception? exception = null)
    {
        // Only the exception's ToString text is recorded; without an exception nothing is
        // reported.
        if (exception != null)
            Report(ClientReportType.Exception, exception.ToString());
    }

    public void Report(ClientReportType type, string? stringData2 = null, long count = 1, long? startTime = null, long? endTime = null)
    {
        if (!_records.ContainsKey(type) || count <= 0 || string.IsNullOrEmpty(stringData2)) return;
        long start = startTime ?? _clock.GetUtcNow().ToUnixTimeMilliseconds();
        // For count above 1, a null endTime makes the lifted comparison false, so the record is
        // kept with end equal to start; an endTime before start drops it. A single event always
        // ends at its start.
        if (start < 0 || (count > 1 && endTime < start)) return;
        long end = count > 1 ? endTime ?? start : start;
        var record = new ReportRecord(new ReportKey(type, stringData2), count, start, end);

        lock (_gate)
        {
            if (_stopped) return;
            if (type is ClientReportType.Exception)
            {
                if (!_exceptionSeen.Add(record.Key)) return;
                // If no room can be made the key is forgotten again, so the same exception can be
                // reported later.
                if (!TryMakeRoomForException()) { _exceptionSeen.Remove(record.Key); return; }
                _exceptionSeenOrder.AddLast(record.Key);
                // Trimming the oldest remembered keys lets those texts be reported again.
                while (_exceptionSeenOrder.Count > MaxExceptionRecords)
                {
                    LinkedListNode<ReportKey> old = _exceptionSeenOrder.First!;
                    _exceptionSeenOrder.RemoveFirst();
                    _exceptionSeen.Remove(old.Value);
                }
            }
            record.QueueNode = _records[type].AddLast(record);
            if (!_pool.TryGetValue(record.Key, out LinkedList<ReportRecord>? group)) _pool.Add(record.Key, group = []);
            record.PoolNode = group.AddLast(record);
        }
    }

    /// <summary>
    /// When the exception queue is full, evicts its oldest record not in flight from queue and
    /// group; returns false only when every queued exception is in the current batch. The evicted
    /// key stays in _exceptionSeen.
    /// </summary>
    private bool TryMakeRoomForException()
    {
        LinkedList<ReportRecord> queue = _records[ClientReportType.Exception];
        if (queue.Count < MaxExceptionRecords) return true;
        LinkedListNode<ReportRecord>? node = queue.First;
        while (node is not null && node.Value.InFlight) node = node.Next;
        if (node is null) return false;
        ReportRecord record = node.Value;
        queue.Remove(node);
        LinkedList<ReportRecord> group = _pool[record.Key];
        group.Remove(record.PoolNode!);
        if (group.Count == 0) _pool.Remove(record.Key);
        return true;
    }

    public async Task<bool> FlushAsync(CancellationToken ct = default)
    {
        using IDisposable suppression = ClientExceptionRecorder.Suppress();
        await _flushLock.WaitAsync(ct).ConfigureAwait(false);
        List<ReportRecord[]>? batch = null;
        try
        {
            string? accessToken = _getAccessToken();
            // Without URLs or a token the records stay pooled, and false ends the sender's inner
            // loop until its next signal.
            if (!_cgi.HasUrls || string.IsNullOrWhiteSpace(accessToken)) return false;
            lock (_gate)
            {
                if (_pool.Count == 0) return true;
                // Inside the spacing window nothing is sent; the sender loop waits out
                // GetSendDelay before calling.
                if (GetSendDelay() > TimeSpan.Zero) return false;
                // Groups with the oldest first record go first, and each chosen group is sent
                // whole. InFlight protects them from eviction while the lock is released for the
                // post.
                batch = _pool.Values.OrderBy(static group => group.First!.Value.StartTime)
                    .Take(MaxBatchItems).Select(static group => group.ToArray()).ToList();
                foreach (ReportRecord[] group in batch) foreach (ReportRecord record in group) record.InFlight = true;
            }

            var request = new Cpb_ClientReportReq();
            foreach (ReportRecord[] group in batch)
            {
                var item = new Cpb_ClientReportItem
                {
                    Type = (int)group[0].Key.Type, IntergerData1 = _version, StringData1 = "Launcher", StringData2 = group[0].Key.Text,
                    Count = 0, StartTime = group.Min(static record => record.StartTime), EndTime = group.Max(static record => record.EndTime)
                };
                // Saturating sum: with the total at long.MaxValue - 5 and a record count of 10,
                // only 5 is added, so the total stops at long.MaxValue.
                foreach (ReportRecord record in group) item.Count += Math.Min(record.Count, long.MaxValue - item.Count);
                request.Items.Add(item);
            }

            CgiResponse<Empty> response = await _cgi.PostAsync(CID.LOGGER_REQ_CLIENT_REPORT, request, Empty.Parser,
                accessToken, ct, beforeSend: BeforeSendAsync).ConfigureAwait(false);
            // A non-200 status lands in the general catch, so the batch stays pooled for a later
            // flush.
            if (response.HttpStatus != (int)HttpStatusCode.OK) throw new HttpRequestException($"Client report HTTP {response.HttpStatus}");

            lock (_gate)
            {
                // Records reported during the post stay in their groups; a group is dropped only
                // once empty.
                foreach (ReportRecord[] group in batch)
                {
                    LinkedList<ReportRecord> poolGroup = _pool[group[0].Key];
                    foreach (ReportRecord record in group)
                    {
                        _records[record.Key.Type].Remove(record.QueueNode!);
                        poolGroup.Remove(record.PoolNode!);
                    }
                    if (poolGroup.Count == 0) _pool.Remove(group[0].Key);
                }
            }
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch (Exception exception)
        {
            _log?.Warn("Client report deferred: " + exception.Message);
            return false;
        }
        finally
        {
            // Cleared on every path; after a failure the records become evictable again.
            if (batch is not null) lock (_gate) foreach (ReportRecord[] group in batch) foreach (ReportRecord record in group) record.InFlight = false;
            _flushLock.Release();
        }
    }

    public Task StopAsync()
    {
        lock (_gate)
        {
            _stopped = true;
            return _stopTask ??= StopCoreAsync();
        }
    }

    /// <summary>
    /// Four seconds after the last attempt this is 10 - 4 = 6 seconds; zero or negative means a
    /// send may go now.
    /// </summary>
    private TimeSpan GetSendDelay() =>
        _lastAttempt is null ? TimeSpan.Zero : MinSendInterval - _clock.GetElapsedTime(_lastAttempt.Value);

    /// <summary>
    /// Rechecks the delay after each wait, rounding up to whole milliseconds so the wait does not
    /// end just short of the interval. A missing token throws, which fails the post and keeps the
    /// batch pooled.
    /// </summary>
    private async Task BeforeSendAsync(CancellationToken ct)
    {
        while (true)
        {
            TimeSpan delay;
            lock (_gate) delay = GetSendDelay();
            if (delay <= TimeSpan.Zero) break;
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(delay.TotalMilliseconds)), _clock, ct).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(_getAccessToken())) throw new InvalidOperationException("Client report waits for login");
        lock (_gate) _lastAttempt = _clock.GetTimestamp();
    }

    private async Task RunTimerAsync()
    {
        using var timer = new PeriodicTimer(ReportInterval, _clock);
        // Each tick sends the same signal as a login, so pooled records are retried every 30
        // seconds.
        try { while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false)) NotifyLoggedIn(); }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    private async Task RunSenderAsync()
    {
        try
        {
            while (true)
            {
                // After each signal, flushes until the pool is empty or a flush fails, then waits
                // again.
                await _sendSignal.WaitAsync(_stop.Token).ConfigureAwait(false);
                while (true)
                {
                    TimeSpan delay;
                    lock (_gate)
                    {
                        if (_pool.Count == 0) break;
                        delay = GetSendDelay();
                    }
                    if (delay > TimeSpan.Zero) await Task.Delay(delay, _clock, _stop.Token).ConfigureAwait(false);
                    // Each flush gets 15 seconds, linked to _stop so stopping also ends it.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    // A timeout while waiting for _flushLock throws here rather than returning
                    // false, and also ends the inner loop.
                    try { if (!await FlushAsync(timeout.Token).ConfigureAwait(false)) break; }
                    catch (OperationCanceledException) when (timeout.IsCancellationRequested) { break; }
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    private async Task StopCoreAsync()
    {
        // Awaiting the stopped loops first keeps any sender flush from overlapping this final one,
        // which gets 3 seconds.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_worker is not null) await _worker.ConfigureAwait(false);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await FlushAsync(timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }
}
