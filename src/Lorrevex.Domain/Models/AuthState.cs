/*
 * Immutable sign-in state holding tokens, expiry and user.
 */
namespace Lorrevex.Domain.Models;

public sealed record AuthState
{
    public bool IsAuthenticated { get; init; }

    public string? AccessToken { get; init; }

    public string? RefreshToken { get; init; }

    public DateTimeOffset? ExpiresAtUtc { get; init; }

    public CurrentUser? User { get; init; }

    /// <summary>
    /// True when expiry minus now is at most the window, including already-expired tokens; e.g. 4
    /// minutes left with a 5-minute window gives true. Unauthenticated or no expiry gives false.
    /// </summary>
    public bool RequiresRefreshWithin(TimeSpan window, DateTimeOffset utcNow)
    {
        if (!IsAuthenticated || ExpiresAtUtc is null)
        {
            return false;
        }

        return ExpiresAtUtc.Value - utcNow <= window;
    }
}
