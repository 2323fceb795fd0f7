// Stand-in for the game's CGI server and the storage server, run from the command line:
//   dotnet run --project stubs/RaptorStubServer -- --storage <dir> --urls http://127.0.0.1:5080
// Defaults: the sample folder stubs/storage and http://127.0.0.1:5080. SMS codes and client reports
// are printed here.
using Raptor.Stubs;

string? storage = null;
var urls = "http://127.0.0.1:5080";
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--storage") storage = args[++i];
    else if (args[i] == "--urls") urls = args[++i];
}

// The sample folder beside the project: walk up from the build output to stubs/storage.
for (var dir = new DirectoryInfo(AppContext.BaseDirectory); storage is null && dir is not null; dir = dir.Parent)
{
    if (Directory.Exists(Path.Combine(dir.FullName, "storage")))
        storage = Path.Combine(dir.FullName, "storage");
}

await using var server = await StubServer.StartAsync(storage ?? "storage", urls);
Console.WriteLine($"[stub] CGI     {server.CgiUrl}");
Console.WriteLine($"[stub] storage {server.StorageUrl} <- {server.StorageDir}");
Console.WriteLine("[stub] Ctrl+C stops");
await server.WaitForShutdownAsync();
