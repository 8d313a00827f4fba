/*
 * Authentication contract in which every sign-in route (email and password, Google, Microsoft or
 * Apple tokens, a desktop auth code with state, or imported browser cookies) returns the resulting
 * AuthState, alongside refresh, sign-out and current-user lookup. State changes are also published
 * through StateChanged, so callers can either use the returned value or subscribe.
 */
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface IAuthService
{
    ValueTask<AuthState> GetCurrentStateAsync(CancellationToken cancellationToken = default);

    ValueTask<AuthState> SignInWithEmailPasswordAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default);

    ValueTask<AuthState> SignInWithGoogleIdTokenAsync(
        string idToken,
        CancellationToken cancellationToken = default);

    ValueTask<AuthState> ExchangeDesktopAuthCodeAsync(
        string code,
        string state,
        CancellationToken cancellationToken = default);

    ValueTask<AuthState> SignInWithMicrosoftIdTokenAsync(
        string idToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the ID token is required; the authorization code, nonce, state, name parts and email
    /// are optional and default to null.
    /// </summary>
    ValueTask<AuthState> SignInWithAppleTokenAsync(
        string idToken,
        string? authorizationCode = null,
        string? nonce = null,
        string? state = null,
        string? firstName = null,
        string? lastName = null,
        string? email = null,
        CancellationToken cancellationToken = default);

    ValueTask<AuthState> ImportBrowserCookiesAndRefreshAsync(
        IReadOnlyCollection<AuthCookieSnapshot> cookies,
        CancellationToken cancellationToken = default);

    ValueTask<AuthState> RefreshAsync(CancellationToken cancellationToken = default);

    ValueTask<CurrentUser?> GetCurrentUserAsync(CancellationToken cancellationToken = default);

    ValueTask SignOutAsync(CancellationToken cancellationToken = default);

    event EventHandler<AuthState>? StateChanged;
}
