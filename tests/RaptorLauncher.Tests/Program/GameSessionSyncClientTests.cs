/*
 * Checks that GameSessionSyncClient.TryRequestSession reports success for an existing directory
 * and leaves its request file, named by RequestFileName, in that directory; the temporary
 * directory is removed afterwards.
 */
using Raptor.Launcher;
using Xunit;

namespace RaptorLauncher.Tests;

public class GameSessionSyncClientTests
{
    [Fact]
    public void TryRequestSession_LeavesTheRequestFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "raptor-session-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            Assert.True(GameSessionSyncClient.TryRequestSession(dir));
            Assert.True(File.Exists(Path.Combine(dir, GameSessionSyncClient.RequestFileName)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
