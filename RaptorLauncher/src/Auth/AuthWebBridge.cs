using System.Text.Json;
using Raptor.Launcher.Core;
using Raptor.Launcher.Core.Models;
using Raptor.Launcher.Core.Models.Auth;
using Raptor.Launcher.Core.Services.Auth;

namespace Raptor.Launcher.Auth;

/// <summary>
/// 页面账号命令 -> AuthService 的桥接（不含 WPF 类型，post 由窗口负责投递到 WebView2）。
///
/// 命令字段：每个字段名即所填请求模型属性 / 方法参数的 camelCase 名：
///   login            {account, password, rememberAccount}
///   register         {account, password, confirmPassword, name, verifyCode, registerCode, wxToken}
///   sendSms          {phone, password, name, scene}   scene = "forgotPassword" / "changePassword" 发找回密码短信，其余发注册短信
///   forgotPassword / changePassword {account, verifyCode, password, confirmPassword, dataType}
///                    （changePassword 未给 account 时取当前登录账号）
///   sendChangePhoneSms / sendBindPhoneSms {phone}
///   changePhone      {newPhone, verifyCode, realName, realIdCard}
///   bindPhone        {phone, verifyCode}
///   sendCancelAccountSms, sendPhoneVerifySms, logout, getAuthState, getSavedAccounts,
///   getRegisterPolicy, wxStopSession  （无字段）
///   deleteAccount / submitPhoneVerify {verifyCode}
///   switchAccount    {account}          用已保存的密码登录该账号
///   wxStartSession   {purpose}          WxAuthPurpose 名称，缺省 Register
///   wxConfirmLogin   {wxToken}
///   submitRealName   {realName, realIdCard}
///
/// 回复：每条命令一条 { type: "&lt;command&gt;Result", success, code, message }；code 为服务端结果码，
/// 本地校验失败为 0，请求异常为 -1（message 经 AuthErrorCatalog.FormatException）。例外：
///   getAuthState          只回 { type: "authState", state: AuthStateSnapshot }
///   getSavedAccounts      附 accounts: [{ account }]
///   getRegisterPolicy     附 policy: { requiresSms, requiresRegisterCode, requiresWx }
///   wxStartSession        附 wxToken, authUrl
///   changePassword / changePhone / bindPhone / deleteAccount 成功时 type 为窗口的提示类型
///   changePasswordSuccess / changePhoneSuccess / bindPhoneSuccess / deleteAccountSuccess（message 即提示文字）。
/// 登录状态有变化时另发 { type: "authState", state }。
/// 扫码轮询每次结果发 { type: "wxPoll", wxToken, resultCode, authStatus, message, isPending, isSuccess,
///   isAlreadyRegistered, isNotRegistered }，isPending 为 false 即结束（StopWxPoll 停止时不再发）。
/// </summary>
public sealed class AuthWebBridge
{
    /// <summary>游戏运行中不可切换会话的命令（游戏持有当前会话）。</summary>
    private static readonly HashSet<string> SessionCommands = new(StringComparer.Ordinal)
    {
        "login", "register", "logout", "switchAccount", "wxConfirmLogin", "deleteAccount"
    };

    private readonly LauncherApp _app;
    private readonly Func<bool> _isGameRunning;
    private CancellationTokenSource? _wxPollCts;

    public AuthWebBridge(LauncherApp app, Func<bool> isGameRunning)
    {
        _app = app;
        _isGameRunning = isGameRunning;
    }

    /// <summary>登录 / 注册 / 切换账号成功后触发（窗口借此刷新公告）。</summary>
    public event Action? AuthSucceededForNews;

    /// <summary>最近一次扫码会话 AuthURL 中的 redirect_uri（窗口据此拦截回调跳转）。</summary>
    public string? LastWxRedirectUri { get; private set; }

    public void PostAuthState(Action<object> post)
    {
        post(new { type = "authState", state = _app.Auth.GetStateSnapshot() });
    }

    public void ApplyRemoteCgiUrls(RemoteLauncherConfig? remote)
    {
        _app.Auth.ApplyCgiUrls(_app.Settings, remote);
    }

    public void StopWxPoll()
    {
        Interlocked.Exchange(ref _wxPollCts, null)?.Cancel();
    }

    public async Task HandleCommandAsync(string command, JsonElement root, Action<object> post)
    {
        var auth = _app.Auth;
        var before = JsonSerializer.Serialize(auth.GetStateSnapshot());
        try
        {
            if (SessionCommands.Contains(command) && _isGameRunning())
            {
                PostResult(post, command, new AuthResult { Message = "游戏运行中，请先关闭游戏" });
                return;
            }

            switch (command)
            {
                case "getAuthState":
                    PostAuthState(post);
                    return;
                case "getSavedAccounts":
                    post(new
                    {
                        type = "getSavedAccountsResult",
                        success = true,
                        code = 0,
                        message = "",
                        accounts = auth.GetSavedAccounts().Select(a => new { account = a.Account }).ToList()
                    });
                    return;
                case "login":
                    await SignInAsync(post, command, auth.LoginAsync(new LoginRequest
                    {
                        Account = Str(root, "account").Trim(),
                        Password = Str(root, "password"),
                        RememberAccount = Bool(root, "rememberAccount")
                    })).ConfigureAwait(true);
                    return;
                case "register":
                    await SignInAsync(post, command, auth.RegisterAsync(new RegisterRequest
                    {
                        Account = Str(root, "account").Trim(),
                        Password = Str(root, "password"),
                        ConfirmPassword = Str(root, "confirmPassword"),
                        Name = Str(root, "name").Trim(),
                        VerifyCode = Str(root, "verifyCode").Trim(),
                        RegisterCode = Str(root, "registerCode"),
                        WxToken = Str(root, "wxToken")
                    })).ConfigureAwait(true);
                    return;
                case "sendSms":
                    var scene = Str(root, "scene");
                    PostResult(post, command, scene is "forgotPassword" or "changePassword"
                        ? await auth.SendForgotPasswordSmsAsync(Str(root, "phone").Trim()).ConfigureAwait(true)
                        : await auth.SendRegisterSmsAsync(Str(root, "phone").Trim(), Str(root, "password"), Str(root, "name").Trim()).ConfigureAwait(true));
                    return;
                case "forgotPassword":
                    PostResult(post, command, await auth.ForgotPasswordAsync(ReadPasswordRequest(root, null)).ConfigureAwait(true));
                    return;
                case "changePassword":
                    PostResult(post, command, await auth.ChangePasswordAsync(ReadPasswordRequest(root, auth.CurrentSession?.Account)).ConfigureAwait(true));
                    return;
                case "sendChangePhoneSms":
                case "sendBindPhoneSms":
                    PostResult(post, command, await auth.SendChangeBindingSmsAsync(Str(root, "phone").Trim()).ConfigureAwait(true));
                    return;
                case "changePhone":
                    PostResult(post, command, await auth.ChangeBindingPhoneAsync(new ChangeBindingPhoneRequest
                    {
                        NewPhone = Str(root, "newPhone"),
                        VerifyCode = Str(root, "verifyCode"),
                        RealName = Str(root, "realName"),
                        RealIdCard = Str(root, "realIdCard")
                    }).ConfigureAwait(true));
                    return;
                case "bindPhone":
                    PostResult(post, command, await auth.BindPhoneAsync(new BindPhoneRequest
                    {
                        Phone = Str(root, "phone"),
                        VerifyCode = Str(root, "verifyCode")
                    }).ConfigureAwait(true));
                    return;
                case "sendCancelAccountSms":
                    PostResult(post, command, await auth.SendCancelAccountSmsAsync().ConfigureAwait(true));
                    return;
                case "deleteAccount":
                    PostResult(post, command, await auth.CancelAccountAsync(Str(root, "verifyCode")).ConfigureAwait(true));
                    return;
                case "logout":
                    StopWxPoll();
                    auth.Logout();
                    PostResult(post, command, new AuthResult { Success = true, Message = "已退出登录" });
                    return;
                case "switchAccount":
                    var account = Str(root, "account").Trim();
                    var saved = auth.GetSavedAccounts().FirstOrDefault(a => string.Equals(a.Account, account, StringComparison.OrdinalIgnoreCase));
                    if (saved == null || string.IsNullOrEmpty(saved.Password))
                    {
                        PostResult(post, command, new AuthResult { Message = "该账号未保存密码，请重新登录" });
                        return;
                    }

                    await SignInAsync(post, command, auth.LoginAsync(new LoginRequest
                    {
                        Account = saved.Account,
                        Password = saved.Password,
                        RememberAccount = true
                    })).ConfigureAwait(true);
                    return;
                case "getRegisterPolicy":
                    var policy = await auth.GetRegisterPolicyAsync().ConfigureAwait(true);
                    post(new { type = "getRegisterPolicyResult", success = true, code = 0, message = "", policy });
                    return;
                case "wxStartSession":
                    await StartWxSessionAsync(root, post).ConfigureAwait(true);
                    return;
                case "wxStopSession":
                    StopWxPoll();
                    PostResult(post, command, new AuthResult { Success = true });
                    return;
                case "wxConfirmLogin":
                    StopWxPoll();
                    await SignInAsync(post, command, auth.LoginWithWeChatAsync(Str(root, "wxToken").Trim())).ConfigureAwait(true);
                    return;
                case "submitRealName":
                    PostResult(post, command, await auth.SubmitRealNameAsync(Str(root, "realName"), Str(root, "realIdCard")).ConfigureAwait(true));
                    return;
                case "sendPhoneVerifySms":
                    PostResult(post, command, await auth.SendPhoneVerifySmsAsync().ConfigureAwait(true));
                    return;
                case "submitPhoneVerify":
                    PostResult(post, command, await auth.SubmitPhoneVerifyAsync(Str(root, "verifyCode")).ConfigureAwait(true));
                    return;
            }
        }
        catch (Exception ex)
        {
            _app.Log.Warn($"Auth.{command} failed: {ex.Message}");
            post(new { type = command + "Result", success = false, code = -1, message = AuthErrorCatalog.FormatException(ex) });
        }
        finally
        {
            if (!string.Equals(before, JsonSerializer.Serialize(auth.GetStateSnapshot()), StringComparison.Ordinal))
            {
                PostAuthState(post);
            }
        }
    }

    private async Task SignInAsync(Action<object> post, string command, Task<AuthResult> signIn)
    {
        var result = await signIn.ConfigureAwait(true);
        PostResult(post, command, result);
        if (result.Success)
        {
            AuthSucceededForNews?.Invoke();
        }
    }

    private static void PostResult(Action<object> post, string command, AuthResult result)
    {
        // 修改密码 / 手机 / 注销成功时用窗口识别的提示类型，窗口据此弹出原生提示。
        var type = result.Success && command is "changePassword" or "changePhone" or "bindPhone" or "deleteAccount"
            ? command + "Success"
            : command + "Result";
        post(new { type, success = result.Success, code = result.ResultCode, message = result.Message });
    }

    private async Task StartWxSessionAsync(JsonElement root, Action<object> post)
    {
        StopWxPoll();
        var purpose = Enum.TryParse<WxAuthPurpose>(Str(root, "purpose"), true, out var p) ? p : WxAuthPurpose.Register;
        var session = await _app.Auth.Wx.StartSessionAsync(purpose).ConfigureAwait(true);
        LastWxRedirectUri = ReadRedirectUri(session.AuthUrl);
        post(new { type = "wxStartSessionResult", success = true, code = 0, message = "", wxToken = session.Token, authUrl = session.AuthUrl });

        var cts = new CancellationTokenSource();
        _wxPollCts = cts;
        _ = PollWxAsync(session.Token, cts.Token, post);
    }

    private async Task PollWxAsync(string token, CancellationToken ct, Action<object> post)
    {
        void Report(WxPollResult r)
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            post(new
            {
                type = "wxPoll",
                wxToken = token,
                resultCode = r.ResultCode,
                authStatus = r.AuthStatus,
                message = r.Message,
                isPending = r.IsPending,
                isSuccess = r.IsSuccess,
                isAlreadyRegistered = r.IsAlreadyRegistered,
                isNotRegistered = r.IsNotRegistered
            });
        }

        try
        {
            await _app.Auth.Wx.PollUntilAsync(token, ct, new InlineProgress<WxPollResult>(Report)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // StopWxPoll
        }
        catch (Exception ex)
        {
            _app.Log.Warn("Auth.wxPoll failed: " + ex.Message);
            Report(new WxPollResult { ResultCode = -1, Message = AuthErrorCatalog.FormatException(ex) });
        }
    }

    /// <summary>二维码页地址的 redirect_uri 参数（解码后）；没有时为 null。</summary>
    private static string? ReadRedirectUri(string? authUrl)
    {
        var query = authUrl?.Split('#')[0].Split('?', 2).ElementAtOrDefault(1) ?? "";
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && string.Equals(kv[0], "redirect_uri", StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(kv[1]);
            }
        }

        return null;
    }

    private static ForgotPasswordRequest ReadPasswordRequest(JsonElement root, string? fallbackAccount)
    {
        var account = Str(root, "account").Trim();
        return new ForgotPasswordRequest
        {
            Account = account.Length == 0 ? fallbackAccount ?? "" : account,
            VerifyCode = Str(root, "verifyCode").Trim(),
            Password = Str(root, "password"),
            ConfirmPassword = Str(root, "confirmPassword"),
            DataType = root.TryGetProperty("dataType", out var d) && d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out var n) ? n : 0
        };
    }

    private static string Str(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    private static bool Bool(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>同步回调的 IProgress（Progress&lt;T&gt; 会经同步上下文异步投递，打乱结束顺序）。</summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
