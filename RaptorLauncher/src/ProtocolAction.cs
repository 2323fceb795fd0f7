using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Raptor.Launcher.Core.Models;

namespace Raptor.Launcher;

/// <summary>
/// 同源包固定使用 raptorlauncher://；旧 raptor:// 仅为历史书签/回流链接兼容，不作为新的生产入口。
///
/// 兼容以下形式：
///   raptor://update?autoLaunch=1           （url query 形式）
///   raptorlauncher://update?autoLaunch=1   （命名空间 profile 入口）
///   raptorlauncher://Auth?signature=...    （旧 WuWa 官方回流兼容）
///   --action=update --signature=... --device_id=... --access_token=... [--launcher-profile=PTU]
///   --launcher-profile=PTU                 （桌面快捷方式独立启动参数）
///
/// 认证字段（来自协议链接的 query 或 CLI 参数）：
///   signature     : OpenID 交换取回的 raptor 签名
///   device_id     : 设备 GUID
///   access_token  : access_token（仅必要参数）
///   channel       : 游戏渠道 ID
///   version       : 拉起时的游戏客户端版本
///
/// WxToken —— token-sync 入口预留（来自 raptor://token-sync?token=xxx）。
/// WxScene —— token-sync 入口预留（如 Xiao/MCN/Official）。
/// LauncherProfile —— 桌面快捷方式指定的启动器身份档位（PTU / TEST）。
/// </summary>
public readonly record struct ProtocolAction(
    string Name,
    bool AutoLaunch,
    GameLaunchContext Game = null,
    string WxToken = null,
    string WxScene = null,
    string LauncherProfile = null)
{
    /// <summary>生产协议识别的动作 token —— 外部传入的动作值必须先在此白名单验证。</summary>
    public static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        "update", "repair", "launch",
        // DorbeTra 互通：浏览器 / 游戏经 raptorlauncher:// 拉起启动器时携带的回调动作。
        "wx-auth", "token-sync", "session-sync"
    };

    private static readonly HashSet<string> Schemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "raptor", "dorbetra", "raptorlauncher"
    };

    /// <summary>从命令行参数中提取协议动作与认证字段。</summary>
    public static ProtocolAction? Parse(IEnumerable<string> args)
    {
        // A null sequence yields null, the same result as arguments that contain no recognised
        // action.
        if (args is null) return null;

        string action = null;
        bool auto = false;
        // These locals collect values across every argument, so a value from an earlier flag can
        // be overwritten by a later link query and the reverse.
        string signature = null, deviceId = null, accessToken = null, channel = null, version = null, macAddr = null;
        // DorbeTra 协议回调：动作之外附带的可选上下文
        string wxToken = null, wxScene = null;
        // DorbeTra：该深链在拉起启动器时要求打开的独立启动器档位（PTU / TEST）
        string launcherProfile = null;
        foreach (var raw in args)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Outer quotes left by shortcut or shell quoting are stripped after trimming, so
            // "\"--action=update\"" is read as --action=update.
            var arg = raw.Trim().Trim('"');

            // Each flag prefix is matched case-insensitively and ends processing of the argument.
            // An empty value such as "--signature=" stores "", which later becomes null and so
            // clears an earlier signature.
            if (TryParseFlag(arg, "--signature=", out var v)) { signature = v; continue; }
            if (TryParseFlag(arg, "--device_id=", out v)) { deviceId = v; continue; }
            if (TryParseFlag(arg, "--access_token=", out v)) { accessToken = v; continue; }
            if (TryParseFlag(arg, "--launcher-profile=", out v)) { launcherProfile = v; continue; }
            if (TryParseFlag(arg, "--channel=", out v)) { channel = v; continue; }
            if (TryParseFlag(arg, "--version=", out v)) { version = v; continue; }
            if (TryParseFlag(arg, "--mac_addr=", out v)) { macAddr = v; continue; }

            if (arg.StartsWith("--action=", StringComparison.OrdinalIgnoreCase))
            {
                // Nine is the length of "--action=". A value outside Allowed is dropped silently
                // and leaves any previously found action in place.
                var value = arg[9..].Trim();
                if (Allowed.Contains(value)) action = value.ToLowerInvariant();
                continue;
            }

            // Uri rejects '=' in a host (and lower-cases hosts), so the "raptor://signature=xxx" form
            // is read from the raw text; the rest of the link is parsed below with host "signature".
            var sigHost = Regex.Match(arg, @"^(\w+)://signature=([^/?#]*)", RegexOptions.IgnoreCase);
            if (sigHost.Success && Schemes.Contains(sigHost.Groups[1].Value))
            {
                signature = Uri.UnescapeDataString(sigHost.Groups[2].Value);
                if (action is null) action = "update";
                arg = sigHost.Groups[1].Value + "://signature" + arg[sigHost.Length..];
            }

            // -- 协议形式（raptor:// / 裸 scheme://）--
            if (arg.Contains("://", StringComparison.Ordinal)
                && Uri.TryCreate(arg, UriKind.Absolute, out var u)
                && Schemes.Contains(u.Scheme))
            {
                var host = u.Host;
                if (!string.IsNullOrEmpty(host) && host.StartsWith("signature=", StringComparison.OrdinalIgnoreCase))
                {
                    // 协议形式 "raptor://signature=xxx" 下签名落在 host 中，
                    // 直接从 Host 字符串取 "signature=" 之后的部分。
                    const int prefixLen = 10; // "signature=".Length
                    signature = Uri.UnescapeDataString(host[prefixLen..]);
                    if (action is null) action = "update";
                }
                else
                {
                    var segPath = u.AbsolutePath.Trim('/');
                    var name = !string.IsNullOrEmpty(host) ? host : segPath;
                    if (string.IsNullOrEmpty(name)) name = "update";
                    var slash = name.IndexOf('/');
                    // Only the first path segment names the action, so a path of "launch/extra"
                    // gives "launch".
                    if (slash >= 0) name = name[..slash];
                    // On raptor or dorbetra an unrecognised name leaves action unchanged, possibly
                    // null.
                    if (Allowed.Contains(name)) action = name.ToLowerInvariant();
                    else if (string.Equals(u.Scheme, "raptorlauncher", StringComparison.OrdinalIgnoreCase) && action is null)
                        // raptorlauncher:// 下未识别的动作回退为 update 默认
                        action = "update";
                }
                var query = u.Query.TrimStart('?');
                if (!string.IsNullOrEmpty(query))
                {
                    // Pairs split on the first '=' only, so values may themselves contain '='. A
                    // key without '=' gets "" and unknown keys are ignored.
                    foreach (var kv in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var pair = kv.Split('=', 2);
                        if (pair.Length == 0) continue;
                        var key = Uri.UnescapeDataString(pair[0]);
                        var val = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
                        // Only "1" or "true" (any case) count as true. autoLaunch can only switch
                        // auto on; a later "autoLaunch=0" does not turn it off.
                        bool boolTrue = val == "1" || string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
                        if (string.Equals(key, "autoLaunch", StringComparison.OrdinalIgnoreCase) && boolTrue) auto = true;
                        else if (string.Equals(key, "signature", StringComparison.OrdinalIgnoreCase)) signature = val;
                        else if (string.Equals(key, "device_id", StringComparison.OrdinalIgnoreCase)) deviceId = val;
                        else if (string.Equals(key, "access_token", StringComparison.OrdinalIgnoreCase)) accessToken = val;
                        else if (string.Equals(key, "channel", StringComparison.OrdinalIgnoreCase)) channel = val;
                        else if (string.Equals(key, "version", StringComparison.OrdinalIgnoreCase)) version = val;
                        else if (string.Equals(key, "mac_addr", StringComparison.OrdinalIgnoreCase)) macAddr = val;
                        else if (string.Equals(key, "token", StringComparison.OrdinalIgnoreCase)) wxToken = val;
                        else if (string.Equals(key, "scene", StringComparison.OrdinalIgnoreCase)) wxScene = val;
                        else if (string.Equals(key, "launcher_profile", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(key, "launcher-profile", StringComparison.OrdinalIgnoreCase))
                            launcherProfile = val;
                    }
                }
            }
        }

        // Auth fields or tokens without an action are discarded; the caller sees the same null as
        // for no arguments.
        if (action is null) return null;
        GameLaunchContext ctx = null;
        // Game stays null unless some auth field is non-blank. The token, scene and profile values
        // never create a context on their own.
        if (!string.IsNullOrWhiteSpace(signature) || !string.IsNullOrWhiteSpace(deviceId) ||
            !string.IsNullOrWhiteSpace(accessToken) || !string.IsNullOrWhiteSpace(channel) ||
            !string.IsNullOrWhiteSpace(version) || !string.IsNullOrWhiteSpace(macAddr))
        {
            ctx = new GameLaunchContext
            {
                Signature = EmptyToNull(signature),
                DeviceId = EmptyToNull(deviceId),
                AccessToken = EmptyToNull(accessToken),
                Channel = EmptyToNull(channel),
                Version = EmptyToNull(version),
                MacAddr = EmptyToNull(macAddr),
            };
        }
        // The token, scene and profile values are trimmed, and blank ones become null, before the
        // record is built.
        return new ProtocolAction(action, auto, ctx,
            EmptyToNull(wxToken),
            EmptyToNull(wxScene),
            EmptyToNull(launcherProfile));
    }

    /// <summary>
    /// Returns false with value "" when the prefix does not match. On a match the value after the
    /// prefix is trimmed but keeps inner quotes and escapes.
    /// </summary>
    private static bool TryParseFlag(string arg, string prefix, out string value)
    {
        value = "";
        if (!arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        value = arg[prefix.Length..].Trim();
        return true;
    }

    /// <summary>
    /// Whitespace-only input becomes null; any other value is returned trimmed.
    /// </summary>
    private static string EmptyToNull(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
