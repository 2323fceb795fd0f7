/*
 * Carries the outcome of an update check: the remote launcher config, the remote and local game
 * and patch versions, and flags for which parts need updating.
 */
using Raptor.Launcher.Core.Models;

namespace Raptor.Launcher.Core.Services;

public sealed class UpdateCheckResult
{
    public required RemoteLauncherConfig Remote { get; init; }
    public required string GameVersion { get; init; }
    public required string PatchVersion { get; init; }
    public required string LocalGameVersion { get; init; }
    public required string LocalPatchVersion { get; init; }
    /// <summary>
    /// The three flags default to false when the initializer leaves them out.
    /// </summary>
    public bool NeedsGameUpdate { get; init; }
    public bool NeedsPatchUpdate { get; init; }
    public bool NeedsLauncherUpdate { get; init; }
    public string? LauncherLatestVersion { get; init; }
    public string? LauncherUrl { get; init; }
}
