// Stand-in for the game's CGI server and the storage server (the real ones can't be had here):
// POST /cgi answers the launcher's protobuf commands, GET /storage/<path> serves a storage folder
// with Range support, GET /wx/scan is the page a WeChat ticket's AuthURL opens. Tests host it
// in-process on port 0; Program.cs runs it from the command line.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Raptor.Stubs;

public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app, string storageDir)
    {
        _app = app;
        StorageDir = storageDir;
    }

    public StubState State { get; } = new();
    public string StorageDir { get; }
    /// <summary>The bound address, e.g. "http://127.0.0.1:54321", without a trailing slash.</summary>
    public string BaseUrl { get; private set; } = "";
    public string CgiUrl => BaseUrl + "/cgi";
    public string StorageUrl => BaseUrl + "/storage";

    public static async Task<StubServer> StartAsync(string storageDir, string url = "http://127.0.0.1:0")
    {
        storageDir = Path.GetFullPath(storageDir);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = storageDir });
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole().SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var server = new StubServer(app, storageDir);
        var cgi = new StubCgi(server.State, storageDir, () => server.BaseUrl);

        // Static files answer Range requests (206) and 404 for a missing file.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(storageDir),
            RequestPath = "/storage",
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream",
        });

        app.MapPost("/cgi", async (HttpContext ctx) =>
        {
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body, ctx.RequestAborted);
            var token = ctx.Request.Headers["AccessToken"].ToString();
            var (status, message) = int.TryParse(ctx.Request.Headers["CID"].ToString(), out var cid)
                ? cgi.Handle(cid, body.ToArray(), token)
                : (404, null);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/octet-stream";
            if (message is not null)
                await ctx.Response.Body.WriteAsync(Google.Protobuf.MessageExtensions.ToByteArray(message), ctx.RequestAborted);
        });

        app.MapGet("/wx/scan", (string? ticket, string? wxid) =>
        {
            var ok = !string.IsNullOrEmpty(ticket) && cgi.MarkScanned(ticket, wxid);
            var text = ok ? "扫码成功，请回到启动器" : "二维码已失效，请重新获取";
            return Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>WeChat</title><p>{WebUtility.HtmlEncode(text)}</p>",
                "text/html; charset=utf-8", statusCode: ok ? 200 : 404);
        });

        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseUrl = address.TrimEnd('/');
        return server;
    }

    /// <summary>Ends on Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
