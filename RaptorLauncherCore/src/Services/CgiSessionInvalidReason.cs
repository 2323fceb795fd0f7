namespace Raptor.Launcher.Core.Services;

/// <summary>Why the CGI server no longer accepts the session (see CgiAuthMessages).</summary>
public enum CgiSessionInvalidReason
{
    Unknown,
    Kicked,
    RefreshTokenExpired,
    BlackHole
}
