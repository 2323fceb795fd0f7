/*
 * Checks the launcher's message catalogs and LauncherExceptionClassifier: which error texts get an
 * error-code suffix, how HTTP statuses map to codes, how a fetch failure names resource, status
 * and reason, how a code is picked from tags, inner exceptions and IO results, and when status
 * texts show counters.
 */
using Raptor.Launcher.Core.Models;
using Xunit;

namespace RaptorLauncher.Tests;

public class CatalogTests
{
    /// <summary>
    /// Outside that range the code is appended; arguments are filled in, as with 3 files for
    /// SyncFailed, and an undefined code such as 9999 gets the generic text with its own number.
    /// </summary>
    [Theory]
    // CheckFailed..LauncherSelfUpdateFailed already read as "…失败" and carry no code suffix.
    [InlineData(LauncherErrorCode.CheckFailed, null, "检查更新失败")]
    [InlineData(LauncherErrorCode.LauncherSelfUpdateFailed, null, "启动器自更新失败")]
    [InlineData(LauncherErrorCode.GameStillRunning, null, "游戏仍在运行，请先关闭游戏后再试。（错误码 5003）")]
    [InlineData(LauncherErrorCode.WebViewInitFailed, null, "启动器界面加载失败。（错误码 7001）")]
    [InlineData(LauncherErrorCode.SyncFailed, 3, "同步失败（3 个文件）（错误码 3004）")]
    [InlineData(LauncherErrorCode.ManifestEmpty, null, "清单内容为空。（错误码 2005）")]
    [InlineData((LauncherErrorCode)9999, null, "发生未知错误，请稍后重试。（错误码 9999）")]
    public void ErrorFormat_AddsCodeSuffixOutsideTheFailedRange(LauncherErrorCode code, object? arg, string expected) =>
        Assert.Equal(expected, LauncherErrorCatalog.Format(code, arg is null ? [] : [arg]));

    /// <summary>
    /// 502 maps to HttpServerError but 501 to HttpOther; a null status, meaning no response at all,
    /// gives NetworkError.
    /// </summary>
    [Theory]
    [InlineData(404, LauncherErrorCode.HttpNotFound)]
    [InlineData(403, LauncherErrorCode.HttpForbidden)]
    [InlineData(401, LauncherErrorCode.HttpUnauthorized)]
    [InlineData(502, LauncherErrorCode.HttpServerError)]
    [InlineData(501, LauncherErrorCode.HttpOther)]
    [InlineData(null, LauncherErrorCode.NetworkError)]
    public void FromHttpStatus_MapsStatusToCode(int? status, LauncherErrorCode expected) =>
        Assert.Equal(expected, LauncherErrorCatalog.FromHttpStatus(status));

    /// <summary>
    /// A non-blank reason follows the status, a blank one such as " " is dropped, and a null status
    /// switches to the network-error wording and code.
    /// </summary>
    [Theory]
    [InlineData(404, "Not Found", "获取清单失败（HTTP 404 Not Found）。请求的内容不存在。（错误码 1001）")]
    [InlineData(503, " ", "获取清单失败（HTTP 503）。远端服务异常，请稍后重试。（错误码 1004）")]
    [InlineData(null, null, "获取清单失败（网络错误）。网络异常，请检查网络后重试。（错误码 1006）")]
    public void HttpFetch_NamesResourceStatusAndCode(int? status, string? reason, string expected) =>
        Assert.Equal(expected, LauncherErrorCatalog.HttpFetch("清单", status, reason));

    /// <summary>
    /// IOException HResults that Classify turns into DiskFull and FileLocked in the cases below.
    /// </summary>
    private const int HrDiskFull = unchecked((int)0x80070070), HrSharingViolation = unchecked((int)0x80070020);

    /// <summary>
    /// Puts an arbitrary value under Data["LauncherErrorCode"]; the case using it passes 12345,
    /// which is no defined code.
    /// </summary>
    private static Exception Tagged(Exception ex, object tag)
    {
        ex.Data["LauncherErrorCode"] = tag;
        return ex;
    }

    /// <summary>
    /// A tagged exception gives its own code even when nested two levels deep in plain exceptions;
    /// nested aggregates are searched; an untagged exception that isn't IO-related, and null, give
    /// null.
    /// </summary>
    public static TheoryData<Exception?, LauncherErrorCode?> ClassifyCases => new()
    {
        { LauncherErrorCatalog.Exception(LauncherErrorCode.GameStillRunning), LauncherErrorCode.GameStillRunning },
        { new Exception("outer", new Exception("mid", LauncherErrorCatalog.Exception(LauncherErrorCode.LaunchFailed))), LauncherErrorCode.LaunchFailed },
        // The first inner that classifies decides, before the aggregate's own tag.
        { LauncherErrorCatalog.Aggregate(LauncherErrorCode.SyncFailed, [new Exception("plain"), new IOException("full", HrDiskFull)], 2), LauncherErrorCode.DiskFull },
        { new AggregateException(new Exception("plain"), new AggregateException(new IOException("locked", HrSharingViolation))), LauncherErrorCode.FileLocked },
        { new IOException("plain"), LauncherErrorCode.LocalIoError },
        // An undefined tag is ignored and the type decides.
        { Tagged(new IOException("tagged"), 12345), LauncherErrorCode.LocalIoError },
        { new UnauthorizedAccessException(), LauncherErrorCode.AccessDenied },
        { new InvalidOperationException("no io"), null },
        { null, null },
    };

    [Theory]
    [MemberData(nameof(ClassifyCases))]
    public void Classify_ReadsTagsInnerChainsAndIoResults(Exception? ex, LauncherErrorCode? expected) =>
        Assert.Equal(expected, LauncherExceptionClassifier.Classify(ex));

    [Theory]
    [InlineData(LauncherStatusCode.VerifyingGameFiles, 3, 10, "正在校验本地游戏文件... 3/10")]
    [InlineData(LauncherStatusCode.VerifyingPatchFiles, 3, null, "正在校验本地资源文件...")]
    [InlineData(LauncherStatusCode.MigrationWorking, 5, 8, "正在迁移旧资源... 5 / 8")]
    [InlineData(LauncherStatusCode.MigrationFailed, null, null, "迁移失败（将改为在线下载）（错误码 7002）")]
    [InlineData((LauncherStatusCode)999, "raw", null, "raw")]
    public void StatusFormat_ShowsCountersOnlyWithBothArgs(LauncherStatusCode code, object? a, object? b, string expected)
    {
        // Both values give two arguments, only the first gives one, none gives an empty array;
        // counters appear only with two, as the VerifyingPatchFiles case shows, and the undefined
        // code 999 shows its single argument as-is.
        object?[] args = b is not null ? [a, b] : a is not null ? [a] : [];
        Assert.Equal(expected, LauncherStatusCatalog.Format(code, args));
    }
}
