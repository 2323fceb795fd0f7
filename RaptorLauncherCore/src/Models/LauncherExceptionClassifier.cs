namespace Raptor.Launcher.Core.Models;

/// <summary>
/// 将常见异常（IO、磁盘满、权限等）分类为 <see cref="LauncherErrorCode"/>。
/// </summary>
public static class LauncherExceptionClassifier {
    /// <summary>
    /// Windows HRESULTs in the 0x8007 range; unchecked keeps the sign bit so they compare equal to
    /// Exception.HResult.
    /// </summary>
    private const int HrDiskFull = unchecked((int)0x80070070);
    private const int HrAccessDenied = unchecked((int)0x80070005);
    private const int HrSharingViolation = unchecked((int)0x80070020);
    private const int HrPathTooLong = unchecked((int)0x800700CE);

    /// <summary>
    /// 从异常链中解析业务错误码。
    /// 优先级：AggregateException → 逐 inner；每个节点优先读 <see cref="Exception.Data"/> 的
    /// "LauncherErrorCode"（由 <see cref="LauncherErrorCatalog.Exception"/> / Aggregate 设置）；
    /// 未标记再按 IO 类型 / HResult 分类。
    /// </summary>
    public static LauncherErrorCode? Classify(Exception? ex) {
        // Null input has no code; callers must handle a null return.
        if (ex is null) return null;

        if (ex is AggregateException agg) {
            // Flatten unwraps nested aggregates; the first inner that classifies wins, so inner
            // order sets the result. When none does, the aggregate's own tag is read below.
            foreach (var inner in agg.Flatten().InnerExceptions) {
                var c = Classify(inner);
                if (c.HasValue) return c;
            }
        }

        // Walks the InnerException chain; the outermost tagged or recognizable exception decides
        // the code.
        for (var e = ex; e is not null; e = e.InnerException) {
            // A tag that is not an int, or not a defined enum value, is ignored and falls through
            // to type/HResult checks.
            if (e.Data["LauncherErrorCode"] is int code
                && Enum.IsDefined(typeof(LauncherErrorCode), code))
                return (LauncherErrorCode)code;

            var hit = ClassifySingle(e);
            if (hit.HasValue) return hit;
        }

        return null;
    }

    /// <summary>
    /// Type checks come first; any other IOException still yields LocalIoError, while non-IO
    /// exceptions with unknown HResults give null.
    /// </summary>
    private static LauncherErrorCode? ClassifySingle(Exception ex) => ex switch {
        UnauthorizedAccessException => LauncherErrorCode.AccessDenied,
        PathTooLongException => LauncherErrorCode.PathTooLong,
        IOException io => io.HResult switch {
            HrDiskFull => LauncherErrorCode.DiskFull,
            HrAccessDenied => LauncherErrorCode.AccessDenied,
            HrSharingViolation => LauncherErrorCode.FileLocked,
            HrPathTooLong => LauncherErrorCode.PathTooLong,
            _ => LauncherErrorCode.LocalIoError
        },
        _ => ex.HResult switch {
            HrDiskFull => LauncherErrorCode.DiskFull,
            HrAccessDenied => LauncherErrorCode.AccessDenied,
            HrSharingViolation => LauncherErrorCode.FileLocked,
            HrPathTooLong => LauncherErrorCode.PathTooLong,
            _ => null
        }
    };

    /// <summary>将本地 IO/权限异常转换为带错误码的用户文案异常；无法分类时原样返回。</summary>
    public static Exception WrapIfClassified(Exception ex) {
        // Exceptions that already carry a code are re-wrapped too, with the same code and the
        // original kept as inner.
        var code = Classify(ex);
        if (code is null)
            return ex;

        return new InvalidOperationException(LauncherErrorCatalog.Format(code.Value), ex) {
            Data = { ["LauncherErrorCode"] = (int)code.Value }
        };
    }
}
