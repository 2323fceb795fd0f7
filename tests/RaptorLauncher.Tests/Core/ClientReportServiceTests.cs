/*
 * Tests that ClientReportService queues reported events and holds them until the token callback
 * returns a non-empty token. It then posts them as one Cpb_ClientReportReq batch through CgiClient
 * to a FakeCgiHandler, which records each request. Each test builds a fresh service with
 * Service(), and setting _token between calls decides whether a flush can send.
 */
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Services;
using static RaptorLauncher.Tests.CgiClientTests;
using Xunit;

namespace RaptorLauncher.Tests;

public class ClientReportServiceTests
{
    /// <summary>
    /// The handler answers every request with status 200 and no body, and Sent keeps the cid, token
    /// and raw bytes of each post.
    /// </summary>
    private readonly FakeCgiHandler _server = new(_ => (200, null));
    private string _token = "";

    private ClientReportService Service()
    {
        var cgi = new CgiClient(new HttpClient(_server));
        // The handler serves the request in-process, so this URL only needs to be set, not
        // reachable.
        cgi.SetUrls(["http://127.0.0.1:1/cgi"]);
        return new ClientReportService(cgi, "1.2.3", () => _token);
    }

    [Fact]
    public async Task Flush_SendsTheBatchOnlyOnceATokenExists()
    {
        var service = Service();
        service.Report(ClientReportType.ClickUi, "btn:start");

        // With an empty token the flush returns false and posts nothing, but the event stays
        // queued for the later flush to send.
        Assert.False(await service.FlushAsync());
        Assert.Empty(_server.Sent);

        _token = "tok";
        Assert.True(await service.FlushAsync());
        // What was sent leaves the queue: the next flush has nothing to post.
        Assert.True(await service.FlushAsync());

        var sent = Assert.Single(_server.Sent);
        Assert.Equal(("2001", "tok"), (sent.Cid, sent.Token));
        var item = Assert.Single(Cpb_ClientReportReq.Parser.ParseFrom(sent.Raw).Items);
        // A ClickUi report is sent as type UI, with StringData1 "Launcher" and count 1.
        Assert.Equal(((int)ClientReportType.UI, "Launcher", "btn:start", 1L, 100020003L),
            (item.Type, item.StringData1, item.StringData2, item.Count, item.IntergerData1));
    }

    [Fact]
    public async Task Report_GroupsRepeatsAndDropsRepeatedExceptions()
    {
        var service = Service();
        // ClickUi and UI for the same string merge into one UI item: count 1 + 3 = 4, start the
        // earlier 1000, end the later 5000. ClickUiMapped stays its own item and the second
        // identical Exception is dropped. The unknown type 99 never appears, even though its start
        // of 500 is the earliest.
        service.Report(ClientReportType.ClickUi, "a", startTime: 1000);
        service.Report(ClientReportType.UI, "a", count: 3, startTime: 2000, endTime: 5000);
        service.Report(ClientReportType.ClickUiMapped, "a", startTime: 3000);
        service.Report(ClientReportType.Exception, "boom", startTime: 4000);
        service.Report(ClientReportType.Exception, "boom", startTime: 4500);
        service.Report((ClientReportType)99, "other", startTime: 500);
        _token = "tok";

        Assert.True(await service.FlushAsync());

        var items = Cpb_ClientReportReq.Parser.ParseFrom(Assert.Single(_server.Sent).Raw).Items
            .Select(i => (i.Type, i.StringData2, i.Count, i.StartTime, i.EndTime));
        // Items come out in the order their groups were first reported, and here an item reported
        // without an end time has its start as its end.
        Assert.Equal(new[]
        {
            ((int)ClientReportType.UI, "a", 4L, 1000L, 5000L),
            ((int)ClientReportType.ClickUiMapped, "a", 1L, 3000L, 3000L),
            ((int)ClientReportType.Exception, "boom", 1L, 4000L, 4000L),
        }, items);
    }
}
