/*
 * Opens client WebSockets authenticated with an access token from IAuthService. ConnectAsync first
 * gets a usable auth state, refreshing it when there is no session or the token is close to
 * expiry. It then appends the token to the endpoint's query string, sets an Origin header from the
 * environment options and connects. BuildCookieHeader is separate: it filters cookie snapshots by
 * expiry, scheme, domain and path into one Cookie header value. It and BuildAuthorizedUri are
 * static and hold no state.
 */
using System.Net.WebSockets;
using System.Linq;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Transport;

internal sealed class AuthorizedWebSocketFactory
{
    /// <summary>
    /// A token that expires within 5 seconds of the current time is refreshed before use instead of
    /// being sent.
    /// </summary>
    private static readonly TimeSpan PreemptiveRefreshWindow = TimeSpan.FromSeconds(5);

    private readonly IAuthService _authService;
    private readonly LorrevexEnvironmentOptions _options;

    public AuthorizedWebSocketFactory(
        IAuthService authService,
        LorrevexEnvironmentOptions options)
    {
        _authService = authService;
        _options = options;
    }

    public async ValueTask<ClientWebSocket> ConnectAsync(
        Uri endpoint,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        var authState = await GetValidAuthStateAsync(cancellationToken);
        // The token travels in the URL query rather than in a header; BuildAuthorizedUri gives its
        // exact form.
        var authorizedUri = BuildAuthorizedUri(endpoint, authState.AccessToken);
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Origin", _options.GetWebAppOrigin());
        // On success the caller owns the returned socket and is responsible for closing and
        // disposing it.
        await socket.ConnectAsync(authorizedUri, cancellationToken);
        return socket;
    }

    internal static Uri BuildAuthorizedUri(Uri endpoint, string accessToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        // Escaping stops token characters such as '+', '/' or '=' from changing the query, so
        // 'a+b/c' becomes 'a%2Bb%2Fc'.
        var encodedToken = Uri.EscapeDataString(accessToken);
        var query = endpoint.Query.TrimStart('?');
        var authorizedUrl = string.IsNullOrWhiteSpace(query)
            ? $"{endpoint.GetLeftPart(UriPartial.Path)}?access_token={encodedToken}"
            : $"{endpoint.GetLeftPart(UriPartial.Path)}?{query}&access_token={encodedToken}";
        return new Uri(authorizedUrl, UriKind.Absolute);
    }

    internal static string BuildCookieHeader(
        IEnumerable<AuthCookieSnapshot> cookies,
        Uri endpoint,
        DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(cookies);
        ArgumentNullException.ThrowIfNull(endpoint);

        var pairs = cookies
            .Where(cookie => IsCookieEligible(cookie, endpoint, utcNow))
            .Select(cookie => $"{cookie.Name}={cookie.Value}");
        // Yields name=value pairs in input order joined by '; ', or an empty string when no cookie
        // qualifies.
        return string.Join("; ", pairs);
    }

    private async ValueTask<AuthState> GetValidAuthStateAsync(CancellationToken cancellationToken)
    {
        var currentState = await _authService.GetCurrentStateAsync(cancellationToken);
        // A refresh happens when the current state is unauthenticated or expires within
        // PreemptiveRefreshWindow of the current UTC time.
        if (!currentState.IsAuthenticated ||
            currentState.RequiresRefreshWithin(PreemptiveRefreshWindow, DateTimeOffset.UtcNow))
        {
            currentState = await _authService.RefreshAsync(cancellationToken);
        }

        // The state is checked again after the refresh. If a refresh still leaves no session or a
        // blank token, the call ends in InvalidOperationException before any socket is created.
        if (!currentState.IsAuthenticated ||
            string.IsNullOrWhiteSpace(currentState.AccessToken))
        {
            throw new InvalidOperationException(
                "A valid authenticated session is required before opening a live socket.");
        }

        return currentState;
    }

    private static bool IsCookieEligible(
        AuthCookieSnapshot cookie,
        Uri endpoint,
        DateTimeOffset utcNow)
    {
        if (string.IsNullOrWhiteSpace(cookie.Name) || string.IsNullOrWhiteSpace(cookie.Value))
        {
            return false;
        }

        // A cookie that expires exactly at utcNow already counts as expired, and a cookie with no
        // expiry stays eligible.
        if (cookie.ExpiresUtc is { } expiresUtc && expiresUtc <= utcNow)
        {
            return false;
        }

        // Secure cookies go only to wss endpoints, and any other scheme, ws included, excludes
        // them.
        if (cookie.Secure && !endpoint.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!DomainMatches(cookie.Domain, endpoint.Host))
        {
            return false;
        }

        // A blank cookie path defaults to '/', which is a prefix of every endpoint path.
        var path = string.IsNullOrWhiteSpace(cookie.Path) ? "/" : cookie.Path;
        return endpoint.AbsolutePath.StartsWith(path, StringComparison.OrdinalIgnoreCase);
    }

    private static bool DomainMatches(string cookieDomain, string endpointHost)
    {
        if (string.IsNullOrWhiteSpace(cookieDomain) || string.IsNullOrWhiteSpace(endpointHost))
        {
            return false;
        }

        // A leading dot on the cookie domain is ignored and both sides are lowercased. With domain
        // '.app.test', the hosts 'app.test' and 'api.app.test' match, but 'myapp.test' does not,
        // because the suffix must begin with a dot.
        var normalizedCookieDomain = cookieDomain.Trim().TrimStart('.').ToLowerInvariant();
        var normalizedEndpointHost = endpointHost.Trim().ToLowerInvariant();
        return normalizedEndpointHost.Equals(normalizedCookieDomain, StringComparison.Ordinal) ||
            normalizedEndpointHost.EndsWith(
                "." + normalizedCookieDomain,
                StringComparison.Ordinal);
    }
}
