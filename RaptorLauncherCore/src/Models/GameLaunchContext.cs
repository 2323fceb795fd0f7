namespace Raptor.Launcher.Core.Models;

/// <summary>
/// 启动游戏时可选的 Web 登录态透传字段。
/// </summary>
public sealed class GameLaunchContext {
    /// <summary>
    /// Shared instance with every field null, so HasPassthrough is false.
    /// </summary>
    public static GameLaunchContext Empty { get; } = new();

    /// <summary>登录签名（--signature）；需与 <see cref="DeviceId"/> 成对传入。</summary>
    public string? Signature { get; init; }

    /// <summary>设备 ID（--deviceId）。</summary>
    public string? DeviceId { get; init; }

    /// <summary>Web access_token（--accessToken）。</summary>
    public string? AccessToken { get; init; }

    /// <summary>渠道（--channel）；与 <see cref="Version"/> 成对传入。</summary>
    public string? Channel { get; init; }

    /// <summary>版本号（--version）；与 <see cref="Channel"/> 成对传入。</summary>
    public string? Version { get; init; }

    /// <summary>设备 MAC（--mac_addr）。</summary>
    public string? MacAddr { get; init; }

    /// <summary>是否存在任一登录态片段（用于决定 UI 状态文案）。</summary>
    public bool HasPassthrough =>
        !string.IsNullOrWhiteSpace(Signature) ||
        !string.IsNullOrWhiteSpace(DeviceId) ||
        !string.IsNullOrWhiteSpace(AccessToken) ||
        !string.IsNullOrWhiteSpace(MacAddr) ||
        (!string.IsNullOrWhiteSpace(Channel) && !string.IsNullOrWhiteSpace(Version));
}
