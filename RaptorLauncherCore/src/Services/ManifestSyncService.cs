/*
 * Brings a local directory in line with a remote file manifest. SyncAsync first runs
 * CollectOutdatedEntries, which checks every manifest entry in parallel through IsFileUpToDate
 * (size first, then the local manifest index, then a computed MD5). It then deletes local files
 * the manifest doesn't list, except helper files and preserved prefixes. Outdated entries download
 * concurrently under a semaphore, each through the retry loop in DownloadFileAsync and
 * DownloadFileOnceAsync, which writes a .download temp file, resumes with an HTTP Range request
 * when it can, and hands the file to FinalizeTemp to verify and move into place. After every
 * download succeeds, the remote manifest is saved locally (Manifest.db for Patch, Manifest.json
 * otherwise), and the next scan reads it as its fast-path index.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Models;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// 按远端清单同步本地文件（增量纠正）：对比清单与本地 MD5，仅重传异常/缺失文件。
/// </summary>
public sealed class ManifestSyncService
{
    private readonly HttpClient _http;
    /// <summary>
    /// Upper bound on simultaneous downloads in SyncAsync.
    /// </summary>
    private readonly int _concurrency;
    /// <summary>
    /// Extra attempts after the first one; 0 means a single try.
    /// </summary>
    private readonly int _retryCount;
    /// <summary>
    /// Base retry delay; attempt k waits k times this, so 1000 gives waits of 1 s, 2 s and 3 s.
    /// </summary>
    private readonly int _retryBackoffMs;
    private readonly FileLogger? _log;

    public ManifestSyncService(HttpClient http, int concurrency = 8, FileLogger? log = null, int retryCount = 3, int retryBackoffMs = 1000)
    {
        _http = http;
        // A count of at least 1 matters because a SemaphoreSlim created with 0 would make every
        // download wait forever.
        _concurrency = Math.Max(1, concurrency);
        _retryCount = Math.Max(0, retryCount);
        _retryBackoffMs = Math.Max(0, retryBackoffMs);
        _log = log;
    }

    /// <summary>比较远端清单与本地文件，统计需要同步的数量（不下载）。</summary>
    public int CountOutdatedFiles(
        string targetDirectory,
        FileManifest remote,
        UpdateStage stage,
        CancellationToken ct,
        IProgress<UpdateProgress>? progress = null,
        UpdateStage? progressStage = null)
    {
        // Only scans, without downloading. Progress is reported under Checking unless the caller
        // picks another stage, while stage still decides which local index and which hash method
        // apply.
        return CollectOutdatedEntries(targetDirectory, remote, stage, ct, progress, progressStage ?? UpdateStage.Checking).Count;
    }

    public bool HasOutdatedFiles(string targetDirectory, FileManifest remote, UpdateStage stage, CancellationToken ct)
    {
        // Runs the full scan, MD5 work included, with no progress reporting and no early exit at
        // the first outdated file.
        return CountOutdatedFiles(targetDirectory, remote, stage, ct) > 0;
    }

    public async Task SyncAsync(
        string baseUrl,
        string targetDirectory,
        FileManifest remote,
        IProgress<UpdateProgress>? progress,
        UpdateStage stage,
        CancellationToken ct,
        IReadOnlyList<string>? preserveRelativePrefixes = null)
    {
        // Trailing slashes are removed so BuildDownloadUrl can join base and path with exactly one
        // '/'.
        baseUrl = baseUrl.TrimEnd('/');
        Directory.CreateDirectory(targetDirectory);
        _log?.Step("ManifestSync.Begin", $"stage={stage} base={baseUrl} target={targetDirectory} remoteFiles={remote.Files.Count}");

        // Scan progress is reported under the sync stage itself, so one progress bar covers
        // verification and download.
        var outdated = CollectOutdatedEntries(targetDirectory, remote, stage, ct, progress, stage);

        // Negative sizes count as zero. The sum is the denominator of the download percentage.
        long totalBytes = 0;
        foreach (var entry in outdated)
            totalBytes += Math.Max(0L, entry.Size);

        _log?.Info($"ManifestSync scan: need={outdated.Count}/{remote.Files.Count} bytes={totalBytes}");

        // 远端清单即权威：不在清单内且未被保留的本地文件视为残留删除。
        var remotePaths = new HashSet<string>(
            remote.Files.Select(f => NormalizeRelative(f.Path)),
            StringComparer.OrdinalIgnoreCase);
        // Each prefix ends with '/' after normalizing, so "saves" matches "saves/a.dat" but not
        // "saves2/a.dat".
        var preservePrefixes = (preserveRelativePrefixes ?? Array.Empty<string>())
            .Select(NormalizePreservePrefix)
            .Where(p => p.Length > 0)
            .ToArray();
        int deleted = 0;
        if (Directory.Exists(targetDirectory))
        {
            // Cleanup runs before any download and walks the whole tree, subfolders included.
            foreach (var localFile in Directory.EnumerateFiles(targetDirectory, "*", SearchOption.AllDirectories))
            {
                // Normalized to forward slashes without a leading slash, so it compares directly
                // with the keys in remotePaths.
                var relative = NormalizeRelative(Path.GetRelativePath(targetDirectory, localFile));
                // 标记 / 辅助文件不参与 manifest 对比，绝不能当残留删掉
                if (relative.Equals("Manifest.json", StringComparison.OrdinalIgnoreCase)
                    || relative.Equals("Manifest.json.md5", StringComparison.OrdinalIgnoreCase)
                    || relative.Equals("Manifest.db", StringComparison.OrdinalIgnoreCase)
                    || relative.Equals("version", StringComparison.OrdinalIgnoreCase)
                    || relative.EndsWith(".download", StringComparison.OrdinalIgnoreCase))
                    continue;
                // This check comes before the preserve and manifest checks, so .raptor-meta files
                // are removed even when listed or under a preserved prefix.
                if (relative.EndsWith(".raptor-meta", StringComparison.OrdinalIgnoreCase))
                {
                    // A file that can't be deleted, for example because it is locked, stays in
                    // place and isn't counted.
                    try { File.Delete(localFile); deleted++; } catch { /* ignore */ }
                    continue;
                }
                // A preserved prefix wins even for paths the manifest doesn't list.
                if (IsPreserved(relative, preservePrefixes))
                    continue;
                if (remotePaths.Contains(relative))
                    continue;
                try { File.Delete(localFile); deleted++; } catch { /* ignore */ }
            }
        }
        if (deleted > 0)
            _log?.Info($"ManifestSync deleted stale files={deleted}");

        // Stale-file deletion has already run at this point, so an up-to-date directory is still
        // cleaned. The local manifest file is not rewritten on this path.
        if (outdated.Count == 0)
        {
            _log?.Step("ManifestSync.Skip", $"{stage} already up to date");
            progress?.Report(new UpdateProgress
            {
                Stage = stage,
                Percent = 100,
                BytesCompleted = 0,
                BytesTotal = 0,
                Text = LauncherStatusCatalog.Format(LauncherStatusCode.SyncAlreadyLatest, LauncherStatusCatalog.StageLabel(stage))
            });
            return;
        }

        long completed = 0;
        var sw = Stopwatch.StartNew();
        // Task.WhenAll starts every entry at once; the semaphore then lets only _concurrency of
        // them past WaitAsync at a time.
        using var gate = new SemaphoreSlim(_concurrency);
        // Shared by all download tasks and guarded by a lock, so one failed file doesn't stop the
        // others.
        var errors = new List<Exception>();

        async Task DownloadEntryAsync(ManifestEntry entry)
        {
            // The wait sits outside the try, so a cancelled wait never releases a slot it didn't
            // take.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var relative = NormalizeRelative(entry.Path);
                var localPath = Path.Combine(targetDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
                // A rooted path or ".." segments must not lead the file out of the target directory.
                var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory)) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(localPath).StartsWith(root, StringComparison.Ordinal))
                    throw LauncherErrorCatalog.Exception(LauncherErrorCode.DownloadFailed);
                var url = BuildDownloadUrl(baseUrl, relative, entry, stage);
                _log?.Info($"download start: {relative} size={entry.Size}");
                await DownloadFileAsync(url, localPath, entry, stage, bytes =>
                {
                    // The byte count can be negative when a retry rolls back its partial count, so
                    // done can go down.
                    var done = Interlocked.Add(ref completed, bytes);
                    var elapsedSec = Math.Max(0.001, sw.Elapsed.TotalSeconds);
                    // Capped at 99.9 so that only the final report after all downloads shows 100.
                    var percent = totalBytes > 0 ? Math.Min(99.9, done * 100.0 / totalBytes) : 0;
                    progress?.Report(new UpdateProgress
                    {
                        Stage = stage,
                        Percent = percent,
                        BytesCompleted = done,
                        BytesTotal = totalBytes,
                        SpeedBytesPerSecond = done / elapsedSec,
                        Text = stage == UpdateStage.Game
                            ? LauncherStatusCatalog.Format(LauncherStatusCode.DownloadingGamePackage)
                            : stage == UpdateStage.Patch
                                ? LauncherStatusCatalog.Format(LauncherStatusCode.DownloadingPatchResources)
                                : LauncherStatusCatalog.Format(LauncherStatusCode.SyncDownloadingFile)
                    });
                }, ct).ConfigureAwait(false);
                _log?.Info($"download ok: {relative}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Reached for every failure except a cancellation of ct itself, which propagates
                // and ends Task.WhenAll as cancelled.
                _log?.Error("download fail", ex);
                _log?.Detail($"download fail path={NormalizeRelative(entry.Path)}");
                // Download tasks run concurrently, so the shared list is appended under a lock.
                lock (errors) errors.Add(LauncherExceptionClassifier.WrapIfClassified(ex));
            }
            finally
            {
                gate.Release();
            }
        }

        // Waits for every entry, so all failures are gathered before any of them is thrown.
        await Task.WhenAll(outdated.Select(DownloadEntryAsync)).ConfigureAwait(false);

        if (errors.Count > 0)
        {
            _log?.Error($"ManifestSync failed errors={errors.Count}");
            // Throwing here skips the manifest write below, so the local index keeps its previous
            // contents.
            throw LauncherErrorCatalog.Aggregate(LauncherErrorCode.SyncFailed, errors, errors.Count);
        }

        if (stage == UpdateStage.Patch)
        {
            // Written in the pipe-separated format that TryLoadLocalManifestIndex reads back for
            // the Patch stage on the next scan.
            await File.WriteAllTextAsync(
                Path.Combine(targetDirectory, "Manifest.db"),
                FormatXAssetManifestDb(remote),
                ct).ConfigureAwait(false);

            var manifestPath = Path.Combine(targetDirectory, "Manifest.json");
            if (File.Exists(manifestPath))
            {
                // Removing Manifest.json is best-effort; if it is locked it stays.
                try { File.Delete(manifestPath); } catch { /* keep for debugging if locked */ }
            }
        }
        else
        {
            // Indented JSON of the remote manifest, which TryLoadLocalManifestIndex deserializes
            // on the next non-Patch scan.
            await File.WriteAllTextAsync(
                Path.Combine(targetDirectory, "Manifest.json"),
                JsonSerializer.Serialize(remote, new JsonSerializerOptions { WriteIndented = true }),
                ct).ConfigureAwait(false);
        }

        _log?.Step("ManifestSync.Done",
            $"{stage} elapsed={sw.Elapsed.TotalSeconds:0.0}s files={outdated.Count} bytes={totalBytes}");
        // Final report; percent reaches 100 only here or on the already-up-to-date path.
        progress?.Report(new UpdateProgress
        {
            Stage = stage,
            Percent = 100,
            BytesCompleted = totalBytes,
            BytesTotal = totalBytes,
            SpeedBytesPerSecond = totalBytes / Math.Max(0.001, sw.Elapsed.TotalSeconds),
            Text = LauncherStatusCatalog.Format(LauncherStatusCode.SyncComplete, LauncherStatusCatalog.StageLabel(stage))
        });
    }

    /// <summary>
    /// Makes up to 1 + _retryCount attempts. Only transient errors are retried, and every retry
    /// starts the file from scratch.
    /// </summary>
    private async Task DownloadFileAsync(
        string url,
        string localPath,
        ManifestEntry entry,
        UpdateStage stage,
        Action<long> onBytes,
        CancellationToken ct)
    {
        Exception? last = null;
        var reported = 0L;
        // Counts what this file has added to the shared progress so a failed attempt can subtract
        // it again.
        void TrackBytes(long n)
        {
            reported += n;
            onBytes(n);
        }

        void RollbackReported()
        {
            if (reported == 0)
                return;
            onBytes(-reported);
            reported = 0;
        }

        // With _retryCount 3, attempts 0 to 3 run, four tries in total.
        for (var attempt = 0; attempt <= _retryCount; attempt++)
        {
            if (attempt > 0)
            {
                _log?.Info($"download retry {attempt}/{_retryCount}: {NormalizeRelative(entry.Path)}");
                if (_retryBackoffMs > 0)
                    await Task.Delay(_retryBackoffMs * attempt, ct).ConfigureAwait(false);
            }

            try
            {
                // forceRestart is true after a failure, so a retry never resumes from a temp file
                // the failed try left behind.
                await DownloadFileOnceAsync(
                    url,
                    localPath,
                    entry,
                    stage,
                    TrackBytes,
                    forceRestart: attempt > 0,
                    ct).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < _retryCount)
            {
                // Only transient errors before the last attempt land here; other errors and the
                // last attempt's error leave the method directly.
                last = ex;
                _log?.Info($"download retryable: {NormalizeRelative(entry.Path)} attempt={attempt + 1} error={ex.GetType().Name}");

                // 进度不能倒退：本次失败前累计的字节数必须撤销，再从零重试
                RollbackReported();
            }
        }

        throw last!;
    }

    private async Task DownloadFileOnceAsync(
        string url,
        string localPath,
        ManifestEntry entry,
        UpdateStage stage,
        Action<long> onBytes,
        bool forceRestart,
        CancellationToken ct)
    {
        // 已存在完整临时文件时直接完成，无需重复下载
        var directory = Path.GetDirectoryName(localPath);
        // The parent folder must exist before the temp file can be created inside it.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // The .download suffix is also what SyncAsync skips during stale-file cleanup, so partial
        // files survive for a later resume.
        var tempPath = localPath + ".download";
        long existing = 0;
        if (forceRestart && File.Exists(tempPath))
            File.Delete(tempPath);
        else if (File.Exists(tempPath))
        {
            existing = new FileInfo(tempPath).Length;
            // A temp file longer than the expected size can't be a prefix of the file, so it is
            // dropped. With an unknown size (0 or less), the data is kept and resumed.
            if (entry.Size > 0 && existing > entry.Size)
            {
                File.Delete(tempPath);
                existing = 0;
            }
            else if (entry.Size > 0 && existing == entry.Size)
            {
                // The bytes already on disk are counted once here because no transfer will report
                // them.
                onBytes(existing);
                FinalizeTemp(tempPath, localPath, entry, stage);
                return;
            }
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // With 4096 bytes on disk this requests "bytes=4096-", meaning everything from offset 4096
        // to the end.
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);

        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk rather
        // than buffered in memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // 服务器返回 416（Range 无效）表示远端文件比本地短或本地已经完整，重新开始
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && existing > 0)
        {
            // The IOException is classed as transient by IsTransient, and the retry then runs with
            // forceRestart.
            File.Delete(tempPath);
            existing = 0;
            throw new IOException("Range not satisfiable, will restart");
        }

        FileMode mode;
        // Only a 206 reply to a range request allows appending; the resumed bytes are reported now
        // because this attempt hasn't counted them yet.
        if (response.StatusCode == HttpStatusCode.PartialContent && existing > 0)
        {
            mode = FileMode.Append;
            onBytes(existing);
            _log?.Info($"resume {entry.Path} from {existing}");
        }
        else
        {
            await LauncherHttpException.EnsureSuccessAsync(response, "资源文件", url, ct).ConfigureAwait(false);
            // A success that isn't 206 while a partial file exists means the server ignored the
            // range and sent the whole body, so the old partial data is discarded.
            if (existing > 0)
            {
                File.Delete(tempPath);
                existing = 0;
            }
            mode = FileMode.Create;
        }

        await using (var remote = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var local = new FileStream(tempPath, mode, FileAccess.Write, FileShare.None, 81920, true))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
            {
                await local.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                // Progress is reported per chunk of at most 81920 bytes.
                onBytes(read);
            }
        }

        // The temp file replaces the target only after FinalizeTemp's checks pass.
        FinalizeTemp(tempPath, localPath, entry, stage);
    }

    private static void FinalizeTemp(string tempPath, string localPath, ManifestEntry entry, UpdateStage stage)
    {
        if (!string.IsNullOrWhiteSpace(entry.Md5))
        {
            // This must hash the same way IsFileUpToDate does for the same stage, or a good file
            // would fail verification or be refetched on every scan.
            var digest = stage == UpdateStage.Patch
                ? ConfigService.ComputeXAssetFileMd5(tempPath, 8, 65536)
                : ConfigService.ComputeMd5(tempPath);
            if (!digest.Equals(entry.Md5, StringComparison.OrdinalIgnoreCase))
            {
                // Deleting the bad data keeps a later attempt from resuming on top of it.
                try { File.Delete(tempPath); } catch { /* ignore */ }
                throw LauncherErrorCatalog.Exception(LauncherErrorCode.DownloadMd5Mismatch);
            }
        }
        else if (entry.Size > 0 && new FileInfo(tempPath).Length != entry.Size)
        {
            // Without an MD5, only a known size is checked; with neither, the file is accepted as
            // is.
            try { File.Delete(tempPath); } catch { /* ignore */ }
            throw LauncherErrorCatalog.Exception(LauncherErrorCode.DownloadSizeMismatch);
        }

        // File.Move without overwrite throws if the target exists, so the old file is removed
        // first; between the two calls the target is briefly missing.
        if (File.Exists(localPath))
            File.Delete(localPath);
        File.Move(tempPath, localPath);
    }

    private static bool IsMd5Mismatch(Exception ex)
    {
        return ex.Message.Contains("校验失败", StringComparison.Ordinal)
               || ex.Message.Contains("MD5 mismatch", StringComparison.OrdinalIgnoreCase)
               || (ex.Message.Contains("MD5", StringComparison.OrdinalIgnoreCase)
                   && ex.Message.Contains("不匹配", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Decides whether DownloadFileAsync retries; IOException also covers the 416 restart thrown
    /// above.
    /// </summary>
    private static bool IsTransient(Exception ex)
    {
        if (ex is IOException or TimeoutException)
            return true;
        if (ex is LauncherHttpException hx)
        {
            // No status code means the request failed before any HTTP reply arrived.
            if (hx.StatusCode is null)
                return true;
            // Server errors (5xx), 408 and 429 are retried; other statuses such as 404 fail at
            // once.
            return hx.StatusCode >= 500 || hx.StatusCode is 408 or 429;
        }
        if (ex is HttpRequestException hre)
        {
            if (hre.StatusCode is null)
                return true;
            var code = (int)hre.StatusCode.Value;
            return code >= 500 || code is 408 or 429;
        }
        // Retryable if any nested inner exception is transient.
        if (ex is AggregateException agg)
            return agg.Flatten().InnerExceptions.Any(IsTransient);
        // Checked before the inner-exception fallback, so an InvalidOperationException is never
        // retried, whatever it wraps.
        if (ex is InvalidOperationException)
            return false;
        // HttpClient reports its timeout as a TaskCanceledException wrapping a TimeoutException,
        // which this fallback classes as transient.
        return ex.InnerException is not null && IsTransient(ex.InnerException);
    }

    private List<ManifestEntry> CollectOutdatedEntries(
        string targetDirectory,
        FileManifest remote,
        UpdateStage stage,
        CancellationToken ct,
        IProgress<UpdateProgress>? progress,
        UpdateStage progressStage)
    {
        var total = remote.Files.Count;
        // An empty manifest needs no scan and reports no progress.
        if (total == 0)
            return new List<ManifestEntry>();

        // Null when no local manifest exists or it can't be read; every file then goes through the
        // hash check.
        var localIndex = TryLoadLocalManifestIndex(targetDirectory, stage);
        if (localIndex is not null)
            _log?.Info($"ManifestSync local index loaded entries={localIndex.Count} stage={stage}");

        // ConcurrentBag because ScanOne runs in parallel; the order of the result doesn't follow
        // the manifest.
        var outdated = new ConcurrentBag<ManifestEntry>();
        long done = 0;
        var reportGate = new object();
        var lastReportTicks = Stopwatch.GetTimestamp();
        var lastReportedDone = 0L;

        // 扫描是纯文件系统 I/O（Exists + 大小 + MD5），用分区并行加速
        var degree = total < 32 ? 1 : Math.Max(2, Environment.ProcessorCount / 4);
        var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = ct };

        void ReportScanProgress(long n)
        {
            if (progress is null || total <= 0)
                return;
            lock (reportGate)
            {
                var now = Stopwatch.GetTimestamp();
                var elapsedMs = (now - lastReportTicks) * 1000.0 / Stopwatch.Frequency;
                // Throttles reports to every 16 files or every 100 ms, whichever comes first, but
                // always lets the count equal to total through.
                if (n < total && n - lastReportedDone < 16 && elapsedMs < 100)
                    return;
                lastReportedDone = n;
                lastReportTicks = now;
                progress.Report(new UpdateProgress
                {
                    Stage = progressStage,
                    Percent = Math.Min(99.9, n * 100.0 / total),
                    Text = LauncherStatusCatalog.Format(
                        stage == UpdateStage.Patch ? LauncherStatusCode.VerifyingPatchFiles : LauncherStatusCode.VerifyingGameFiles,
                        n,
                        total)
                });
            }
        }

        void ScanOne(ManifestEntry entry)
        {
            var relative = NormalizeRelative(entry.Path);
            var localPath = Path.Combine(targetDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
            ManifestEntry? localEntry = null;
            // Without an index, localEntry stays null and IsFileUpToDate skips its fast path.
            localIndex?.TryGetValue(relative, out localEntry);
            if (!IsFileUpToDate(localPath, entry, stage, localEntry))
                outdated.Add(entry);
            var n = Interlocked.Increment(ref done);
            ReportScanProgress(n);
        }

        // Cancellation through parallelOptions makes ForEach throw OperationCanceledException.
        Parallel.ForEach(remote.Files, parallelOptions, ScanOne);

        // Guarantees a last report after the workers finish; the percent still stays at 99.9.
        ReportScanProgress(total);
        return outdated.ToList();
    }

    /// <summary>
    /// Any read or parse failure yields null, which only disables the fast path and never fails the
    /// scan.
    /// </summary>
    private static Dictionary<string, ManifestEntry>? TryLoadLocalManifestIndex(string targetDirectory, UpdateStage stage)
    {
        try
        {
            if (stage == UpdateStage.Patch)
            {
                var dbPath = Path.Combine(targetDirectory, "Manifest.db");
                if (!File.Exists(dbPath))
                    return null;
                var manifest = ConfigService.ParseXAssetManifestDb(File.ReadAllText(dbPath), "");
                return ToIndex(manifest);
            }

            var manifestPath = Path.Combine(targetDirectory, "Manifest.json");
            if (!File.Exists(manifestPath))
                return null;
            var localManifest = JsonSerializer.Deserialize<FileManifest>(File.ReadAllBytes(manifestPath));
            return localManifest is null ? null : ToIndex(localManifest);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keys are normalized and case-insensitive. Later duplicates overwrite earlier ones, and
    /// entries whose path normalizes to empty are dropped.
    /// </summary>
    private static Dictionary<string, ManifestEntry> ToIndex(FileManifest manifest)
    {
        var index = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Files)
        {
            var relative = NormalizeRelative(entry.Path);
            if (relative.Length > 0)
                index[relative] = entry;
        }

        return index;
    }

    /// <summary>
    /// 以远端清单条目为权威：MD5 不一致即需重传。
    /// 对已校验的文件提供两级快速判定：
    /// ① 本地清单（Manifest.json / Manifest.db）中的条目与远端一致（按 size/md5）→ 文件未被替换；
    /// ② 文件 MD5 与远端一致。
    /// </summary>
    private static bool IsFileUpToDate(string localPath, ManifestEntry entry, UpdateStage stage, ManifestEntry? localManifestEntry)
    {
        // Cheapest checks come first; reading and hashing the file is the last resort.
        if (!File.Exists(localPath))
            return false;

        var info = new FileInfo(localPath);
        // A known size that differs is decisive without any hashing.
        if (entry.Size > 0 && info.Length != entry.Size)
            return false;

        // With no MD5 to compare, existence and the size check above decide the result.
        if (string.IsNullOrWhiteSpace(entry.Md5))
            return entry.Size <= 0 || info.Length == entry.Size;

        // Trusts the recorded entry without hashing, so only the length check above ties it to the
        // file on disk.
        if (localManifestEntry is not null
            && localManifestEntry.Size == entry.Size
            && !string.IsNullOrWhiteSpace(localManifestEntry.Md5)
            && localManifestEntry.Md5.Equals(entry.Md5, StringComparison.OrdinalIgnoreCase))
            return true;

        try
        {
            // Same per-stage hash choice as FinalizeTemp.
            var actual = stage == UpdateStage.Patch
                ? ConfigService.ComputeXAssetFileMd5(localPath, 8, 65536)
                : ConfigService.ComputeMd5(localPath);
            return actual.Equals(entry.Md5, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // 读文件或计算失败 → 视为过期，重新下载覆盖（不会保留可能损坏的文件）
            return false;
        }
    }

    /// <summary>
    /// One line per entry as "path|md5|size" with the MD5 lowercased, such as
    /// "data/a.bin|&lt;md5&gt;|1024", and lines ending in '\n'.
    /// </summary>
    private static string FormatXAssetManifestDb(FileManifest manifest)
    {
        var sb = new StringBuilder();
        foreach (var entry in manifest.Files)
        {
            var path = NormalizeRelative(entry.Path);
            // Entries whose path normalizes to empty are left out.
            if (path.Length == 0)
                continue;
            sb.Append(path).Append('|').Append(entry.Md5.Trim().ToLowerInvariant()).Append('|').Append(entry.Size).Append('\n');
        }

        return sb.ToString();
    }

    private static string NormalizeRelative(string path)
    {
        // "\data\a.bin" becomes "data/a.bin"; ".." segments are left as they are.
        return path.Replace('\\', '/').TrimStart('/');
    }

    /// <summary>XAsset 补丁：URL 后缀携带预期 MD5（{relative}@{md5}）。</summary>
    private static string BuildDownloadUrl(string baseUrl, string relative, ManifestEntry entry, UpdateStage stage)
    {
        // Only Patch entries that have an MD5 get the "@md5" suffix, and only when the path has no
        // '@' already, so the suffix is never added twice.
        if (stage == UpdateStage.Patch && !string.IsNullOrWhiteSpace(entry.Md5)
            && !relative.Contains('@', StringComparison.Ordinal))
        {
            return $"{baseUrl}/{relative}@{entry.Md5.Trim().ToLowerInvariant()}";
        }

        return $"{baseUrl}/{relative}";
    }

    private static string NormalizePreservePrefix(string path)
    {
        var normalized = NormalizeRelative(path);
        // "saves" becomes "saves/" and "saves/" stays as it is, so prefixes only match whole
        // folder names.
        return normalized.EndsWith('/') ? normalized : normalized + "/";
    }

    private static bool IsPreserved(string relativePath, IReadOnlyList<string> prefixes)
    {
        foreach (var prefix in prefixes)
        {
            // Case-insensitive, matching the comparer used for remotePaths.
            if (relativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
