/*
 * Tests GameTokenIpcServer over its named pipe for channel Troop, where each message is one JSON
 * object per line. The game asks for the current token, sends an updated token with a profile, and
 * then receives a token the launcher publishes on the same connection. The server reads through a
 * snapshot callback and writes through an update callback.
 */
using System.IO.Pipes;
using System.Text.Json;
using Raptor.Launcher;
using Raptor.Launcher.Core.Services;
using Xunit;

namespace RaptorLauncher.Tests;

public class GameTokenIpcServerTests
{
    [Fact]
    public async Task Game_GetsSnapshot_SendsUpdate_AndReceivesPublishedToken()
    {
        var dir = Path.Combine(Path.GetTempPath(), "raptor-ipc-" + Guid.NewGuid().ToString("N"));
        var log = new FileLogger(dir);
        (string Token, string? Profile)? update = null;
        try
        {
            // The update callback records what it receives and returns true, which the server
            // reports back as ok.
            using var server = new GameTokenIpcServer(
                "Troop",
                log,
                () => new GameTokenIpcServer.TokenSnapshot("tok-1", 3),
                (token, profile) => { update = (token, profile); return true; });
            server.Start();

            // The pipe name comes from SingleInstance for the channel, so client and server agree
            // on it.
            await using var pipe = new NamedPipeClientStream(
                ".", SingleInstance.TokenPipeNameForChannel("Troop"), PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5000);
            using var reader = new StreamReader(pipe);
            // AutoFlush sends each line at once; without it a request could sit in the writer's
            // buffer while the read below waits.
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };

            await writer.WriteLineAsync("{\"type\":\"getToken\"}");
            var snapshot = JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement;
            Assert.Equal("tok-1", snapshot.GetProperty("token").GetString());
            // The reply carries the snapshot's token and generation.
            Assert.Equal(3, snapshot.GetProperty("generation").GetInt64());

            await writer.WriteLineAsync("{\"type\":\"updateToken\",\"token\":\"tok-2\",\"profile\":\"cHJvZmlsZQ==\"}");
            var reply = JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement;
            Assert.True(reply.GetProperty("ok").GetBoolean());
            // Token and profile reach the callback unchanged, and the profile arrives as the same
            // text that was sent.
            Assert.Equal(("tok-2", "cHJvZmlsZQ=="), update);

            // The published token is pushed to the connected client without any request from it.
            server.PublishTokenUpdate("tok-3", 4);
            var pushed = JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement;
            Assert.Equal("tok-3", pushed.GetProperty("token").GetString());
        }
        finally
        {
            log.Dispose();
            Directory.Delete(dir, true);
        }
    }
}
