/*
 * Drives QR-code login through an IWeChatLoginProvider. StartSessionAsync obtains a session.
 * PollUntilAsync then calls PollOnceAsync with the session token at a fixed interval and reports
 * each result. It stops on the first non-pending result, on cancellation, or when the time budget
 * runs out, in which case it builds a timeout result itself.
 */
using Raptor.Launcher.Core.Models.Auth;

namespace Raptor.Launcher.Core.Services.Auth;

/// <summary>
/// 扫码登录/注册流程编排：创建会话、轮询直到确认或超时。
/// </summary>
public sealed class WxAuthFlow {
    /// <summary>轮询间隔：5 秒。</summary>
    public const int PollIntervalMs = 5000;

    /// <summary>轮询总时长上限。</summary>
    public const int PollMaxMs = 60000;

    private readonly IWeChatLoginProvider _weChat;

    public WxAuthFlow(IWeChatLoginProvider weChat) {
        _weChat = weChat;
    }

    /// <summary>申请二维码会话。</summary>
    public Task<WxAuthSession> StartSessionAsync(WxAuthPurpose purpose = WxAuthPurpose.Register,
        CancellationToken ct = default)
        => _weChat.CreateSessionAsync(purpose, ct);

    /// <summary>单次轮询确认状态。</summary>
    public Task<WxPollResult> PollOnceAsync(string token, CancellationToken ct = default)
        => _weChat.PollAsync(token, ct);

    /// <summary>
    /// 按固定间隔轮询直到确认登录或超时；进度通过 <paramref name="progress"/> 上报给 UI。
    /// </summary>
    public async Task<WxPollResult> PollUntilAsync(string token, CancellationToken ct,
        IProgress<WxPollResult>? progress = null) {
        var elapsed = 0;
        // Elapsed counts only the delays, not the time each poll takes. With 5000 and 60000, polls
        // run at elapsed 0, 5000, …, 60000, which is 13 polls and 13 delays, so the real duration
        // is at least 65 s.
        while (elapsed <= PollMaxMs) {
            // Cancellation throws OperationCanceledException, here or inside Task.Delay, instead
            // of returning a result.
            ct.ThrowIfCancellationRequested();
            var result = await PollOnceAsync(token, ct).ConfigureAwait(false);
            progress?.Report(result);
            if (!result.IsPending) return result;
            await Task.Delay(PollIntervalMs, ct).ConfigureAwait(false);
            elapsed += PollIntervalMs;
        }
        // The timeout result is built here, not fetched from the provider. It is reported through
        // progress just like a polled result, so the UI sees it through the same path.
        var timeout = new WxPollResult { ResultCode = 83,
            Message = AuthErrorCatalog.Format(83), IsPending = false };
        progress?.Report(timeout);
        return timeout;
    }
}
