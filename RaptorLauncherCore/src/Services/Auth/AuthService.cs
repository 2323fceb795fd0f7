/*
 * Coordinates account authentication for the launcher by passing login, registration, SMS,
 * password, phone-binding, phone-verify, real-name and account-cancellation requests to
 * per-operation services. On success it writes the result into the shared AuthSessionStore, which
 * the members here read as the current session. Login, register and WeChat login store the session
 * through OnSessionEstablished, update the saved-account and auto-login state, and then start an
 * hourly timer that refreshes the access token. Refreshes are serialized by a one-slot semaphore
 * and counted by a generation number. A failed refresh, or a logout record left by the game,
 * clears the store and raises SessionInvalidated. A read-only state snapshot type for display and
 * a resolver that picks CGI endpoint URLs from local or remote settings sit alongside.
 */
using System.Collections.Generic;
using Raptor.Launcher.Core.Models;
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

public sealed class AuthService : ICgiTokenCoordinator
{
    public const bool EnableSilentAutoLogin = false;

    /// <summary>
    /// Used as both the first delay and the period of the maintenance timer, so the first proactive
    /// refresh fires one hour after StartTokenMaintenance and then every hour.
    /// </summary>
    private static readonly TimeSpan TokenRefreshInterval = TimeSpan.FromHours(1);
    private readonly AuthSessionStore _store;
    private readonly LoginService _login;
    private readonly RegisterService _register;
    private readonly SmsService _sms;
    private readonly ForgotPasswordService _forgot;
    private readonly ChangeBindingPhoneService _changePhone;
    private readonly BindingPhoneService _bindPhone;
    private readonly CancelAccountService _cancelAccount;
    private readonly RealNameService _realName;
    private readonly PhoneVerifyService _phoneVerify;
    private readonly WxAuthFlow _wx;
    private readonly IWeChatLoginProvider _weChat;
    private readonly CgiUrlResolver _cgiUrls;
    private readonly RefreshTokenService _refresh;
    private readonly FileLogger? _log;
    /// <summary>
    /// Null while maintenance is stopped; StartTokenMaintenance disposes any existing timer before
    /// creating a new one, so at most one timer is held here.
    /// </summary>
    private Timer? _tokenTimer;
    /// <summary>
    /// Read and incremented only through Interlocked, so threads such as timer callbacks see a
    /// whole 64-bit value; both a server refresh and a changed token from the game bump it.
    /// </summary>
    private long _tokenGeneration;
    /// <summary>
    /// Initial and maximum count of 1: the timer callback, launch preparation and any direct caller
    /// all queue here, so only one refresh request is in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// Carries the reason and a user-facing message; raised by InvalidateSession and by
    /// TryHandleGameLogout when no session is loaded.
    /// </summary>
    public event Action<CgiSessionInvalidReason, string>? SessionInvalidated;
    /// <summary>登录成功或凭证建立后触发。</summary>
    public event Action? SessionEstablished;
    /// <summary>静默 AT 续期完成。</summary>
    public event Action<string, long>? AccessTokenRefreshed;

    public AuthService(AuthSessionStore store, LoginService login, RegisterService register, SmsService sms,
        ForgotPasswordService forgot, ChangeBindingPhoneService changePhone, BindingPhoneService bindPhone,
        CancelAccountService cancelAccount, RealNameService realName, PhoneVerifyService phoneVerify,
        WxAuthFlow wx, IWeChatLoginProvider weChat, CgiUrlResolver cgiUrls, RefreshTokenService refresh,
        FileLogger? log = null)
    {
        _store = store;
        _login = login;
        _register = register;
        _sms = sms;
        _forgot = forgot;
        _changePhone = changePhone;
        _bindPhone = bindPhone;
        _cancelAccount = cancelAccount;
        _realName = realName;
        _phoneVerify = phoneVerify;
        _wx = wx;
        _weChat = weChat;
        _cgiUrls = cgiUrls;
        _refresh = refresh;
        _log = log;
    }

    public bool IsLoggedIn => _store.IsLoggedIn;
    /// <summary>每次成功刷新登录 token 后递增。</summary>
    public long TokenGeneration => Interlocked.Read(ref _tokenGeneration);
    /// <summary>
    /// Pattern matches against a null session fail, so with nothing loaded neither real-name nor
    /// phone verification is reported as required.
    /// </summary>
    public bool RequiresRealName => _store.Current is { NeedNppa: 1 };
    public bool RequiresPhoneVerify => _store.Current is { ISVerify: 0 };
    public AuthSession? CurrentSession => _store.Current;
    public WxAuthFlow Wx => _wx;
    public IWeChatLoginProvider WeChat => _weChat;

    public string? GetAccessToken() => _store.Current?.Token;

    /// <summary>
    /// Import runs only when settings are given and only after Load, so it acts on the store as
    /// just loaded; without settings only the persisted session is used.
    /// </summary>
    public void LoadSession(LocalSettings? settings = null)
    {
        _store.Load();
        if (settings != null)
        {
            _store.TryImportGameLoginData(settings.XEnvSecret);
        }
    }

    /// <summary>登录成功或会话建立：撤销残留的 pendingLogout，再保存新会话（若有），最后通知订阅者。</summary>
    private void OnSessionEstablished(AuthSession? session = null)
    {
        // Called with no argument (launch preparation, OnGameLaunchPrepared), this clears the
        // pending logout and notifies listeners while keeping the current session unchanged.
        GameAuthLogoutBridge.ClearPendingLogout(_store.LocalDirectory);
        if (session != null)
            _store.SetCurrent(session);

        SessionEstablished?.Invoke();
    }

    public void ApplyCgiUrls(LocalSettings settings, RemoteLauncherConfig? remote = null)
        => _cgiUrls.Apply(settings, remote);

    public bool HasCgiEndpoint => _cgiUrls.HasUrls;

    public AuthStateSnapshot GetStateSnapshot()
    {
        var s = _store.Current;
        // True when the session has ISMsg 1 or ISWx 1; a null session matches neither pattern and
        // gives false.
        var canManagePhone = s is { ISMsg: 1 } or { ISWx: 1 };
        return new AuthStateSnapshot
        {
            LoggedIn = _store.IsLoggedIn,
            Account = s?.Account,
            Name = s?.Name,
            DisplayId = s?.DisplayId,
            Phone = s?.Phone,
            CanManagePhone = canManagePhone,
            RegisterTime = string.IsNullOrWhiteSpace(s?.CreateTime) ? null : s.CreateTime.Trim(),
            NeedRealName = s is { NeedNppa: 1 },
            NeedPhoneVerify = s is { ISVerify: 0 }
        };
    }

    public async Task<AuthResult> LoginAsync(LoginRequest request, CancellationToken ct = default)
    {
        var result = await _login.LoginAsync(request, ct).ConfigureAwait(false);
        if (result.Success && result.Session != null)
        {
            // The pending logout is cleared before the session is stored, so nothing can see the
            // new session with a stale logout; listeners are told once it is stored.
            OnSessionEstablished(result.Session);
            // With RememberAccount set, the credentials are saved and this account is marked for
            // auto-login; otherwise the saved accounts and the auto-login mark are cleared.
            if (request.RememberAccount)
            {
                _store.RememberAccount(request.Account, request.Password);
                _store.MarkAutoLoginEligible(request.Account);
            }
            else
            {
                _store.ClearSavedAccounts();
                _store.ClearAutoLoginEligible();
            }

            // Must follow storing the session: StartTokenMaintenance returns without a timer when
            // IsLoggedIn is false.
            StartTokenMaintenance();
            _log?.Info("Auth login ok");
        }

        return result;
    }

    public Task<RegisterPolicy> GetRegisterPolicyAsync(CancellationToken ct = default)
        => _register.GetPolicyAsync(ct);

    /// <summary>
    /// Unlike LoginAsync, a successful registration always saves the credentials and marks the
    /// account for auto-login; there is no opt-out flag.
    /// </summary>
    public async Task<AuthResult> RegisterAsync(RegisterRequest request, CancellationToken ct = default)
    {
        var result = await _register.RegisterAsync(request, ct).ConfigureAwait(false);
        if (result.Success && result.Session != null)
        {
            OnSessionEstablished(result.Session);
            _store.RememberAccount(request.Account, request.Password);
            _store.MarkAutoLoginEligible(request.Account);
            StartTokenMaintenance();
            _log?.Info("Auth register ok");
        }

        return result;
    }

    public Task<AuthResult> SendRegisterSmsAsync(string phone, string password, string name, CancellationToken ct = default)
        => _sms.SendRegisterSmsAsync(phone, password, name, ct);

    public Task<AuthResult> SendForgotPasswordSmsAsync(string phone, CancellationToken ct = default)
        => _sms.SendForgotPasswordSmsAsync(phone, ct);

    public Task<AuthResult> ForgotPasswordAsync(ForgotPasswordRequest request, CancellationToken ct = default)
        => _forgot.ResetAsync(request, ct);

    /// <summary>
    /// Uses the same reset call as the forgotten-password flow. On success, the stored password is
    /// updated only if the trimmed account already matches a saved account, ignoring case, so "
    /// alice " updates a saved "Alice" but an unsaved account is never added. The returned message
    /// is replaced with fixed text while the server result code is kept.
    /// </summary>
    public async Task<AuthResult> ChangePasswordAsync(ForgotPasswordRequest request, CancellationToken ct = default)
    {
        var result = await _forgot.ResetAsync(request, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            return result;
        }

        var account = request.Account?.Trim() ?? "";
        if (!string.IsNullOrEmpty(account) && _store.GetSavedAccounts().Any(a => string.Equals(a.Account, account, StringComparison.OrdinalIgnoreCase)))
        {
            _store.RememberAccount(account, request.Password);
        }

        return new AuthResult
        {
            Success = true,
            ResultCode = result.ResultCode,
            Message = "密码已修改"
        };
    }

    public Task<AuthResult> SendChangeBindingSmsAsync(string phone, CancellationToken ct = default)
        => _sms.SendChangeBindingSmsAsync(phone, ct);

    public async Task<AuthResult> BindPhoneAsync(BindPhoneRequest request, CancellationToken ct = default)
    {
        // Every operation below that needs a login first checks for a stored session with a
        // non-blank token and returns a failed result without contacting the server.
        var session = _store.Current;
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
        {
            return new AuthResult { Success = false, Message = "请先登录" };
        }

        var result = await _bindPhone.BindAsync(session.Token, request, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            return result;
        }

        // The server's phone wins when non-blank; otherwise the trimmed requested phone is used.
        // The session object is changed in place and then stored again through SetCurrent.
        session.Phone = string.IsNullOrWhiteSpace(result.Phone) ? request.Phone.Trim() : result.Phone;
        _store.SetCurrent(session);
        _log?.Info("Auth bind phone ok");
        return result;
    }

    public async Task<AuthResult> ChangeBindingPhoneAsync(ChangeBindingPhoneRequest request, CancellationToken ct = default)
    {
        var session = _store.Current;
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
        {
            return new AuthResult { Success = false, Message = "请先登录" };
        }

        var result = await _changePhone.ChangeAsync(session.Token, request, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            return result;
        }

        session.Phone = request.NewPhone.Trim();
        _store.SetCurrent(session);
        _log?.Info("Auth change binding phone ok");
        return result;
    }

    public async Task<AuthResult> SendCancelAccountSmsAsync(CancellationToken ct = default)
    {
        var session = _store.Current;
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
        {
            return new AuthResult { Success = false, Message = "请先登录" };
        }

        return await _cancelAccount.SendSmsAsync(session.Token, ct).ConfigureAwait(false);
    }

    public async Task<AuthResult> CancelAccountAsync(string verifyCode, CancellationToken ct = default)
    {
        var session = _store.Current;
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
        {
            return new AuthResult { Success = false, Message = "请先登录" };
        }

        var result = await _cancelAccount.SubmitAsync(session.Token, verifyCode, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            return result;
        }

        // Logout stops the timer, clears the session and the auto-login mark; saved accounts are
        // wiped here as well, which Logout alone leaves in place.
        Logout();
        _store.ClearSavedAccounts();
        _log?.Info("Auth cancel account ok");
        return result;
    }

    public async Task<AuthResult> LoginWithWeChatAsync(string wxToken, CancellationToken ct = default)
    {
        var result = await _weChat.LoginWithWeChatTokenAsync(wxToken, ct).ConfigureAwait(false);
        if (result.Success && result.Session != null)
        {
            OnSessionEstablished(result.Session);
            // Clears the auto-login mark and leaves the saved account list untouched, unlike the
            // password login paths.
            _store.ClearAutoLoginEligible();
            StartTokenMaintenance();
            _log?.Info("Auth wx login ok");
        }
        return result;
    }

    public async Task<AuthResult> SendPhoneVerifySmsAsync(CancellationToken ct = default)
    {
        var session = _store.Current;
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
        {
            return new AuthResult { Success = false, Message = "请先登录" };
        }

        // The code is sent to the phone stored on the current session, not to a caller-supplied
        // number.
        return await _phoneVerify.SendVerifySmsAsync(session.Token, session.Phone, ct).ConfigureAwait(false);
    }

    public async Task<AuthResult> SubmitPhoneVerifyAsync(string verifyCode, CancellationToken ct = default)
    {
        var session = _store.Current;
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
        {
            return new AuthResult { Success = false, Message = "请先登录" };
        }

        var result = await _phoneVerify.SubmitVerifyAsync(session.Token, verifyCode, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            return result;
        }

        // Marking ISVerify as 1 makes RequiresPhoneVerify false for launch preparation; a
        // non-blank token returned by the server replaces the session token after trimming.
        session.ISVerify = 1;
        if (!string.IsNullOrWhiteSpace(result.AccessToken))
        {
            session.Token = result.AccessToken.Trim();
        }

        _store.SetCurrent(session);
        _log?.Info("Auth phone verified");
        return result;
    }

    public async Task<AuthResult> SubmitRealNameAsync(string realName, string realIdCard, CancellationToken ct = default)
    {
        var session = _store.Current;
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
        {
            return new AuthResult { Success = false, Message = "请先登录" };
        }

        // RealNameService reports success for result code 0 and also for 30, so both clear
        // NeedNppa here.
        var result = await _realName.SubmitAsync(session.Token, realName, realIdCard, ct).ConfigureAwait(false);
        if (result.Success)
        {
            session.NeedNppa = 0;
            _store.SetCurrent(session);
            _log?.Info("Auth real-name verified");
        }

        return result;
    }

    /// <summary>静默刷新用户 AT；失败时使会话失效。</summary>
    public async Task<string?> TryRefreshAccessTokenAsync(CancellationToken ct)
    {
        // This unlocked check lets calls with no session return null at once; the same check is
        // repeated inside the lock because another refresh or an invalidation may change the
        // session while this call waits.
        var session = _store.Current;
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
        {
            return null;
        }

        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            session = _store.Current;
            if (session == null || string.IsNullOrWhiteSpace(session.Token))
            {
                return null;
            }

            try
            {
                var result = await _refresh.RefreshAsync(session.Token, ct).ConfigureAwait(false);
                // A failed or blank refresh clears the whole session through InvalidateSession,
                // which also stops the timer and raises SessionInvalidated.
                if (!result.Success || string.IsNullOrWhiteSpace(result.AccessToken))
                {
                    InvalidateSession(CgiSessionInvalidReason.RefreshTokenExpired);
                    return null;
                }

                // For example, with the generation at 3, a successful refresh stores the new
                // token, sets the generation to 4, logs it and passes the token and 4 to
                // AccessTokenRefreshed.
                session.Token = result.AccessToken;
                _store.SetCurrent(session);
                var gen = Interlocked.Increment(ref _tokenGeneration);
                _log?.Info($"Auth access token refreshed generation={gen}");
                AccessTokenRefreshed?.Invoke(session.Token, gen);
                return session.Token;
            }
            catch (CgiSessionInvalidatedException)
            {
                return null;
            }
        }
        finally
        {
            // WaitAsync throws before the try when cancelled, so Release runs only after the lock
            // was actually taken.
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Returns null when not logged in, when phone verification or real-name verification is still
    /// required, or when the forced refresh fails; otherwise URLs are applied, the pending logout
    /// is cleared, the token is refreshed and the stored session is returned.
    /// </summary>
    public async Task<AuthSession?> PrepareSessionForGameLaunchAsync(
        LocalSettings settings,
        RemoteLauncherConfig? remote,
        CancellationToken ct = default)
    {
        if (!IsLoggedIn)
        {
            return null;
        }

        if (RequiresPhoneVerify)
        {
            _log?.Warn("PrepareSessionForGameLaunch refused: phone verify required");
            return null;
        }

        if (RequiresRealName)
        {
            _log?.Warn("PrepareSessionForGameLaunch refused: real-name required");
            return null;
        }

        ApplyCgiUrls(settings, remote);
        OnSessionEstablished();

        var refreshed = await TryRefreshAccessTokenAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(refreshed))
        {
            _log?.Warn("PrepareSessionForGameLaunch: token refresh failed");
            return null;
        }

        // Read again from the store after the refresh instead of reusing an earlier reference.
        var session = _store.Current;
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
        {
            return null;
        }

        _log?.Info("PrepareSessionForGameLaunch: session ready");
        return session;
    }

    /// <summary>
    /// The token is trimmed first; an identical token returns true without bumping the generation.
    /// A different token is written in place on the current session object and bumps the
    /// generation, but AccessTokenRefreshed is not raised.
    /// </summary>
    public bool ApplyTokenFromGame(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        if (!_store.IsLoggedIn || _store.Current == null)
        {
            return false;
        }

        var normalized = token.Trim();
        if (string.Equals(_store.Current.Token, normalized, StringComparison.Ordinal))
        {
            return true;
        }

        _store.Current.Token = normalized;
        var gen = Interlocked.Increment(ref _tokenGeneration);
        _log?.Info($"Auth token synced from game generation={gen}");
        return true;
    }

    /// <summary>
    /// Requires a non-blank token, which is trimmed and stamped with the current UTC time before
    /// storing. With the default flag, any running maintenance timer is stopped. This path neither
    /// clears the pending logout nor raises SessionEstablished.
    /// </summary>
    public bool ApplySessionFromGame(AuthSession? session, bool startTokenMaintenance = false)
    {
        if (session == null || string.IsNullOrWhiteSpace(session.Token))
        {
            return false;
        }

        session.Token = session.Token.Trim();
        session.SavedAt = DateTimeOffset.UtcNow;
        _store.SetCurrent(session);
        if (startTokenMaintenance)
        {
            StartTokenMaintenance();
        }
        else
        {
            StopTokenMaintenance();
        }

        _log?.Info($"Auth session applied from game account={session.Account} name={session.Name} " +
                   $"tokenLen={session.Token.Length} maintenance={startTokenMaintenance}");
        return true;
    }

    public bool HasAutoLoginCredentials()
        => _store.TryGetAutoLoginCredentials(out _, out _);

    /// <summary>
    /// The interface call passes no message, so the default text for the reason is used.
    /// </summary>
    void ICgiTokenCoordinator.InvalidateSession(CgiSessionInvalidReason reason) => InvalidateSession(reason);

    public void InvalidateSession(CgiSessionInvalidReason reason, string? message = null)
    {
        // Nothing is stopped, cleared or raised when the store reports no login.
        if (!_store.IsLoggedIn)
        {
            return;
        }

        StopTokenMaintenance();
        _store.Clear();
        _log?.Warn($"Auth session invalidated reason={reason}");
        message ??= CgiAuthMessages.ForReason(reason);
        SessionInvalidated?.Invoke(reason, message);
    }

    /// <summary>
    /// 处理残留的 pendingLogout。
    /// </summary>
    public bool TryHandleGameLogout()
    {
        // Returns false only when no pending logout record can be consumed; once one is consumed,
        // the result is true whether or not a session was loaded.
        if (!GameAuthLogoutBridge.TryConsume(_store.LocalDirectory, out var pending))
        {
            return false;
        }

        var reason = GameAuthLogoutBridge.MapReason(pending.Reason);
        var message = string.IsNullOrWhiteSpace(pending.Message)
            ? CgiAuthMessages.ForReason(reason)
            : pending.Message;

        // With a session loaded, the session is fully invalidated; without one, only the event is
        // raised so subscribers still receive the reason and message.
        if (_store.IsLoggedIn)
        {
            InvalidateSession(reason, message);
            return true;
        }

        SessionInvalidated?.Invoke(reason, message);
        return true;
    }

    /// <summary>
    /// Unlike InvalidateSession, this keeps the saved accounts and raises no event.
    /// </summary>
    public void Logout()
    {
        StopTokenMaintenance();
        _store.Clear();
        _store.ClearAutoLoginEligible();
        _log?.Info("Auth logout");
    }

    /// <summary>
    /// Null means the attempt was skipped (already logged in, no CGI endpoint, or no saved
    /// credentials); otherwise the LoginAsync result is returned. RememberAccount is set so a
    /// success saves the credentials again and keeps the auto-login mark.
    /// </summary>
    public async Task<AuthResult?> TryAutoLoginAsync(CancellationToken ct = default)
    {
        if (IsLoggedIn)
        {
            return null;
        }

        if (!HasCgiEndpoint)
        {
            _log?.Info("Auth auto-login skip: no CGI endpoint");
            return null;
        }

        // The skip logs tell apart an account that was never marked for auto-login from one that
        // is marked but has no saved password.
        if (!_store.TryGetAutoLoginCredentials(out var account, out var password))
        {
            var eligible = _store.GetAutoLoginAccount();
            if (string.IsNullOrEmpty(eligible))
            {
                _log?.Info("Auth auto-login skip: not eligible");
            }
            else
            {
                _log?.Info($"Auth auto-login skip: eligible account={eligible} but no saved password");
            }

            return null;
        }

        _log?.Info($"Auth auto-login try account={account}");
        var result = await LoginAsync(new LoginRequest
        {
            Account = account,
            Password = password,
            RememberAccount = true
        }, ct).ConfigureAwait(false);

        if (result.Success)
        {
            _log?.Info("Auth auto-login ok");
        }
        else
        {
            _log?.Warn($"Auth auto-login failed code={result.ResultCode} msg={result.Message}");
        }

        return result;
    }

    public void StartTokenMaintenance()
    {
        StopTokenMaintenance();
        if (!IsLoggedIn)
        {
            return;
        }

        // The callback discards the task; ProactiveRefreshAsync catches its own exceptions.
        // Callbacks that overlap are serialized by the refresh lock.
        _tokenTimer = new Timer(_ => _ = ProactiveRefreshAsync(), null, TokenRefreshInterval, TokenRefreshInterval);
    }

    public void StopTokenMaintenance()
    {
        _tokenTimer?.Dispose();
        _tokenTimer = null;
    }

    /// <summary>
    /// Clears any pending logout and notifies SessionEstablished without replacing the stored
    /// session.
    /// </summary>
    public void OnGameLaunchPrepared() => OnSessionEstablished();

    public IReadOnlyList<AuthSessionStore.SavedAccount> GetSavedAccounts() => _store.GetSavedAccounts();

    private async Task ProactiveRefreshAsync()
    {
        try
        {
            // Runs without cancellation; any exception is logged as a warning instead of escaping
            // the discarded timer task.
            await TryRefreshAccessTokenAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.Warn($"Proactive token refresh failed: {ex.Message}");
        }
    }
}

/// <summary>
/// Init-only copy of session fields built by GetStateSnapshot; later changes to the live session do
/// not alter an existing snapshot.
/// </summary>
public sealed class AuthStateSnapshot
{
    public bool LoggedIn { get; init; }
    public string? Account { get; init; }
    public string? Name { get; init; }
    public string? DisplayId { get; init; }
    public string? Phone { get; init; }
    public bool CanManagePhone { get; init; }
    public string? RegisterTime { get; init; }
    public bool NeedRealName { get; init; }
    public bool NeedPhoneVerify { get; init; }
}

public sealed class CgiUrlResolver
{
    private readonly CgiClient _cgi;

    public CgiUrlResolver(CgiClient cgi) => _cgi = cgi;

    public bool HasUrls => _cgi.HasUrls;

    /// <summary>
    /// A non-blank local GameCgiUrl wins as the single trimmed URL and the remote config is
    /// ignored. Otherwise the remote list is used, or an empty list when remote is null; SetUrls is
    /// called in every case, so the earlier URLs are always replaced.
    /// </summary>
    public void Apply(LocalSettings settings, RemoteLauncherConfig? remote)
    {
        if (!string.IsNullOrWhiteSpace(settings.GameCgiUrl))
        {
            _cgi.SetUrls([settings.GameCgiUrl.Trim()]);
            return;
        }

        var urls = new List<string>();
        if (remote != null)
        {
            urls.AddRange(remote.ResolveCgiUrls());
        }

        _cgi.SetUrls(urls);
    }
}
