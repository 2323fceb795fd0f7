/*
 * Turns server result codes and exceptions raised around CGI calls into Chinese messages for the
 * user. Format is a fixed lookup from an integer result code, with a fallback that shows the raw
 * number; the auth services call it whenever a reply is not a success. FormatException sorts an
 * exception by a fixed priority: session invalidation, user cancellation, transport failure
 * anywhere in the inner-exception chain, then InvalidOperationException messages, with
 * ServerAbnormalMessage as the catch-all. IsTimeout is shared by the cancellation check and the
 * transport walk, so an HttpClient timeout lands in the transport branch.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Raptor.Launcher.Core.Services.Auth;

/// <summary>
/// cpb_common.Result 与登录/注册响应码到友好提示的映射。
/// </summary>
public static class AuthErrorCatalog
{
    /// <summary>
    /// Returned by three paths in FormatException: a transport failure, an
    /// InvalidOperationException message starting with "CGI 请求失败", and the final fallback.
    /// </summary>
    public const string ServerAbnormalMessage = "当前服务器异常，登录失败请重试";

    public static string Format(int resultCode)
    {
        // Codes not listed fall to the last arm, which embeds the number, e.g. 90 gives "错误状态(90)"
        // and -1 gives "错误状态(-1)"; code 0 has a text too, though the services show their own
        // success wording instead.
        return resultCode switch
        {
            0 => "成功",
            1 => "失败",
            2 => "账户名不合法（需由英文大小写，数字，@组成）",
            3 => "账户长度不满足要求（字符长度5-20）",
            4 => "账户名包含敏感词",
            5 => "账户昵称不合法（需由中文，英文大小写，数字，@%#^&*~_组成）",
            6 => "账户昵称长度不满足要求（字符长度1-20）",
            7 => "账户昵称包含敏感词",
            8 => "账户已存在",
            9 => "账户昵称已存在",
            10 => "密码不合法（需由英文大小写，数字组成，字符长度7-19）",
            11 => "密码长度不满足要求",
            12 => "两次输入密码不一致",
            13 => "账户不存在",
            14 => "登录密码错误",
            15 => "此账号在其他地方登录被挤下线",
            16 => "版本更新需停服被下线",
            17 => "超时未进场景被下线",
            18 => "主播死亡场景被下线",
            19 => "主播关播场景被下线",
            20 => "空房间运行超时被下线",
            21 => "游戏房间被强制关闭下线",
            22 => "显示id生成失败",
            23 => "渠道错误",
            24 => "服务器调用api失败",
            25 => "游戏房间创建失败",
            26 => "上场直播关闭失败",
            27 => "真实姓名不合法（需由中文组成）",
            28 => "真实姓名长度不满足要求（字符长度2-10）",
            29 => "身份证号必须为18位",
            30 => "已nppa实名认证，请勿重复操作",
            31 => "nppa实名认证失败",
            32 => "实名认证未开放",
            33 => "实名认证配置错误",
            34 => "游戏房间重启",
            35 => "此账号已掉线或在其他地方登录被挤下线，请重新登录",
            36 => "访问token生成失败",
            37 => "刷新token生成失败",
            38 => "参数解析错误",
            39 => "登录信息为空",
            40 => "年龄不符合",
            41 => "身份证号格式不符合",
            42 => "玩家被封禁",
            43 => "两次输入密码一致",
            44 => "验证码错误",
            45 => "手机号不合法",
            46 => "手机号长度不符合 11位",
            47 => "身份证号已被使用",
            48 => "身份信息错误",
            49 => "客户端MD5不符合",
            50 => "玩家未绑定",
            51 => "玩家未校验",
            52 => "手机号已被绑定",
            53 => "该账号已绑定手机号",
            54 => "服务器名称长度错误",
            55 => "反馈长度错误",
            56 => "反馈限制",
            57 => "玩家信息为空",
            58 => "服务器不存在",
            59 => "绑定推广码超时",
            60 => "已绑定推广码",
            61 => "推广码不合法",
            62 => "游戏服务器不存在",
            63 => "邮件错误",
            64 => "没有交易可以开票",
            65 => "验证码限流",
            66 => "验证码请求频繁",
            67 => "Steam 会话票证校验失败",
            68 => "Steam 会话票证解码失败",
            69 => "Steam 会话票证解码后为空",
            70 => "Steam 会话票证未设置解密 key",
            71 => "Steam 会话票证解密失败",
            72 => "Steam 会话票证 appid 不匹配",
            73 => "Steam 会话票证无效或已过期",
            74 => "注册码错误！",
            75 => "注册码已被使用",
            76 => "本游戏禁止多开！",
            77 => "游戏数据异常！",
            78 => "微信注册未开放",
            79 => "微信配置错误",
            80 => "微信二维码申请失败",
            81 => "该微信号已被注册",
            82 => "微信扫码校验进行中",
            83 => "微信注册校验已过期，请重新扫码",
            84 => "该微信号正在其他注册流程中",
            85 => "另一方玩家数据为空",
            86 => "转服中,该服禁止进入",
            88 => "该手机号不可用",
            89 => "该身份证号不可用",
            _ => $"错误状态({resultCode})",
        };
    }

    /// <summary>
    /// 将 CGI/网络/业务异常转成用户可读中文提示。
    /// </summary>
    public static string FormatException(Exception ex)
    {
        // Checked first so a session-invalidated exception keeps its own message even if it also
        // wraps a transport error; a blank message falls back to the generic re-login prompt.
        if (ex is CgiSessionInvalidatedException sessionEx)
        {
            return string.IsNullOrWhiteSpace(sessionEx.Message)
                ? "登录已失效，请重新登录"
                : sessionEx.Message;
        }

        // Cancellation is checked before the transport walk, so a user cancel never reads as a
        // server fault; an HttpClient timeout is not a user cancel.
        if (ex is OperationCanceledException && !IsTimeout(ex))
            return "操作已取消";

        // Runs before the InvalidOperationException branch, so an InvalidOperationException whose
        // inner exception is, say, an HttpRequestException is reported as a server fault rather
        // than by its own message.
        if (IsTransportFailure(ex))
            return ServerAbnormalMessage;

        if (ex is InvalidOperationException iox)
        {
            var msg = iox.Message;
            if (string.IsNullOrWhiteSpace(msg))
                return "操作失败";

            // Ordinal prefix match: any message beginning with this text, whatever follows, is
            // replaced by the generic server message.
            if (msg.StartsWith("CGI 请求失败", StringComparison.Ordinal))
                return ServerAbnormalMessage;

            // Exact whole-string match; a message with extra text after it falls through and is
            // shown verbatim.
            if (msg == "未配置 Game/Cgi/Url")
                return "请求服务器失败";

            // Any other non-blank InvalidOperationException message is returned to the user
            // unchanged.
            return msg;
        }

        // Every other exception type, such as ArgumentException or NullReferenceException, ends
        // here.
        return ServerAbnormalMessage;
    }

    private static bool IsTransportFailure(Exception ex)
    {
        // Walks the exception and each InnerException in turn, so a failure wrapped at any depth
        // counts; only the single InnerException link is followed, so for an AggregateException
        // just its first inner exception is reached.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is HttpRequestException or System.Net.Sockets.SocketException or IOException or TimeoutException)
                return true;
            // Catches the HttpClient-timeout form of TaskCanceledException, which matches none of
            // the types checked above.
            if (IsTimeout(e))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A TaskCanceledException whose token was not cancelled, or that wraps a TimeoutException as
    /// HttpClient throws it, is taken as an HttpClient timeout, not a user cancel.
    /// </summary>
    private static bool IsTimeout(Exception e) =>
        e is TaskCanceledException tce
        && (!tce.CancellationToken.IsCancellationRequested || tce.InnerException is TimeoutException);
}
