/*
 * Tests the news model: NewsTime parsing of epoch seconds, of ISO times with offsets, and of times
 * without an offset; NewsItem visibility between an optional start and end; and the Body
 * converter, which reads a string or an array of lines and writes multi-line text as an array.
 */
using System.Text.Json;
using Raptor.Launcher.Core.Models;
using Xunit;

namespace RaptorLauncher.Tests;

public class NewsTests
{
    /// <summary>
    /// Epoch seconds and explicit offsets convert straight to UTC, so 13:35:40 at -05:30 is
    /// 19:05:40Z. Surrounding spaces are ignored, and a date alone means midnight China time, which
    /// is 16:00 UTC the day before. Text that is not a time, or blank text, fails.
    /// </summary>
    [Theory]
    [InlineData("1782642940", "2026-06-28T10:35:40Z")]
    [InlineData("2026-06-28T10:35:40.000Z", "2026-06-28T10:35:40Z")]
    [InlineData("2026-06-28T13:35:40-05:30", "2026-06-28T19:05:40Z")]
    // Times without an offset are China time (UTC+8).
    [InlineData(" 2026-06-28 18:35 ", "2026-06-28T10:35:00Z")]
    [InlineData("2026-3-28", "2026-03-27T16:00:00Z")]
    [InlineData("soon", null)]
    [InlineData("   ", null)]
    public void NewsTime_ReadsEpochOffsetsAndChinaTime(string text, string? expectedUtc)
    {
        var ok = NewsTime.TryParse(text, out var value);

        // Parsing should succeed exactly when a UTC value is expected.
        Assert.Equal(expectedUtc is not null, ok);
        if (ok)
            Assert.Equal(DateTimeOffset.Parse(expectedUtc!), value);
    }

    [Theory]
    [InlineData(null, null, "2000-01-01T00:00:00Z", true)]
    // Start 2026-06-01 00:00 China time is 2026-05-31 16:00 UTC and is inclusive.
    [InlineData("2026-06-01 00:00", null, "2026-05-31T15:59:59Z", false)]
    [InlineData("2026-06-01 00:00", null, "2026-05-31T16:00:00Z", true)]
    // The end is exclusive.
    [InlineData(null, "1782642940", "2026-06-28T10:35:39Z", true)]
    [InlineData(null, "1782642940", "2026-06-28T10:35:40Z", false)]
    // A time that does not parse leaves that side open.
    [InlineData("soon", "later", "2000-01-01T00:00:00Z", true)]
    public void NewsItem_IsVisibleBetweenStartAndEnd(string? start, string? end, string now, bool expected)
    {
        var item = new NewsItem { StartTime = start, EndTime = end };

        Assert.Equal(expected, item.IsVisibleAt(DateTimeOffset.Parse(now)));
    }

    /// <summary>
    /// A string body is kept as it is. An array's strings are joined with \n after null entries are
    /// dropped, and an empty array or JSON null gives a null Body.
    /// </summary>
    [Theory]
    [InlineData("\"one line\"", "one line")]
    [InlineData("[\"a\", null, \"b\"]", "a\nb")]
    [InlineData("[]", null)]
    [InlineData("null", null)]
    public void Body_ReadsStringOrLines(string bodyJson, string? expected)
    {
        // A field after the body checks the converter leaves the reader where the outer parse resumes.
        var item = JsonSerializer.Deserialize<NewsItem>("{\"body\":" + bodyJson + ",\"title\":\"t\"}")!;

        Assert.Equal((expected, "t"), (item.Body, item.Title));
    }

    /// <summary>
    /// A non-string array element or an object body makes deserialization throw JsonException.
    /// </summary>
    [Theory]
    [InlineData("[\"a\", 1]")]
    [InlineData("{}")]
    public void Body_RejectsNonStringContent(string bodyJson) =>
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<NewsItem>("{\"body\":" + bodyJson + "}"));

    /// <summary>
    /// CRLF and LF both split lines, and a trailing newline leaves a final empty element. A lone CR
    /// is not a break, so that body is written as one escaped string. The trailing comma in the
    /// expected text requires another property to follow body in the output.
    /// </summary>
    [Theory]
    [InlineData("a\r\nb\n", "[\"a\",\"b\",\"\"]")]
    [InlineData("a\rb", "\"a\\rb\"")]
    public void Body_WritesMultiLineAsArray(string body, string expectedJson) =>
        Assert.Contains("\"body\":" + expectedJson + ",", JsonSerializer.Serialize(new NewsItem { Body = body }));
}
