using Raptor.Launcher.Core.Services;
using Raptor.Stubs;

namespace RaptorLauncher.Tests;

/// <summary>
/// The CGI/storage stand-in on loopback port 0 over a fresh temp storage folder, with a CgiClient
/// pointed at it. Disposing stops it and deletes the folder.
/// </summary>
public sealed class StubFixture : IAsyncDisposable
{
    private StubFixture(string storageDir, StubServer server)
    {
        StorageDir = storageDir;
        Server = server;
        Cgi = new CgiClient(Http);
        Cgi.SetUrls([server.CgiUrl]);
    }

    public string StorageDir { get; }
    public StubServer Server { get; }
    public StubState State => Server.State;
    public HttpClient Http { get; } = new();
    public CgiClient Cgi { get; }

    public static async Task<StubFixture> StartAsync()
    {
        var dir = Path.Combine(Path.GetTempPath(), "raptor-stub-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return new StubFixture(dir, await StubServer.StartAsync(dir));
    }

    /// <summary>Writes a file under the storage folder and returns its URL.</summary>
    public string WriteStorageFile(string relativePath, string text)
    {
        var path = Path.Combine(StorageDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return Server.StorageUrl + "/" + relativePath.Replace('\\', '/');
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        Http.Dispose();
        try { Directory.Delete(StorageDir, true); } catch (IOException) { }
    }
}
