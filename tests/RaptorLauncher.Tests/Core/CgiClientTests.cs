/*
 * Tests CgiClient alone through FakeCgiHandler, an in-memory HttpMessageHandler that records each
 * request and answers by a rule, and FakeCoordinator, which stands in for token refresh and
 * session invalidation. Covered: parsing a 200 answer and the CID and AccessToken headers,
 * failover to the next URL with that URL kept first afterwards, a single refresh and retry on 498,
 * session-ending statuses, and a plain error answer.
 */
using System.Net;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Services;
using Xunit;

namespace RaptorLauncher.Tests;

public class CgiClientTests
{
    [Fact]
    public async Task Answer200_IsParsedAndCarriesCidAndToken()
    {
        var handler = new FakeCgiHandler(_ => (200, "pong"));
        var cgi = Client(handler, "http://127.0.0.1:1/a");

        var resp = await cgi.PostAsync(CID.CENTER_REQ_ANNUNCIATE, new StringValue { Value = "ping" }, StringValue.Parser, "tok");

        Assert.Equal((200, "pong", (string?)null), (resp.HttpStatus, resp.Body.Value, resp.Error));
        var sent = Assert.Single(handler.Sent);
        // The CID header is the number of CENTER_REQ_ANNUNCIATE as text, and the body parses back
        // into the StringValue that was sent.
        Assert.Equal(("1014", "tok", "ping"), (sent.Cid, sent.Token, StringValue.Parser.ParseFrom(sent.Raw).Value));
    }

    [Fact]
    public async Task ServerError_FailsOverToNextUrl_WhichIsThenTriedFirst()
    {
        // /a answers 503 and /b 200: the first call tries a then b, and the second starts at b, so
        // the requests are a, b, b.
        var handler = new FakeCgiHandler(r => r.Url.EndsWith("/a") ? (503, null) : (200, "ok"));
        var cgi = Client(handler, "http://127.0.0.1:1/a", "http://127.0.0.1:1/b");

        var first = await cgi.PostEmptyAsync(CID.CENTER_REQ_ANNUNCIATE, StringValue.Parser);
        var second = await cgi.PostEmptyAsync(CID.CENTER_REQ_ANNUNCIATE, StringValue.Parser);

        Assert.Equal((200, 200), (first.HttpStatus, second.HttpStatus));
        Assert.Equal(new[] { "/a", "/b", "/b" }, handler.Sent.Select(s => new Uri(s.Url).AbsolutePath));
    }

    [Theory]
    [InlineData(true, 200)]
    // The retry happens once: a second 498 comes back as an error answer, not another refresh.
    [InlineData(false, 498)]
    public async Task Expired_RefreshesOnceAndRetriesWithNewToken(bool serverTakesNewToken, int expectedStatus)
    {
        // The coordinator always hands out "new"; the server takes it only in the first case.
        // Either way there is exactly one refresh and two requests, old then new.
        var handler = new FakeCgiHandler(r => r.Token == "new" && serverTakesNewToken ? (200, "ok") : (498, null));
        var coordinator = new FakeCoordinator("new");
        var cgi = Client(handler, "http://127.0.0.1:1/a");
        cgi.SetTokenCoordinator(coordinator);

        var resp = await cgi.PostEmptyAsync(CID.CENTER_REQ_ANNUNCIATE, StringValue.Parser, "old");

        Assert.Equal(expectedStatus, resp.HttpStatus);
        Assert.Equal(1, coordinator.Refreshes);
        Assert.Equal(new[] { "old", "new" }, handler.Sent.Select(s => s.Token));
    }

    [Fact]
    public async Task Expired_WithEmptyRefresh_EndsSession()
    {
        var handler = new FakeCgiHandler(_ => (498, null));
        var cgi = Client(handler, "http://127.0.0.1:1/a", "http://127.0.0.1:1/b");
        // A null refresh means no new token: the client throws RefreshTokenExpired right away,
        // without retrying or trying /b, so only one request is sent.
        cgi.SetTokenCoordinator(new FakeCoordinator(null));

        var ex = await Assert.ThrowsAsync<CgiSessionInvalidatedException>(
            () => cgi.PostEmptyAsync(CID.CENTER_REQ_ANNUNCIATE, StringValue.Parser, "old"));

        Assert.Equal(CgiSessionInvalidReason.RefreshTokenExpired, ex.Reason);
        Assert.Single(handler.Sent);
    }

    /// <summary>
    /// With a token, 499 and 404 end the session: the coordinator is told once, the exception
    /// carries the reason, and /b is never tried.
    /// </summary>
    [Theory]
    [InlineData(499, CgiSessionInvalidReason.RefreshTokenExpired)]
    [InlineData(404, CgiSessionInvalidReason.BlackHole)]
    public async Task SessionEndingStatus_InvalidatesSessionWithoutTryingOtherUrls(int status, CgiSessionInvalidReason reason)
    {
        var handler = new FakeCgiHandler(_ => (status, null));
        var coordinator = new FakeCoordinator("new");
        var cgi = Client(handler, "http://127.0.0.1:1/a", "http://127.0.0.1:1/b");
        cgi.SetTokenCoordinator(coordinator);

        var ex = await Assert.ThrowsAsync<CgiSessionInvalidatedException>(
            () => cgi.PostEmptyAsync(CID.CENTER_REQ_ANNUNCIATE, StringValue.Parser, "tok"));

        Assert.Equal(reason, ex.Reason);
        Assert.Equal(new[] { reason }, coordinator.Invalidated);
        Assert.Single(handler.Sent);
    }

    [Fact]
    public async Task NotFoundWithoutToken_IsAnOrdinaryErrorAnswer()
    {
        // Without a token, a 404 is an ordinary answer: its body is still parsed, Error reads
        // "HTTP 404", and neither failover nor invalidation happens.
        var handler = new FakeCgiHandler(_ => (404, "missing"));
        var coordinator = new FakeCoordinator("new");
        var cgi = Client(handler, "http://127.0.0.1:1/a", "http://127.0.0.1:1/b");
        cgi.SetTokenCoordinator(coordinator);

        var resp = await cgi.PostEmptyAsync(CID.CENTER_REQ_ANNUNCIATE, StringValue.Parser);

        Assert.Equal((404, "missing", "HTTP 404"), (resp.HttpStatus, resp.Body.Value, resp.Error));
        Assert.Empty(coordinator.Invalidated);
        Assert.Single(handler.Sent);
    }

    private static CgiClient Client(FakeCgiHandler handler, params string[] urls)
    {
        var cgi = new CgiClient(new HttpClient(handler));
        cgi.SetUrls(urls);
        return cgi;
    }

    /// <summary>One request as the fake server saw it: URL, CID and AccessToken headers, body bytes.</summary>
    internal sealed record SentCgiRequest(string Url, string? Cid, string? Token, byte[] Raw);

    /// <summary>Answers each CGI request with (status, StringValue text or no body) from the given rule.</summary>
    internal sealed class FakeCgiHandler(Func<SentCgiRequest, (int Status, string? Text)> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Filled under a lock in SendAsync.
        /// </summary>
        public List<SentCgiRequest> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The body is read before answering so tests can parse it later; Header gives a
            // header's single value, or null when the header is absent.
            var raw = await request.Content!.ReadAsByteArrayAsync(ct);
            string? Header(string name) => request.Headers.TryGetValues(name, out var v) ? v.Single() : null;
            var sent = new SentCgiRequest(request.RequestUri!.ToString(), Header("CID"), Header("AccessToken"), raw);
            lock (Sent) Sent.Add(sent);
            var (status, text) = answer(sent);
            var resp = new HttpResponseMessage((HttpStatusCode)status);
            // No text gives an empty body; otherwise the body is a serialized StringValue, which
            // tests read with StringValue.Parser.
            resp.Content = new ByteArrayContent(text is null ? [] : new StringValue { Value = text }.ToByteArray());
            return resp;
        }
    }
}

/// <summary>
/// Counts refresh calls and always hands out the same token, where null stands for a failed
/// refresh, and records each invalidation reason; the file modifier keeps it visible only within
/// this file.
/// </summary>
file sealed class FakeCoordinator(string? refreshed) : ICgiTokenCoordinator
{
    public int Refreshes { get; private set; }
    public List<CgiSessionInvalidReason> Invalidated { get; } = [];

    public Task<string?> TryRefreshAccessTokenAsync(CancellationToken ct)
    {
        Refreshes++;
        return Task.FromResult(refreshed);
    }

    public void InvalidateSession(CgiSessionInvalidReason reason) => Invalidated.Add(reason);
}
