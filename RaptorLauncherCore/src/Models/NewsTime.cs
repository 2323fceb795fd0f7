/*
 * Turns a news time string into a DateTimeOffset by trying three forms in order: a seconds-based
 * Unix timestamp, text with an explicit offset or Z, then a plain date/time treated as UTC+8. The
 * digit check runs first so a timestamp is never read as a date. HasExplicitOffset gates the
 * offset-aware parse, so text without an offset is not given the machine's local zone.
 */
using System;
using System.Globalization;

namespace Raptor.Launcher.Core.Models;

/// <summary>
/// 兼容多种 UI/News time 格式（宽松解析）：
///   - "2026-3-28"
///   - "2026-06-28 18:35:40"
///   - "2026-06-28 18:35"
///   - "2026-06-28T10:35:40.000Z"
///   - "2026-06-28T18:35:40.000+08:00"
///   - 纯秒级 unix 时间戳数字
/// 解析失败返回 false，不抛异常，避免外部坏配置把启动器整个搞崩。
/// </summary>
public static class NewsTime
{
    private static readonly TimeSpan ChinaOffset = TimeSpan.FromHours(8);
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("zh-CN");

    public static bool TryParse(string? text, out DateTimeOffset value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return false;

        // 纯数字（秒级 unix 时间戳）
        if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch)
            && epoch is > 1_000_000_000L and < 10_000_000_000L)
        {
            // The range admits only 10-digit values (about years 2001 to 2286), so 1700000000 is
            // taken as seconds, while a shorter number falls through to the date parses.
            value = DateTimeOffset.FromUnixTimeSeconds(epoch);
            return true;
        }

        // 含时区偏移或 Z 结尾
        if (HasExplicitOffset(trimmed) &&
            DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            value = parsed;
            return true;
        }

        // 无时区：按 UTC+8 解读
        if (DateTime.TryParse(trimmed, Culture, DateTimeStyles.AllowWhiteSpaces, out var naive)
            || DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out naive))
        {
            // 显式 Unspecified，避免第二次 SpecifyKind 二次解释
            var unspecified = DateTime.SpecifyKind(naive, DateTimeKind.Unspecified);
            // The parsed wall-clock time is kept and labeled +08:00, so a time of 18:35 means
            // 10:35 UTC.
            value = new DateTimeOffset(unspecified, ChinaOffset);
            return true;
        }

        return false;
    }

    private static bool HasExplicitOffset(string s)
    {
        // A trailing Z in either case counts as an explicit UTC marker.
        if (s.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            return true;

        var span = s.AsSpan().Trim();
        if (span.Length < 6)
            return false;

        // Looks for a ±hh:mm shape in the last six characters, such as "+08:00". A colon-less
        // offset like "+0800" is not detected here and goes to the plain-date branch.
        var tail = span[^6..];
        return (tail[0] == '+' || tail[0] == '-') && tail[3] == ':';
    }
}
