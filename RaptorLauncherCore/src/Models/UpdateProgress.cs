/*
 * Immutable snapshot of one moment in an update run. It combines transfer progress, version
 * comparison, launcher-update details and the RemoteLauncherConfig they came from. Its properties
 * are init-only, so each report is a new instance.
 */
namespace Raptor.Launcher.Core.Models;

public sealed class UpdateProgress
{
    public UpdateStage Stage { get; init; }
    /// <summary>
    /// Percent is stored as given; nothing here derives it from the byte counts or limits its
    /// range.
    /// </summary>
    public double Percent { get; init; }
    public long BytesCompleted { get; init; }
    public long BytesTotal { get; init; }
    public double SpeedBytesPerSecond { get; init; }
    public string Text { get; init; } = "";
    public string? Error { get; init; }
    public string? LocalGameVersion { get; init; }
    public string? RemoteGameVersion { get; init; }
    public string? LocalPatchVersion { get; init; }
    public string? RemotePatchVersion { get; init; }
    public bool NeedsUpdate { get; init; }
    public bool NeedsLauncherUpdate { get; init; }
    public string? LauncherLatestVersion { get; init; }
    public string? LauncherUrl { get; init; }
    public RemoteLauncherConfig? RemoteConfig { get; init; }
}
