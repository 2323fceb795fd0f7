/*
 * Drives AuthWebBridge end to end against the stub CGI server through a refused login, a
 * successful login and a logout. Each step checks the JSON messages the bridge hands to its post
 * callback and the login state of the LauncherApp it wraps. The app is built from LocalSettings
 * pointing at the stub, and the finally block shuts down its reports, HTTP client and log before
 * deleting its folders.
 */
using System.Text.Json;
using Raptor.Launcher.Auth;
using Raptor.Launcher.Core;
using Raptor.Launcher.Core.Models;
using Raptor.Stubs;
using Xunit;

namespace RaptorLauncher.Tests;

public class AuthWebBridgeTests
{
    /// <summary>
    /// Camel-case naming gives serialized messages property names such as type and success, which
    /// the assertions read.
    /// </summary>
    private static readonly JsonSerializerOptions PageJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    [Fact]
    public async Task Login_Logout_ThroughTheBridge_PostResultsAndStates()
    {
        await using var stub = await StubFixture.StartAsync();
        // The stub knows this account with password secret1.
        stub.State.Accounts["player1"] = new StubAccount { Account = "player1", Password = "secret1", Name = "P1" };
        // The app's folders sit beside the test assembly, named from its own mode and app name.
        var mode = "Bridgetest" + Guid.NewGuid().ToString("N")[..8];
        var settings = new LocalSettings
        {
            AppMode = mode,
            AppName = mode + "-Game",
            StoragePublic = stub.Server.BaseUrl,
            GameCgiUrl = stub.Server.CgiUrl
        };
        var app = LauncherApp.Create(settings);
        var posted = new List<JsonElement>();
        // Each posted message is serialized at once, so the test checks its JSON shape rather than
        // its .NET type.
        void Post(object message) => posted.Add(JsonSerializer.SerializeToElement(message, PageJson));
        var news = 0;
        var bridge = new AuthWebBridge(app, () => false);
        bridge.AuthSucceededForNews += () => news++;
        try
        {
            // An empty password yields exactly one message, a loginResult with success false and a
            // non-empty message, with no authState.
            await bridge.HandleCommandAsync("login", Command("""{"account":"player1","password":""}"""), Post);
            var refused = Assert.Single(posted);
            Assert.Equal("loginResult", refused.GetProperty("type").GetString());
            Assert.False(refused.GetProperty("success").GetBoolean());
            Assert.NotEqual("", refused.GetProperty("message").GetString());
            Assert.False(app.Auth.IsLoggedIn);

            posted.Clear();
            await bridge.HandleCommandAsync("login", Command("""{"account":"player1","password":"secret1","rememberAccount":true}"""), Post);
            // The result is posted first, and an authState carrying the account follows among the
            // posts.
            Assert.True(posted[0].GetProperty("success").GetBoolean());
            var state = posted.Single(m => m.GetProperty("type").GetString() == "authState").GetProperty("state");
            Assert.True(state.GetProperty("loggedIn").GetBoolean());
            Assert.Equal("player1", state.GetProperty("account").GetString());
            // AuthSucceededForNews fired for the successful login and not for the refused one.
            Assert.Equal(1, news);

            posted.Clear();
            await bridge.HandleCommandAsync("logout", Command("{}"), Post);
            // Logout likewise posts its result first, then an authState with loggedIn false.
            Assert.Equal("logoutResult", posted[0].GetProperty("type").GetString());
            Assert.False(posted.Single(m => m.GetProperty("type").GetString() == "authState")
                .GetProperty("state").GetProperty("loggedIn").GetBoolean());
            Assert.False(app.Auth.IsLoggedIn);
        }
        finally
        {
            // Reports are stopped and the HTTP client and log disposed first, so nothing is still
            // using the folders when they are deleted.
            await app.Reports.StopAsync();
            app.Http.Dispose();
            app.Log.Dispose();
            Directory.Delete(app.Paths.LauncherDir, true);
            Directory.Delete(app.Paths.GameDir, true);
        }
    }

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so it stays usable on its own.
    /// </summary>
    private static JsonElement Command(string json) => JsonDocument.Parse(json).RootElement.Clone();
}
