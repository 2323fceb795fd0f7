/*
 * Rewrites the image address of ad news items to point at local copies served under a virtual
 * host, and removes cached images no longer referenced. ResolveAllAsync walks the items and calls
 * the private ResolveOneAsync for each ad item. That method derives a file name from the source
 * (ExtractObjectKey, then BuildFingerprint, GuessExtension and SanitizeFileName) and records it in
 * a keep set. It downloads the file only if it is missing, then rewrites item.Image.
 * PruneUnreferenced then deletes image files outside the keep set. TryAddKeepFromSource must
 * derive names exactly as ResolveOneAsync does, or failed items lose their cached files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Models;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// 将公告轮播中的 OSS 图片下载到 <c>launcher/local/AnnunciateImages/</c>，并改写为 WebView 虚拟域
/// <c>https://news.cache/&lt;文件名&gt;</c>，避免 OSS CORS 在 WebView2 虚拟域下触发预检失败。
/// 已落盘文件直接复用；磁盘上删除本次轮播不再引用的图片文件。
/// </summary>
public sealed class AnnunciateImageCache
{
    /// <summary>WebView 使用的虚拟主机。</summary>
    public const string VirtualHost = "news.cache";

    /// <summary>
    /// Each run of characters other than word characters, dot or hyphen becomes one underscore, so
    /// "banner A.png" becomes "banner_A.png"; .NET \w also matches non-ASCII letters, so those
    /// survive.
    /// </summary>
    private static readonly Regex UnsafeFileChars = new(@"[^\w\.\-]+", RegexOptions.Compiled);

    /// <summary>高置信度图片扩展名；用于 prune 时识别可清理文件。</summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp",
    };

    private readonly HttpClient _http;
    private readonly FileLogger? _log;

    public AnnunciateImageCache(PathLayout paths, HttpClient http, FileLogger? log = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _log = log;
        CacheDirectory = Path.Combine(paths.LauncherLocalDir, "AnnunciateImages");
        // Created here so a fresh cache directory exists before the first resolve or prune.
        Directory.CreateDirectory(CacheDirectory);
    }

    public string CacheDirectory { get; }

    /// <summary>供 projection 拼装 WebView 可用的 https 虚拟 URL（不落盘、无 CORS 预检）。</summary>
    public string ToVirtualUrl(string fileName) => $"https://{VirtualHost}/{fileName.TrimStart('/')}";

    /// <summary>
    /// 按列表顺序解析并下载公告图（串行，语义稳定）：
    /// 文件已落盘就只改地址；没有才下载落盘。最后 prune 一次，
    /// 清理本次轮播不再引用的旧文件。
    /// </summary>
    public async Task ResolveAllAsync(IEnumerable<NewsItem> items, CancellationToken ct = default)
    {
        // Collects every file name this run still maps to; case-insensitive so a name differing
        // only in case still protects its file from pruning.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (item is null) continue;
            // Items of any other kind are neither rewritten nor added to keep.
            if (!string.Equals(item.Kind, "ad", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrWhiteSpace(item.Image)) continue;
            try
            {
                await ResolveOneAsync(item, keep, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // 单张失败保留本次 fingerprint 映射，避免 prune 误删正在使用的旧套生成文件名。
                TryAddKeepFromSource(item.Image!, keep);
                _log?.Warn($"AnnunciateImageCache resolve failed id={item.Id}: {ex.Message}");
            }
        }

        // Runs even when every item failed; the keep set then comes entirely from
        // TryAddKeepFromSource.
        PruneUnreferenced(keep);
    }

    /// <summary>单条：已缓存仅改 URL；否则下载到 fingerprint 文件名（带缺失补下）。</summary>
    public Task ResolveOneAsync(NewsItem item, CancellationToken ct = default) => ResolveOneAsync(item, null, ct);

    private async Task ResolveOneAsync(NewsItem item, HashSet<string>? keep, CancellationToken ct)
    {
        var source = item.Image?.Trim();
        if (string.IsNullOrWhiteSpace(source)) return;

        // 已经是本地虚拟地址则视为已解析；顺便把它对应的 fileName 加入 keep，避免被 prune 误删。
        if (source.StartsWith($"https://{VirtualHost}/", StringComparison.OrdinalIgnoreCase)
            || source.StartsWith($"http://{VirtualHost}/", StringComparison.OrdinalIgnoreCase))
        {
            // The address is left as is; only its file name is recorded.
            var existingName = TryFileNameFromVirtualUrl(source);
            if (!string.IsNullOrEmpty(existingName)) keep?.Add(existingName!);
            return;
        }

        // Example: key "Annunciate/banner A.PNG" gives fingerprint "banner A", extension ".png"
        // and file "banner_A.png". Keys sharing a base name in different folders therefore map to
        // one file, and whichever is cached first is reused.
        var objectKey = ExtractObjectKey(source);
        var fingerprint = BuildFingerprint(objectKey, source);
        var ext = GuessExtension(objectKey, source);
        var fileName = SanitizeFileName(fingerprint + ext);
        var localPath = Path.Combine(CacheDirectory, fileName);

        // 无论是否已在磁盘上，都把 fingerprint 文件名加入 keep：
        // 在 PruneUnreferenced 之前确保本次轮播映射到的文件不会被扫描清理（若文件已存在则直接命中，不重新下载）。
        keep?.Add(fileName);

        // Existence alone decides reuse; the file's contents are not checked.
        if (File.Exists(localPath))
        {
            // 已落盘：本次仍会改 URL（落回虚拟域，规范化输出）。
            item.Image = ToVirtualUrl(fileName);
            return;
        }

        Directory.CreateDirectory(CacheDirectory);
        _log?.Info($"AnnunciateImageCache download id={item.Id} key={objectKey ?? "(url)"} file={fileName}");

        // ResponseHeadersRead lets the body stream straight to disk instead of being buffered; a
        // non-success status throws and is handled by the caller's catch.
        using var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // The body is written to a sibling .tmp file and moved into place afterwards, so
        // File.Exists never sees a partly written image under its final name.
        var tmp = localPath + ".tmp";
        await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await response.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
        }

        // overwrite lets the move succeed even if the final file appeared while this download ran.
        File.Move(tmp, localPath, overwrite: true);
        item.Image = ToVirtualUrl(fileName);
    }

    /// <summary>
    /// 把某条 Image（OSS 源或虚拟地址）对应的 cache key 加进 keep，用于 ResolveAllAsync 的异常恢复场景。
    /// </summary>
    private void TryAddKeepFromSource(string source, HashSet<string> keep)
    {
        if (string.IsNullOrWhiteSpace(source)) return;

        if (source.StartsWith($"https://{VirtualHost}/", StringComparison.OrdinalIgnoreCase)
            || source.StartsWith($"http://{VirtualHost}/", StringComparison.OrdinalIgnoreCase))
        {
            var existingName = TryFileNameFromVirtualUrl(source);
            if (!string.IsNullOrEmpty(existingName)) keep.Add(existingName!);
            return;
        }

        var objectKey = ExtractObjectKey(source);
        var fingerprint = BuildFingerprint(objectKey, source);
        var ext = GuessExtension(objectKey, source);
        keep.Add(SanitizeFileName(fingerprint + ext));
    }

    /// <summary>
    /// 删除缓存目录里不在 keep 集合中的图片文件；忽略 .tmp 与非图片扩展名。
    /// 返回被删除的文件数量（用于日志）。
    /// </summary>
    public int PruneUnreferenced(IEnumerable<string> keepFileNames)
    {
        // A HashSet passed in is used with its own comparer; any other sequence is copied into a
        // case-insensitive set.
        var keep = keepFileNames as HashSet<string>
            ?? new HashSet<string>(keepFileNames, StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(CacheDirectory)) return 0;

        var removed = 0;
        foreach (var path in Directory.EnumerateFiles(CacheDirectory))
        {
            var name = Path.GetFileName(path);
            if (string.IsNullOrEmpty(name)) continue;
            // Only files with a listed image extension are candidates, so in-progress .tmp files
            // and unrelated files are never deleted.
            if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
            var ext = Path.GetExtension(name);
            if (!ImageExtensions.Contains(ext)) continue;
            if (keep.Contains(name)) continue;

            try
            {
                File.Delete(path);
                removed++;
                _log?.Info($"AnnunciateImageCache pruned {name}");
            }
            catch (Exception ex)
            {
                _log?.Warn($"AnnunciateImageCache prune failed {name}: {ex.Message}");
            }
        }

        if (removed > 0)
        {
            _log?.Info($"AnnunciateImageCache prune done removed={removed} keep={keep.Count}");
        }

        return removed;
    }

    private static string? TryFileNameFromVirtualUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        // AbsolutePath excludes the query, so the path "/banner_A.png?v=2" yields "banner_A.png".
        var name = Path.GetFileName(u.AbsolutePath);
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// 从公告图片源提取 OSS objectKey。优先找 Annunciate/ 段，找不到则取整个 path（去掉前导斜杠）。
    /// 不做 host 白名单校验。
    /// </summary>
    public static string? ExtractObjectKey(string urlOrPath)
    {
        if (string.IsNullOrWhiteSpace(urlOrPath)) return null;

        var trimmed = urlOrPath.Trim();
        // Input without a scheme is treated as a raw key: leading slashes are trimmed, backslashes
        // become slashes and escapes are decoded, so "/Annunciate/a%20b.jpg" gives "Annunciate/a
        // b.jpg".
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            return Uri.UnescapeDataString(trimmed.TrimStart('/').Replace('\\', '/'));
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var rawPath = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('\\', '/');
        // A path such as "cdn/x/Annunciate/p.png" yields "Annunciate/p.png"; without that segment
        // the whole path is used, and a host-only URL gives null.
        var idx = rawPath.IndexOf("Annunciate/", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            return rawPath[idx..];
        }

        return string.IsNullOrEmpty(rawPath) ? null : rawPath;
    }

    public static string BuildFingerprint(string? objectKey, string fallbackSource)
    {
        if (!string.IsNullOrWhiteSpace(objectKey))
        {
            var baseName = Path.GetFileNameWithoutExtension(objectKey.Replace('\\', '/'));
            // A remaining '%' means the text was still encoded, so it is decoded once more before
            // the base name is taken.
            if (baseName.Contains('/') || baseName.Contains('%'))
            {
                baseName = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(baseName).Replace('\\', '/'));
            }

            if (!string.IsNullOrWhiteSpace(baseName))
            {
                return baseName;
            }
        }

        // Fallback when there is no usable key: the URL without query or fragment is hashed, so
        // variants differing only in query share one file.
        var normalizedUrl = fallbackSource.Trim();
        if (Uri.TryCreate(normalizedUrl, UriKind.Absolute, out var parsed))
        {
            normalizedUrl = parsed.GetLeftPart(UriPartial.Path);
        }

        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalizedUrl));
        // The first 8 bytes of the SHA-256 digest give a 16-character lowercase hex name.
        return Convert.ToHexString(digest.AsSpan(0, 8)).ToLowerInvariant();
    }

    public static string GuessExtension(string? objectKey, string source)
    {
        var decoded = objectKey;
        if (!string.IsNullOrEmpty(decoded))
        {
            decoded = Uri.UnescapeDataString(decoded.Replace('\\', '/'));
        }

        var ext = Path.GetExtension(decoded ?? "");
        // Extensions up to five characters including the dot are accepted, such as ".jpeg";
        // ".image" is rejected and the URL path is tried next.
        if (!string.IsNullOrEmpty(ext) && ext.Length <= 5)
        {
            return ext.ToLowerInvariant();
        }

        if (Uri.TryCreate(source, UriKind.Absolute, out var parsed))
        {
            var pathExt = Path.GetExtension(Uri.UnescapeDataString(parsed.AbsolutePath));
            if (!string.IsNullOrEmpty(pathExt) && pathExt.Length <= 5)
            {
                return pathExt.ToLowerInvariant();
            }
        }

        // Used when neither the key nor the URL path gives an acceptable extension.
        return ".jpg";
    }

    public static string SanitizeFileName(string name)
    {
        var safe = UnsafeFileChars.Replace(name, "_");
        // Names are capped at 180 characters.
        if (safe.Length > 180)
        {
            safe = safe[..180];
        }

        return safe;
    }
}
