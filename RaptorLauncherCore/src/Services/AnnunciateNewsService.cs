/*
 * Fetches announcements through the CGI client, turns the response into a flat list of NewsItem
 * values, and lets an optional image cache resolve their images before returning.
 * TryFetchLauncherNewsAsync drives the flow: it posts the request, rejects replies other than 200,
 * then calls MapList, which sorts the entries and passes each one to MapInfoToItems. An ad entry
 * whose image field yields slides expands into one item per slide, and every other entry goes
 * through MapItem as a single item. ParseAdSlides, NormalizeKind and FormatUpdateDate are pure
 * helpers shared by both mapping paths, so Kind, Date and Image follow the same rules for expanded
 * and single items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models;

namespace Raptor.Launcher.Core.Services;

/// <summary>
/// 启动器实况：CID.CENTER_REQ_ANNUNCIATE 拉取后拆成多条 <see cref="NewsItem"/>。
/// 走 <see cref="CgiClient.PostAsync{TReq,TRes}"/>（携带 access_token）。
/// </summary>
public sealed class AnnunciateNewsService
{
    /// <summary>
    /// Sent as FID on every announcement request this service makes.
    /// </summary>
    public const long LauncherFid = 0;

    private readonly CgiClient _cgi;
    /// <summary>
    /// Optional; when null, every log call is skipped.
    /// </summary>
    private readonly FileLogger? _log;
    /// <summary>
    /// Optional; when null, items are returned without image resolution.
    /// </summary>
    private readonly AnnunciateImageCache? _imageCache;

    public AnnunciateNewsService(
        CgiClient cgi,
        FileLogger? log = null,
        AnnunciateImageCache? imageCache = null)
    {
        _cgi = cgi;
        _log = log;
        _imageCache = imageCache;
    }

    /// <summary>登录后查询；失败返回 null。</summary>
    public async Task<List<NewsItem>?> TryFetchLauncherNewsAsync(
        string? accessToken,
        CancellationToken ct = default)
    {
        try
        {
            // Logs only whether a token is present, never the token itself.
            _log?.Step("FetchAnnunciate", $"FID={LauncherFid} token={(string.IsNullOrWhiteSpace(accessToken) ? "no" : "yes")}");

            // A blank token is passed as null; otherwise surrounding whitespace is trimmed first.
            var resp = await _cgi.PostAsync<Cpb_GetAnnunciate, Cpb_AnnunciateList>(
                CID.CENTER_REQ_ANNUNCIATE,
                new Cpb_GetAnnunciate { FID = LauncherFid },
                Cpb_AnnunciateList.Parser,
                string.IsNullOrWhiteSpace(accessToken) ? null : accessToken.Trim(),
                ct).ConfigureAwait(false);

            // Any status other than 200, including other 2xx codes, returns null rather than an
            // empty list, so callers can tell a failed fetch from an empty feed.
            if (resp.HttpStatus != 200)
            {
                _log?.Warn($"FetchAnnunciate failed status={resp.HttpStatus} err={resp.Error}");
                return null;
            }

            var items = MapList(resp.Body);
            // Resolution is awaited before the list is returned, so callers never see items while
            // it is still running.
            if (_imageCache is not null)
                await _imageCache.ResolveAllAsync(items, ct).ConfigureAwait(false);

            _log?.Info($"FetchAnnunciate ok items={items.Count}");
            return items;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation asked for through ct propagates; an OperationCanceledException
            // from any other source falls into the general handler below and returns null.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including a response parse error, is logged and reported as null.
            _log?.Warn("FetchAnnunciate failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>广告项展开为多张轮播图；其它类型 1:1。</summary>
    public static List<NewsItem> MapList(Cpb_AnnunciateList? list)
    {
        var items = new List<NewsItem>();
        // A null response gives an empty list, not null.
        if (list is null)
            return items;

        // 协议无 order 字段；客户端按 update_time DESC + id DESC 排序，避免依赖返回顺序；展开后的图片仍按下标 _0 _1 …。
        foreach (var info in list.List
                     .Where(info => info is not null)
                     .OrderByDescending(info => info.UpdateTime)
                     .ThenByDescending(info => info.AnnunciateID))
        {
            // An ad entry can add several items, so the result can be longer than the entry list;
            // the slides of one entry stay adjacent and in array order.
            items.AddRange(MapInfoToItems(info));
        }

        return items;
    }

    /// <summary>一条 Cpb_AnnunciateInfo → 0～N 条 NewsItem（与 MapList 保持一致）。</summary>
    public static List<NewsItem> MapInfoToItems(Cpb_AnnunciateInfo info)
    {
        // A missing kind defaults to 0, which NormalizeKind maps to "notice".
        var kind = NormalizeKind(info.HasKind ? info.Kind : 0);
        if (kind != "ad")
            return new List<NewsItem> { MapItem(info) };

        var slides = ParseAdSlides(info.HasImageUrl ? info.ImageUrl : null,
            info.HasLinkUrl ? info.LinkUrl : null);
        // ParseAdSlides returns no slides only for a blank image field, so such an ad becomes one
        // item without an image.
        if (slides.Count == 0)
            return new List<NewsItem> { MapItem(info) };

        var baseId = info.AnnunciateID;
        var updateTime = info.UpdateTime;
        var title = info.Title ?? "";
        var content = info.Content ?? "";
        var date = FormatUpdateDate(updateTime);
        var result = new List<NewsItem>(slides.Count);
        // Each slide gets Id "{id}_{updateTime}_{index}"; for example, entry 42 with update time
        // 100 and two slides gives "42_100_0" and "42_100_1", distinct from the single-item form
        // "42_100".
        for (var i = 0; i < slides.Count; i++)
        {
            var slide = slides[i];
            result.Add(new NewsItem
            {
                Id = $"{baseId}_{updateTime}_{i}",
                Kind = "ad",
                Title = title,
                Body = content,
                Date = date,
                Image = string.IsNullOrWhiteSpace(slide.Path) ? null : slide.Path.Trim(),
                Link = string.IsNullOrWhiteSpace(slide.Link) ? null : slide.Link.Trim(),
            });
        }

        return result;
    }

    public static NewsItem MapItem(Cpb_AnnunciateInfo info)
    {
        var id = info.AnnunciateID;
        var updateTime = info.UpdateTime;
        var image = info.HasImageUrl ? info.ImageUrl?.Trim() : null;
        var link = info.HasLinkUrl ? info.LinkUrl?.Trim() : null;
        // Any non-blank image yields at least one slide, so image and link are replaced by the
        // first slide. A plain URL comes back unchanged with its link, while an array keeps only
        // its first picture.
        var slides = ParseAdSlides(image, link);
        if (slides.Count > 0)
        {
            image = slides[0].Path;
            link = slides[0].Link;
        }

        return new NewsItem
        {
            Id = $"{id}_{updateTime}",
            Kind = NormalizeKind(info.HasKind ? info.Kind : 0),
            Title = info.Title ?? "",
            Body = info.Content ?? "",
            Date = FormatUpdateDate(updateTime),
            Image = string.IsNullOrWhiteSpace(image) ? null : image,
            Link = string.IsNullOrWhiteSpace(link) ? null : link,
        };
    }

    /// <summary>广告轮播一页（图 + 可选跳转）。</summary>
    public readonly record struct AdSlide(string Path, string Link);

    /// <summary>
    /// 广告轮播：image_url 为 ["…png","…png"]，link_url 只用于第一张；
    /// 数组元素也可为 { path, link } 对象。
    /// 单条 URL 或空数组时返回 0～1 条。
    /// </summary>
    public static List<AdSlide> ParseAdSlides(string? imageUrl, string? linkUrl)
    {
        // Returns an empty list only for a blank image; any other input yields at least one slide.
        var slides = new List<AdSlide>();
        var img = (imageUrl ?? "").Trim();
        var linkBase = (linkUrl ?? "").Trim();
        if (img.Length == 0)
            return slides;

        // Only text starting with '[' is tried as JSON; for example, ["a.png","b.png"] with link L
        // gives (a.png, L) and (b.png, "").
        if (img.StartsWith('['))
        {
            try
            {
                using var doc = JsonDocument.Parse(img);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    var idx = 0;
                    foreach (var element in doc.RootElement.EnumerateArray())
                    {
                        if (element.ValueKind == JsonValueKind.String)
                        {
                            var p = element.GetString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(p))
                                slides.Add(new AdSlide(p, idx == 0 ? linkBase : ""));
                        }
                        else if (element.ValueKind == JsonValueKind.Object)
                        {
                            // 兼容旧条目：对象形式 { path, link }
                            string? p = element.TryGetProperty("path", out var pe) ? pe.GetString() : null;
                            // Lowercase "path" wins, and "Path" is read only when it is missing or
                            // blank; likewise "Link" is read only when "link" is missing or null.
                            if (string.IsNullOrWhiteSpace(p) && element.TryGetProperty("Path", out var pE))
                                p = pE.GetString();
                            string? l = element.TryGetProperty("link", out var le) ? le.GetString() : null;
                            if (l is null && element.TryGetProperty("Link", out var lE))
                                l = lE.GetString();
                            p = p?.Trim();
                            if (!string.IsNullOrWhiteSpace(p))
                                slides.Add(new AdSlide(p, (l ?? "").Trim()));
                        }

                        idx++;
                    }
                }
            }
            catch (JsonException)
            {
                // 非 JSON 数组，按单张处理
            }

            // If the array yields no usable slide, or the text is not valid JSON, the whole raw
            // text becomes a single slide below.
            if (slides.Count > 0)
                return slides;
        }

        // 单张：无数组或解析失败
        slides.Add(new AdSlide(img, linkBase));
        return slides;
    }

    /// <summary>
    /// Dates are shown at a fixed UTC+8 offset, whatever the machine's time zone.
    /// </summary>
    private static readonly TimeSpan ChinaOffset = TimeSpan.FromHours(8);

    /// <summary>
    /// Only 1 maps to "ad"; every other value, including 0 and unknown kinds, maps to "notice".
    /// </summary>
    public static string NormalizeKind(int kind) => kind switch
    {
        1 => "ad",
        _ => "notice",
    };

    /// <summary>update_time 秒级 Unix 时间戳 → MM/dd。</summary>
    public static string FormatUpdateDate(int updateTimeUnixSeconds)
    {
        // Zero or negative timestamps give an empty date; for example, 86400 plus the 8-hour shift
        // still falls on the second day since the epoch, giving "01/02".
        if (updateTimeUnixSeconds <= 0)
            return "";

        try
        {
            var time = DateTimeOffset.FromUnixTimeSeconds(updateTimeUnixSeconds)
                .ToOffset(ChinaOffset);
            return time.ToString("MM/dd", CultureInfo.InvariantCulture);
        }
        catch
        {
            // Any exception during conversion or formatting also yields an empty string.
            return "";
        }
    }
}
