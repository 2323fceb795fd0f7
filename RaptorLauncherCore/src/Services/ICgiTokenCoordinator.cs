namespace Raptor.Launcher.Core.Services;

/// <summary>
/// What CgiClient asks of the signed-in session: a fresh access token after a 498, and the end of
/// the session after a 499 or a token-carrying 404. AuthService implements it.
/// </summary>
public interface ICgiTokenCoordinator
{
    /// <summary>The new access token, or null/empty when the session can't be refreshed.</summary>
    Task<string?> TryRefreshAccessTokenAsync(CancellationToken ct);

    void InvalidateSession(CgiSessionInvalidReason reason);
}
