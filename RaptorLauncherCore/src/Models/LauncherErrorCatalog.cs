/*
 * Turns LauncherErrorCode values into Chinese user text and builds exceptions tagged with the
 * code. Format picks a message, fills placeholders from args through the local Arg helper, and
 * adds the "（错误码 N）" suffix through WithCode. HttpFetch maps an HTTP status through FromHttpStatus
 * and FormatBody to build fetch-failure text, and HttpFetchLogDetail adds the URL and a detail
 * line to that text. Exception and Aggregate put the numeric code in Data under
 * "LauncherErrorCode", where LauncherExceptionClassifier reads it back.
 */
namespace Raptor.Launcher.Core.Models;

/// <summary>
/// 错误码 → 中文用户文案。UI、日志应统一使用 <see cref="Format(LauncherErrorCode, object?[])"/>。
/// </summary>
public static class LauncherErrorCatalog {
    /// <summary>
    /// Worked examples: ManifestEmpty with args ("游戏清单") gives "游戏清单内容为空。（错误码 N）". With no args it
    /// falls back to "清单内容为空。". SyncFailed with args (3) gives "同步失败（3 个文件）（错误码 N）". With no args
    /// the count is empty: "同步失败（ 个文件）".
    /// </summary>
    public static string Format(LauncherErrorCode code, params object?[] args) {
        // Any code without its own arm, including an undefined numeric value cast to the enum,
        // gets the generic "unknown error" text.
        var text = code switch {
            LauncherErrorCode.HttpNotFound => "请求的内容不存在。",
            LauncherErrorCode.HttpForbidden => "无权访问该资源。",
            LauncherErrorCode.HttpUnauthorized => "未授权，请检查访问权限。",
            LauncherErrorCode.HttpServerError => "远端服务异常，请稍后重试。",
            LauncherErrorCode.HttpOther => "请求失败，请稍后重试。",
            LauncherErrorCode.NetworkError => "网络异常，请检查网络后重试。",
            LauncherErrorCode.RemoteConfigEmpty => "启动器远程配置内容为空。",
            LauncherErrorCode.RemoteConfigMissingGameVersion => "远程配置缺少必要的版本信息。",
            LauncherErrorCode.MissingLauncherUrl => "远程配置不完整，无法下载启动器安装包。",
            LauncherErrorCode.RemoteConfigMissingGameUrl => "远程配置缺少游戏包地址。",
            LauncherErrorCode.ManifestEmpty => Arg(0, "清单") + "内容为空。",
            LauncherErrorCode.ManifestMd5Mismatch => Arg(0, "清单") + "校验失败，已拒绝落盘。",
            LauncherErrorCode.ManifestDbFormatInvalid => "资源清单格式错误。",
            LauncherErrorCode.ManifestDbSizeInvalid => "资源清单数据无效。",
            LauncherErrorCode.ManifestDbEmpty => "资源清单为空或无可同步文件。",
            LauncherErrorCode.DownloadFailed => "下载失败，请稍后重试。",
            LauncherErrorCode.DownloadMd5Mismatch => "下载文件校验失败，请重试。",
            LauncherErrorCode.DownloadSizeMismatch => "下载文件大小不符，请重试。",
            LauncherErrorCode.SyncFailed => "同步失败（" + Arg(0) + " 个文件）",
            LauncherErrorCode.DiskFull => "磁盘空间不足，请清理空间后重试。",
            LauncherErrorCode.AccessDenied => "无法写入游戏目录，请检查权限或以管理员身份运行。",
            LauncherErrorCode.PathTooLong => "安装路径过长，请将游戏安装到较短的路径（如 D:\\Raptor）。",
            LauncherErrorCode.FileLocked => "文件被占用，请关闭游戏或相关程序后重试。",
            LauncherErrorCode.LocalIoError => "本地文件读写失败，请稍后重试。",
            LauncherErrorCode.GameExeNotFound => "游戏可执行文件不存在",
            LauncherErrorCode.GameStartFailed => "无法启动游戏进程",
            LauncherErrorCode.GameStillRunning => "游戏仍在运行，请先关闭游戏后再试。",
            LauncherErrorCode.CheckFailed => "检查更新失败",
            LauncherErrorCode.UpdateFailed => "更新失败",
            LauncherErrorCode.RepairFailed => "修复失败",
            LauncherErrorCode.LaunchFailed => "启动失败",
            LauncherErrorCode.LauncherSelfUpdateFailed => "启动器自更新失败",
            LauncherErrorCode.WebViewInitFailed => "启动器界面加载失败。",
            LauncherErrorCode.MigrationFailed => "迁移失败（将改为在线下载）",
            _ => "发生未知错误，请稍后重试。"
        };

        // 已自带「…失败」总述，尾部不再追加「（错误码 N）」
        if (code is >= LauncherErrorCode.CheckFailed and <= LauncherErrorCode.LauncherSelfUpdateFailed)
            return text.TrimEnd();
        // Every code whose numeric value falls outside the CheckFailed..LauncherSelfUpdateFailed
        // range, inclusive, gets the code suffix. Codes inside that range return their bare
        // summary text.
        return WithCode(code, text);

        // Gives the fallback when the index is past the end of args, when the element is null, or
        // when its ToString returns null. The default fallback is "", so an absent argument leaves
        // a gap in the text and does not throw.
        string? Arg(int i, string? fallback = "") =>
            i >= args.Length || args[i] is null ? fallback : args[i]!.ToString() ?? fallback;
    }

    /// <summary>在文案末尾附加「（错误码 N）」。</summary>
    public static string WithCode(LauncherErrorCode code, string? text) {
        // Null text becomes "", so the result is just "（错误码 N）". Trailing whitespace is removed so
        // the suffix sits directly after the message.
        var trimmed = (text ?? "").TrimEnd();
        return $"{trimmed}（错误码 {(int)code}）";
    }

    /// <summary>将 HTTP 状态码映射为错误码。</summary>
    public static LauncherErrorCode FromHttpStatus(int? statusCode) {
        // A missing status means no HTTP response was received, so it is reported as a network
        // failure and not as an HTTP error.
        if (!statusCode.HasValue)
            return LauncherErrorCode.NetworkError;
        // Only 500, 502, 503 and 504 count as server errors. Any other status, such as 501, 400 or
        // a 2xx, maps to HttpOther.
        return statusCode.Value switch {
            404 => LauncherErrorCode.HttpNotFound,
            403 => LauncherErrorCode.HttpForbidden,
            401 => LauncherErrorCode.HttpUnauthorized,
            500 or 502 or 503 or 504 => LauncherErrorCode.HttpServerError,
            _ => LauncherErrorCode.HttpOther
        };
    }

    /// <summary>
    /// Example: ("远程配置", 404, "Not Found") gives "获取远程配置失败（HTTP 404 Not Found）。请求的内容不存在。（错误码 N）"
    /// with N taken from HttpNotFound. A null status gives "获取远程配置失败（网络错误）。网络异常，请检查网络后重试。" with
    /// NetworkError's number.
    /// </summary>
    public static string HttpFetch(string resourceLabel, int? statusCode, string? reasonPhrase = null) {
        var code = FromHttpStatus(statusCode);
        var body = FormatBody(code);
        string text;
        if (statusCode.HasValue) {
            // A blank reason phrase is left out entirely, so no stray space appears before the
            // closing bracket.
            var reason = string.IsNullOrWhiteSpace(reasonPhrase) ? "" : " " + reasonPhrase;
            text = $"获取{resourceLabel}失败（HTTP {statusCode.Value}{reason}）。{body}";
        }
        else {
            text = "获取" + resourceLabel + "失败（网络错误）。" + body;
        }

        return WithCode(code, text);
    }

    /// <summary>
    /// 日志明细：用户文案 + 请求地址 + 响应片段。
    /// </summary>
    public static string HttpFetchLogDetail(string resourceLabel, string url,
        int? statusCode, string? reasonPhrase = null, string? detail = null) {
        // The first line already contains the status, the body text and the code suffix. The URL
        // always follows as the second line.
        var lines = new List<string> {
            HttpFetch(resourceLabel, statusCode, reasonPhrase),
            "地址：" + url
        };
        // A blank detail adds no line. Otherwise the detail is trimmed, and all lines are joined
        // with a bare "\n" whatever the platform.
        if (!string.IsNullOrWhiteSpace(detail))
            lines.Add(detail.Trim());
        return string.Join("\n", lines);
    }

    /// <summary>创建带错误码的用户文案异常；可经 <see cref="LauncherExceptionClassifier"/> 回溯错误码。</summary>
    public static InvalidOperationException Exception(LauncherErrorCode code, params object?[] args) =>
        new InvalidOperationException(Format(code, args)) {
            Data = { ["LauncherErrorCode"] = (int)code }
        };

    /// <summary>聚合异常（多文件下载/同步），附带错误码。</summary>
    public static AggregateException Aggregate(LauncherErrorCode code, IEnumerable<Exception> inners,
        params object?[] args) =>
        new AggregateException(Format(code, args), inners) {
            Data = { ["LauncherErrorCode"] = (int)code }
        };

    /// <summary>
    /// FromHttpStatus returns only the six HTTP and network codes listed here, so the generic
    /// fallback arm is never reached through HttpFetch. These texts repeat Format's wording but
    /// carry no code suffix, because HttpFetch adds the suffix once at the end.
    /// </summary>
    private static string FormatBody(LauncherErrorCode code) =>
        code switch {
            LauncherErrorCode.HttpNotFound => "请求的内容不存在。",
            LauncherErrorCode.HttpForbidden => "无权访问该资源。",
            LauncherErrorCode.HttpUnauthorized => "未授权，请检查访问权限。",
            LauncherErrorCode.HttpServerError => "远端服务异常，请稍后重试。",
            LauncherErrorCode.HttpOther => "请求失败，请稍后重试。",
            LauncherErrorCode.NetworkError => "网络异常，请检查网络后重试。",
            _ => "请稍后重试。"
        };
}
