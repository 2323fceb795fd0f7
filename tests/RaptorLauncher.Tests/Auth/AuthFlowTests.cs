/*
 * Runs the launcher's sign-in service end to end against the in-process stub CGI server, whose
 * StubState (accounts, SMS codes, tokens, received reports) the tests read and change directly.
 * Every app from NewApp in one test shares one AppMode, so an app created later reads what an
 * earlier one saved: session, access token, saved accounts. RegisterAsync is the usual setup and
 * leaves the app signed in, using the SMS code read straight from the stub's state. A few tests
 * instead drive CgiClient, RealNameValidator or AuthSessionStore directly, with a fake handler, a
 * silent socket or plain values.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Raptor.Launcher.Core;
using Raptor.Launcher.Core.Gen.Proto;
using Raptor.Launcher.Core.Models;
using Raptor.Launcher.Core.Models.Auth;
using Raptor.Launcher.Core.Services;
using Raptor.Launcher.Core.Services.Auth;
using Raptor.Stubs;
using Xunit;

namespace RaptorLauncher.Tests;

/// <summary>
/// Sign-in jobs through <see cref="LauncherApp.Create"/> against the in-process CGI stand-in. Each
/// test gets its own AppMode/AppName, so its launcher and game folders (under the test's base
/// directory) are its own; they are deleted afterwards.
/// </summary>
public sealed class AuthFlowTests : IAsyncLifetime
{
    private const string Password = "Secret123";
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own 8-hex-digit mode
    /// and therefore its own launcher and game folders.
    /// </summary>
    private readonly string _mode = "Authtest" + Guid.NewGuid().ToString("N")[..8];
    private readonly List<LauncherApp> _apps = new();
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs; the null! only quiets the nullability
    /// check.
    /// </summary>
    private StubFixture _stub = null!;
    /// <summary>
    /// Source of unique phone numbers within one test; see RegisterAsync.
    /// </summary>
    private int _nextPhone;

    public async Task InitializeAsync() => _stub = await StubFixture.StartAsync();

    public async Task DisposeAsync()
    {
        // Each app's token maintenance and report sender are stopped and its log disposed before
        // the stub server shuts down and before the folders are deleted.
        foreach (var app in _apps)
        {
            app.Auth.StopTokenMaintenance();
            await app.Reports.StopAsync();
            app.Log.Dispose();
        }

        await _stub.DisposeAsync();
        // Apps of one test share a mode, so their folder paths repeat; Distinct and the Exists
        // check delete each folder once.
        foreach (var dir in _apps.SelectMany(a => new[] { a.Paths.LauncherDir, a.Paths.GameDir }).Distinct())
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    private LauncherApp NewApp()
    {
        // CGI and public storage both point at the stub server; the same AppMode and AppName on
        // every call is what lets a later app see an earlier app's saved state.
        var app = LauncherApp.Create(new LocalSettings
        {
            AppMode = _mode,
            AppName = "Raptor-" + _mode,
            GameCgiUrl = _stub.Server.CgiUrl,
            StoragePublic = _stub.Server.StorageUrl,
        });
        _apps.Add(app);
        return app;
    }

    /// <summary>Registers a new account with the SMS code the stand-in sent; returns account and phone.</summary>
    private async Task<(string Account, string Phone)> RegisterAsync(LauncherApp app)
    {
        // Example: the first call increments the counter to 1, and "D4" turns that into 0001, so
        // the phone is 13800000001 and the next line makes the account player1.
        var phone = "1380000" + Interlocked.Increment(ref _nextPhone).ToString("D4");
        var account = "player" + _nextPhone;
        var sms = await app.Auth.SendRegisterSmsAsync(phone, Password, account);
        Assert.True(sms.Success, sms.Message);
        // The stub's SendSms stored a random 6-digit code under this phone in SmsCodes, so the
        // test reads the code back from there instead of from a message.
        var result = await app.Auth.RegisterAsync(new RegisterRequest
        {
            Account = account,
            Password = Password,
            ConfirmPassword = Password,
            Name = account,
            VerifyCode = _stub.State.SmsCodes[phone],
        });
        Assert.True(result.Success, result.Message);
        return (account, phone);
    }

    [Fact]
    public async Task Register_then_login_and_a_new_app_starts_signed_in()
    {
        var app = NewApp();
        var signedInWhenTold = new List<bool>();
        // Records IsLoggedIn at each SessionEstablished; the two true entries expected later come
        // from registration and from the login, so the event fires once the session is already in
        // place.
        app.Auth.SessionEstablished += () => signedInWhenTold.Add(app.Auth.IsLoggedIn);
        Assert.True((await app.Auth.GetRegisterPolicyAsync()).RequiresSms);
        var (account, _) = await RegisterAsync(app);
        // Signing out first makes the login below start from a signed-out state.
        app.Auth.Logout();
        Assert.False(app.Auth.IsLoggedIn);

        var login = await app.Auth.LoginAsync(new LoginRequest { Account = account, Password = Password, RememberAccount = true });

        Assert.True(login.Success, login.Message);
        Assert.Equal([true, true], signedInWhenTold);
        // A fresh app reads the saved state when it is created: same account, same access token,
        // and, because RememberAccount was set, auto-login credentials and exactly one saved
        // account.
        var second = NewApp();
        Assert.True(second.Auth.IsLoggedIn);
        Assert.Equal(account, second.Auth.CurrentSession!.Account);
        Assert.Equal(app.Auth.GetAccessToken(), second.Auth.GetAccessToken());
        Assert.True(second.Auth.HasAutoLoginCredentials());
        Assert.Equal(account, Assert.Single(second.Auth.GetSavedAccounts()).Account);
    }

    [Fact]
    public async Task Login_without_remember_forgets_saved_accounts_and_auto_login()
    {
        // Registration alone leaves auto-login credentials; a later login without RememberAccount
        // drops them and empties the saved list that a fresh app reads.
        var app = NewApp();
        var (account, _) = await RegisterAsync(app);
        Assert.True(app.Auth.HasAutoLoginCredentials());

        var login = await app.Auth.LoginAsync(new LoginRequest { Account = account, Password = Password });

        Assert.True(login.Success, login.Message);
        Assert.Empty(NewApp().Auth.GetSavedAccounts());
        Assert.False(app.Auth.HasAutoLoginCredentials());
    }

    /// <summary>
    /// A wrong password answers 14 for a registered account and 13 for an unknown one, and the
    /// message must be the catalog text for that code.
    /// </summary>
    [Theory]
    [InlineData(true, 14)]
    [InlineData(false, 13)]
    public async Task Failed_login_gives_the_catalog_text(bool knownAccount, int code)
    {
        var app = NewApp();
        var account = knownAccount ? (await RegisterAsync(app)).Account : "nobody1";
        // Runs in both cases; for the unknown account nothing was signed in, and the final check
        // still expects no session.
        app.Auth.Logout();

        var result = await app.Auth.LoginAsync(new LoginRequest { Account = account, Password = "Wrong9999" });

        Assert.False(result.Success);
        Assert.Equal(code, result.ResultCode);
        Assert.Equal(AuthErrorCatalog.Format(code), result.Message);
        Assert.False(app.Auth.IsLoggedIn);
    }

    [Fact]
    public async Task A_reset_answered_with_an_error_status_and_no_body_fails()
    {
        // No server is contacted: the fake handler answers every request with 403 and no body
        // before any connection to port 1 is tried.
        var cgi = new CgiClient(new HttpClient(new CgiClientTests.FakeCgiHandler(_ => (403, null))));
        cgi.SetUrls(["http://127.0.0.1:1/cgi"]);

        var result = await new ForgotPasswordService(cgi).ResetAsync(new ForgotPasswordRequest
        {
            Account = "player1", VerifyCode = "123456", Password = Password, ConfirmPassword = Password,
        });

        Assert.False(result.Success);
    }

    [Fact]
    public async Task A_cgi_timeout_reads_as_a_server_fault_not_a_cancel()
    {
        // Port 0 lets the OS pick a free port; the listener accepts connections but never answers,
        // so the request runs into the 200 ms HttpClient timeout, which surfaces as an
        // OperationCanceledException.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var cgi = new CgiClient(new HttpClient { Timeout = TimeSpan.FromMilliseconds(200) });
        cgi.SetUrls([$"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/cgi"]);

        var ex = await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cgi.PostEmptyAsync(CID.CENTER_REQ_ANNUNCIATE, Cpb_Common.Parser));
        silent.Stop();

        // FormatException tells the two apart: the timeout gives the server-fault text, while an
        // exception that carries an already-canceled token gives the cancel text.
        Assert.Equal(AuthErrorCatalog.ServerAbnormalMessage, AuthErrorCatalog.FormatException(ex));
        Assert.Equal("操作已取消", AuthErrorCatalog.FormatException(new OperationCanceledException(new CancellationToken(true))));
    }

    [Fact]
    public async Task An_expired_token_is_refreshed_and_the_call_retried_once()
    {
        var app = NewApp();
        await RegisterAsync(app);
        var oldToken = app.Auth.GetAccessToken()!;
        var refreshed = new List<string>();
        app.Auth.AccessTokenRefreshed += (token, _) => refreshed.Add(token);
        // ExpireToken sets IssuedAt to DateTimeOffset.MinValue, so the stub answers 498 to the
        // next call that uses this token.
        Assert.True(_stub.State.ExpireToken(oldToken));

        // This call needs the access token; on the 498 the client refreshes once, raises
        // AccessTokenRefreshed and retries, and the new token is also saved because a fresh app
        // reads it.
        var result = await app.Auth.SendCancelAccountSmsAsync();

        Assert.True(result.Success, result.Message);
        var newToken = Assert.Single(refreshed);
        Assert.NotEqual(oldToken, newToken);
        Assert.Equal(newToken, app.Auth.GetAccessToken());
        Assert.Equal(newToken, NewApp().Auth.GetAccessToken());
    }

    [Fact]
    public async Task An_unknown_token_invalidates_the_session()
    {
        var app = NewApp();
        await RegisterAsync(app);
        var raised = new List<CgiSessionInvalidReason>();
        app.Auth.SessionInvalidated += (reason, _) => raised.Add(reason);
        // The app takes any token string from the game; the stub has never issued this one, so the
        // next call throws CgiSessionInvalidatedException and the session is cleared both in
        // memory and for later apps.
        Assert.True(app.Auth.ApplyTokenFromGame("not-a-token"));

        await Assert.ThrowsAsync<CgiSessionInvalidatedException>(() => app.Auth.SendCancelAccountSmsAsync());

        Assert.Equal(CgiSessionInvalidReason.RefreshTokenExpired, Assert.Single(raised));
        Assert.False(app.Auth.IsLoggedIn);
        Assert.False(NewApp().Auth.IsLoggedIn);
    }

    [Fact]
    public async Task Bind_phone_and_real_name_check_input_locally_then_succeed()
    {
        var app = NewApp();
        // Stub state belongs to this test instance alone, so changing the policy here does not
        // reach other tests; RegisterAsync still sends and uses an SMS code.
        _stub.State.RequireSms = false;
        await RegisterAsync(app);
        Assert.True(app.Auth.RequiresRealName);

        // A Latin name is rejected with 27 and a phone starting with 12 with 45; the same ID card
        // passes once the name is Chinese, with the spaces around it accepted.
        var badName = await app.Auth.SubmitRealNameAsync("Zhang San", "110101199003071234");
        var badPhone = await app.Auth.BindPhoneAsync(new BindPhoneRequest { Phone = "12800000000", VerifyCode = "123456" });
        Assert.Equal(27, badName.ResultCode);
        Assert.Equal(45, badPhone.ResultCode);

        var realName = await app.Auth.SubmitRealNameAsync(" 张三 ", "110101199003071234");
        Assert.True(realName.Success, realName.Message);
        Assert.False(app.Auth.RequiresRealName);
        const string phone = "13900001111";
        Assert.True((await app.Auth.SendChangeBindingSmsAsync(phone)).Success);
        // The code comes from the stub after SendChangeBindingSmsAsync; once bound, the phone is
        // in the saved session that a fresh app reads.
        var bind = await app.Auth.BindPhoneAsync(new BindPhoneRequest { Phone = phone, VerifyCode = _stub.State.SmsCodes[phone] });
        Assert.True(bind.Success, bind.Message);
        Assert.Equal(phone, NewApp().Auth.CurrentSession!.Phone);
    }

    /// <summary>
    /// Cases: an empty name gives 0, 1- and 11-character names give 28, a 17-character ID gives 29,
    /// a trailing Y gives 41, and a trailing lowercase x is valid; -1 marks the valid case.
    /// </summary>
    [Theory]
    [InlineData("", "110101199003071234", 0)]
    [InlineData("张", "110101199003071234", 28)]
    [InlineData("张三丰张三丰张三丰张三", "110101199003071234", 28)]
    [InlineData("张三", "11010119900307123", 29)]
    [InlineData("张三", "11010119900307123Y", 41)]
    [InlineData("张三", "11010119900307123x", -1)]
    public void Real_name_rules_follow_the_catalog_codes(string name, string idCard, int code)
    {
        var result = RealNameValidator.Validate(name, idCard);

        // Validate returns null for input that passes and a failed result with a code and message
        // otherwise.
        if (code < 0)
        {
            Assert.Null(result);
            return;
        }

        Assert.False(result!.Success);
        Assert.Equal(code, result.ResultCode);
        Assert.False(string.IsNullOrEmpty(result.Message));
    }

    [Fact]
    public async Task Cancel_account_signs_out_and_forgets_saved_accounts()
    {
        var app = NewApp();
        var (_, phone) = await RegisterAsync(app);
        // The cancel code goes to the phone bound at registration; after cancelling, the app is
        // signed out and a fresh app finds no session and no saved accounts.
        Assert.True((await app.Auth.SendCancelAccountSmsAsync()).Success);

        var result = await app.Auth.CancelAccountAsync(_stub.State.SmsCodes[phone]);

        Assert.True(result.Success, result.Message);
        Assert.False(app.Auth.IsLoggedIn);
        var next = NewApp();
        Assert.False(next.Auth.IsLoggedIn);
        Assert.Empty(next.Auth.GetSavedAccounts());
    }

    [Fact]
    public async Task WeChat_ticket_scan_poll_and_login()
    {
        var app = NewApp();
        // The seeded account is bound to DefaultWxId, the identity the stub gives a scan when the
        // scan page names none, so the scan logs into this account.
        _stub.State.Accounts["wxplayer"] = new StubAccount { Account = "wxplayer", DisplayId = "9", WxId = _stub.State.DefaultWxId };

        var session = await app.Auth.Wx.StartSessionAsync(WxAuthPurpose.Login);
        // Before any scan the ticket polls as pending; the GET on AuthUrl that follows plays the
        // scan by fetching the page from the stub with the test's own HttpClient.
        Assert.True((await app.Auth.Wx.PollOnceAsync(session.Token)).IsPending);
        (await _stub.Http.GetAsync(session.AuthUrl)).EnsureSuccessStatusCode();

        var poll = await app.Auth.Wx.PollUntilAsync(session.Token, CancellationToken.None);
        Assert.True(poll.IsSuccess, poll.Message);
        var login = await app.Auth.LoginWithWeChatAsync(session.Token);

        Assert.True(login.Success, login.Message);
        Assert.Equal("wxplayer", app.Auth.CurrentSession!.Account);
        // A WeChat login leaves no auto-login credentials.
        Assert.False(app.Auth.HasAutoLoginCredentials());
    }

    [Fact]
    public void A_session_encoded_for_launch_decodes_back_without_its_token()
    {
        // Every field holds a non-default value, so the JSON comparison below covers each one.
        var session = new AuthSession
        {
            Token = "tok", Account = "player1", Name = "玩家", DisplayId = "100001", Phone = "13800000000",
            NeedNppa = 1, ISVerify = 0, ISMsg = 1, ISWx = 1, CreateTime = "2026-01-02 03:04:05", Language = 2,
        };

        // Decoding gives back an empty Token; putting the token back before serializing makes the
        // comparison check all other fields. The encoded text must contain no '+', and "PTU" must
        // fail to decode.
        var encoded = AuthSessionStore.EncodeProfileForLaunch(session);

        Assert.True(AuthSessionStore.TryDecodeProfile(encoded!, out var decoded));
        Assert.Equal("", decoded!.Token);
        decoded.Token = session.Token;
        Assert.Equal(JsonSerializer.Serialize(session), JsonSerializer.Serialize(decoded));
        Assert.DoesNotContain('+', encoded!);
        Assert.False(AuthSessionStore.TryDecodeProfile("PTU", out _));
    }

    [Fact]
    public void A_new_app_adopts_the_session_the_game_left()
    {
        var first = NewApp();
        // The first app is used only for its LauncherLocalDir; the file written there holds
        // accessToken and the encoded profile, and the app created next adopts it and deletes the
        // file.
        var profile = AuthSessionStore.EncodeProfileForLaunch(new AuthSession { Account = "gameplayer", Name = "游戏玩家" });
        File.WriteAllText(Path.Combine(first.Paths.LauncherLocalDir, GameSessionFileSync.GameSessionFileName),
            JsonSerializer.Serialize(new { accessToken = "game-token", profile }));

        var app = NewApp();

        Assert.True(app.Auth.IsLoggedIn);
        Assert.Equal("game-token", app.Auth.GetAccessToken());
        Assert.Equal("gameplayer", app.Auth.CurrentSession!.Account);
        Assert.False(File.Exists(Path.Combine(app.Paths.LauncherLocalDir, GameSessionFileSync.GameSessionFileName)));
    }

    [Fact]
    public async Task A_pending_game_logout_is_consumed_once()
    {
        var app = NewApp();
        await RegisterAsync(app);
        var raised = new List<(CgiSessionInvalidReason, string)>();
        app.Auth.SessionInvalidated += (reason, message) => raised.Add((reason, message));
        var file = Path.Combine(app.Paths.LauncherLocalDir, GameAuthLogoutBridge.PendingLogoutFileName);
        // The pending logout with reason "kicked" is handled once: the first call raises
        // SessionInvalidated with Kicked and its message and signs out, and the second finds
        // nothing and returns false.
        File.WriteAllText(file, "{\"reason\":\"kicked\"}");

        Assert.True(app.Auth.TryHandleGameLogout());
        Assert.False(app.Auth.TryHandleGameLogout());

        Assert.Equal((CgiSessionInvalidReason.Kicked, CgiAuthMessages.ForReason(CgiSessionInvalidReason.Kicked)), Assert.Single(raised));
        Assert.False(app.Auth.IsLoggedIn);
    }

    [Fact]
    public async Task A_sign_in_clears_a_stale_pending_game_logout()
    {
        var app = NewApp();
        var file = Path.Combine(app.Paths.LauncherLocalDir, GameAuthLogoutBridge.PendingLogoutFileName);
        // Written while signed out; the sign-in that follows clears it, so nothing is handled
        // afterwards and the session stays.
        File.WriteAllText(file, "{\"reason\":\"kicked\"}");

        await RegisterAsync(app);

        Assert.False(app.Auth.TryHandleGameLogout());
        Assert.True(app.Auth.IsLoggedIn);
    }

    [Fact]
    public async Task A_report_queued_before_sign_in_reaches_the_stand_in_after_it()
    {
        var app = NewApp();
        // True once the stub has received the ClickUi report carrying "#start-game".
        bool Arrived() => _stub.State.ClientReports.Any(r => r.StringData2 == "#start-game" && r.Type == (int)ClientReportType.ClickUi);
        app.Reports.Report(ClientReportType.ClickUi, "#start-game");
        // After 200 ms the report has still not arrived, which shows it is held while signed out.
        await Task.Delay(200);
        Assert.False(Arrived());

        await RegisterAsync(app);

        // Reports go out in the background after sign-in, so the test polls every 50 ms for up to
        // 10 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!Arrived() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }

        Assert.True(Arrived());
    }
}
