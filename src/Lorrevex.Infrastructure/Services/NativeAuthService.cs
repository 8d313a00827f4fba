/*
 * Keeps a signed-in session with the configured API origin, using a shared cookie jar, a bearer
 * access token and a refresh token at the same time. Sign-in methods post credentials without a
 * bearer header and turn failures into exceptions. On success they save the cookie jar, then build
 * a new AuthState from the token payload plus a /api/auth/me lookup. Every path that reads or
 * changes state first takes a one-slot semaphore and loads saved cookies and saved auth state
 * once. Each state change is written to or cleared from the auth-state store and raised through
 * StateChanged. Sign-out clears local state first, then notifies the server in the background
 * through a separate HTTP client.
 */
namespace Lorrevex.Infrastructure.Services;

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Auth;
using Lorrevex.Infrastructure.Configuration;

/// <summary>
/// Owns its HttpClient, handler and semaphore, and releases them in Dispose; the stores and options
/// are passed in and are not disposed here.
/// </summary>
internal sealed class NativeAuthService : IAuthService, IDisposable
{
    #region Private Members

    /// <summary>
    /// Margin passed to AuthState.RequiresRefreshWithin together with the current UTC time when
    /// deciding whether to refresh before use.
    /// </summary>
    private static readonly TimeSpan PreemptiveRefreshWindow = TimeSpan.FromSeconds(5); 
    /// <summary>
    /// Absolute origin built from the options. It is the client's base address and the URI used to
    /// load, save, list and expire cookies.
    /// </summary>
    private readonly Uri _apiOriginUri;
    /// <summary>
    /// The handler uses this same container, so cookies set by any response are sent again
    /// automatically. The class also reads and expires them directly.
    /// </summary>
    private readonly CookieContainer _cookieContainer;
    private readonly HttpClient _httpClient;
    private readonly PersistedCookieStore _cookieStore;
    private readonly PersistedAuthStateStore _authStateStore;
    private readonly LorrevexEnvironmentOptions _options;
    private readonly ILogger<NativeAuthService> _logger;
    /// <summary>
    /// One-slot semaphore that serializes the lazy load, refreshes and state changes. SemaphoreSlim
    /// is not reentrant, so code that holds it calls RefreshCoreAsync rather than RefreshAsync.
    /// Calling RefreshAsync there would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after a successful first load and never reset, so the stores are read at most once
    /// per instance. If a load throws, the next call tries again.
    /// </summary>
    private bool _cookiesLoaded;
    /// <summary>
    /// Starts as a default (signed-out) AuthState. It is replaced only by UpdateState or by
    /// adopting saved state in EnsurePersistedAuthLoaded.
    /// </summary>
    private AuthState _state = new();
    private bool _disposed;

    # region Serializer
    /// <summary>
    /// Shared by request bodies and response parsing. Case-insensitive matching lets response keys
    /// differ in casing from the JsonPropertyName values.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    #endregion


    /// <summary>
    /// The same Google token is sent under both the "credential" and the "idToken" keys.
    /// </summary>
    private sealed class GoogleAuthRequest
    {
        [JsonPropertyName("credential")]
        public string Credential { get; init; } = string.Empty;

        [JsonPropertyName("idToken")]
        public string IdToken { get; init; } = string.Empty;
    }

    private sealed class EmailLoginRequest
    {
        [JsonPropertyName("email")]
        public string Email { get; init; } = string.Empty;

        [JsonPropertyName("password")]
        public string Password { get; init; } = string.Empty;
    }

    private sealed class DesktopAuthCodeExchangeRequest
    {
        [JsonPropertyName("code")]
        public string Code { get; init; } = string.Empty;

        [JsonPropertyName("state")]
        public string State { get; init; } = string.Empty;
    }

    private sealed class MicrosoftAuthRequest
    {
        [JsonPropertyName("idToken")]
        public string IdToken { get; init; } = string.Empty;
    }

    /// <summary>
    /// Optional members left null are written as JSON nulls. User is filled in by
    /// SignInWithAppleTokenAsync only when a name or email was supplied.
    /// </summary>
    private sealed class AppleAuthRequest
    {
        [JsonPropertyName("idToken")]
        public string IdToken { get; init; } = string.Empty;

        [JsonPropertyName("authorizationCode")]
        public string? AuthorizationCode { get; init; }

        [JsonPropertyName("nonce")]
        public string? Nonce { get; init; }

        [JsonPropertyName("state")]
        public string? State { get; init; }

        [JsonPropertyName("user")]
        public AppleAuthUser? User { get; init; }
    }

    private sealed class AppleAuthUser
    {
        [JsonPropertyName("name")]
        public AppleAuthUserName? Name { get; init; }

        [JsonPropertyName("email")]
        public string? Email { get; init; }
    }

    private sealed class AppleAuthUserName
    {
        [JsonPropertyName("firstName")]
        public string? FirstName { get; init; }

        [JsonPropertyName("lastName")]
        public string? LastName { get; init; }
    }

    /// <summary>
    /// Body with a snake_case key, used both for session refresh and for logout.
    /// </summary>
    private sealed class RefreshSessionRequest
    {
        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; init; } = string.Empty;
    }

    /// <summary>
    /// Each snake_case alias reads and writes the same value as its camelCase twin, so a response
    /// using either spelling fills AccessToken, RefreshToken and ExpiresAt. If both spellings
    /// appear, the one read later wins.
    /// </summary>
    private sealed class AuthTokenResponse
    {
        [JsonPropertyName("accessToken")]
        public string? AccessToken { get; init; }

        [JsonPropertyName("access_token")]
        public string? AccessTokenSnake { get => AccessToken; init => AccessToken = value; }

        [JsonPropertyName("refreshToken")]
        public string? RefreshToken { get; init; }

        [JsonPropertyName("refresh_token")]
        public string? RefreshTokenSnake { get => RefreshToken; init => RefreshToken = value; }

        [JsonPropertyName("expiresAt")]
        public DateTimeOffset? ExpiresAt { get; init; }

        [JsonPropertyName("expires_at")]
        public DateTimeOffset? ExpiresAtSnake { get => ExpiresAt; init => ExpiresAt = value; }

        [JsonPropertyName("user")]
        public CurrentUserResponse? User { get; init; }
    }

    /// <summary>
    /// Collects the error fields of several common error-body shapes so that EnsureAuthSuccessAsync
    /// can pick a message and detect an MFA code.
    /// </summary>
    private sealed class AuthErrorResponse
    {
        [JsonPropertyName("code")]
        public string? Code { get; init; }

        [JsonPropertyName("error")]
        public string? Error { get; init; }

        [JsonPropertyName("error_description")]
        public string? ErrorDescription { get; init; }

        [JsonPropertyName("message")]
        public string? MessageValue { get; init; }

        [JsonPropertyName("detail")]
        public string? Detail { get; init; }

        [JsonPropertyName("title")]
        public string? Title { get; init; }

        /// <summary>
        /// Not a deserialization target. It returns the first non-blank field in the listed
        /// priority. For example, {"code":"X","message":"Bad"} gives "Bad", and a body with only
        /// "code" gives that code.
        /// </summary>
        [JsonIgnore]
        public string? Message => FirstNonEmpty(ErrorDescription, MessageValue, Detail, Error, Title, Code);

        private static string? FirstNonEmpty(params string?[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }
    }

    /// <summary>
    /// The aliases funnel into three values. "name", "display_name" and "displayName" fill
    /// DisplayName. "avatarUrl", "avatar_url", "picture" and "photoUrl" fill AvatarUrl.
    /// "isSuperAdmin" and "superAdmin" fill IsSuperAdmin.
    /// </summary>
    private sealed class CurrentUserResponse
    {
        [JsonPropertyName("id")]
        public string? Id { get; init; }

        [JsonPropertyName("email")]
        public string? Email { get; init; }

        [JsonPropertyName("name")]
        public string? DisplayName { get; init; }

        [JsonPropertyName("display_name")]
        public string? DisplayNameSnake { get => DisplayName; init => DisplayName = value; }

        [JsonPropertyName("avatarUrl")]
        public string? AvatarUrl { get; init; }

        [JsonPropertyName("avatar_url")]
        public string? AvatarUrlSnake { get => AvatarUrl; init => AvatarUrl = value; }

        [JsonPropertyName("picture")]
        public string? Picture { get => AvatarUrl; init => AvatarUrl = value; }

        [JsonPropertyName("photoUrl")]
        public string? PhotoUrl { get => AvatarUrl; init => AvatarUrl = value; }

        [JsonPropertyName("displayName")]
        public string? AlternateDisplayName { get => DisplayName; init => DisplayName = value; }

        [JsonPropertyName("newbie")]
        public bool Newbie { get; init; }

        [JsonPropertyName("isSuperAdmin")]
        public bool IsSuperAdmin { get; init; }

        [JsonPropertyName("superAdmin")]
        public bool SuperAdmin { get => IsSuperAdmin; init => IsSuperAdmin = value; }

        [JsonPropertyName("partner")]
        public bool Partner { get; init; }

        /// <summary>
        /// A missing id or email becomes an empty string. Display name and avatar stay null when
        /// absent, and flags that were absent are false.
        /// </summary>
        public CurrentUser ToCurrentUser()
        {
            return new CurrentUser
            {
                AvatarUrl = AvatarUrl,
                DisplayName = DisplayName,
                Email = Email ?? string.Empty,
                Id = Id ?? string.Empty,
                IsNewbie = Newbie,
                IsSuperAdmin = IsSuperAdmin,
                IsPartner = Partner
            };
        }
    }

    #endregion


    #region Constructors

    /// <summary>
    /// Nothing is read from disk here; loading waits until the first gated call. The Uri
    /// constructor throws if ApiOrigin is not a valid absolute URI.
    /// </summary>
    public NativeAuthService(
        PersistedCookieStore cookieStore,
        PersistedAuthStateStore authStateStore,
        LorrevexEnvironmentOptions options,
        ILogger<NativeAuthService> logger)
    {
        _cookieStore = cookieStore;
        _authStateStore = authStateStore;
        _options = options;
        _logger = logger;
        _apiOriginUri = new Uri(_options.ApiOrigin, UriKind.Absolute);
        _cookieContainer = new CookieContainer();

        // Follows redirects, decompresses gzip and deflate, and attaches the shared cookie
        // container to every request.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            CookieContainer = _cookieContainer,
            UseCookies = true
        };

        // When the 30-second timeout expires, HttpClient throws an OperationCanceledException
        // whose token is not the caller's. GetCurrentStateAsync and SendServerLogoutAsync filter
        // on that difference.
        _httpClient = new HttpClient(handler)
        {
            BaseAddress = _apiOriginUri,
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    #endregion


    #region Events

    /// <summary>
    /// Raised synchronously from UpdateState, and every call to UpdateState happens while _gate is
    /// held. A handler that blocks on a gated method of this service would therefore never return.
    /// </summary>
    public event EventHandler<AuthState>? StateChanged;

    #endregion


    #region Methods

    /// <summary>
    /// Gets the current authentication state and refreshes it if needed.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The current authentication state.</returns>
    /// <remarks>
    /// This method is safe to call during startup to determine whether the user should see
    /// the equalizer or the login window.
    /// </remarks>
    public async ValueTask<AuthState> GetCurrentStateAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureCookiesLoaded();
            // Refreshes when the current state asks for a refresh within the window. It also
            // refreshes when not signed in but auth cookies are present, for example a session
            // that survives only as saved cookies.
            if (_state.RequiresRefreshWithin(PreemptiveRefreshWindow, DateTimeOffset.UtcNow) ||
                (!_state.IsAuthenticated && HasAnyPersistedCookies()))
            {
                try
                {
                    return await RefreshCoreAsync(cancellationToken);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning("Saved authentication session refresh timed out during startup.");
                    return _state;
                }
                catch (HttpRequestException exception)
                {
                    _logger.LogWarning(exception, "Saved authentication session could not be refreshed during startup.");
                    return _state;
                }
            }

            return _state;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Authenticates using an email address and password.
    /// </summary>
    /// <param name="email">The account email address.</param>
    /// <param name="password">The account password.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The authentication state returned by the auth service.</returns>
    /// <remarks>
    /// This method is used by the native login window to establish a WebApi session before the
    /// equalizer window is shown.
    /// </remarks>
    public async ValueTask<AuthState> SignInWithEmailPasswordAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        // Both values must be non-blank. The email is trimmed before sending; the password is sent
        // exactly as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureCookiesLoaded();
            using var response = await SendAnonymousAsync(
                HttpMethod.Post,
                "/api/auth/email/login",
                new EmailLoginRequest
                {
                    Email = email.Trim(),
                    Password = password
                },
                cancellationToken);

            // Cookies are saved only after a success status, and the body is read after that. A
            // rejected login therefore throws before anything is written to the cookie store.
            await EnsureAuthSuccessAsync(response, cancellationToken);
            PersistCookies();
            return await UpdateStateFromAuthResponseAsync(response, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Authenticates using a Google ID token.
    /// </summary>
    /// <param name="idToken">The Google ID token to exchange with the auth service.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The authentication state returned by the auth service.</returns>
    /// <remarks>
    /// This method is used when the desktop shell receives a Google sign-in payload from the login
    /// window and needs to establish a server session.
    /// </remarks>
    public async ValueTask<AuthState> SignInWithGoogleIdTokenAsync(
        string idToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idToken);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureCookiesLoaded();
            using var response = await SendAnonymousAsync(
                HttpMethod.Post,
                "/api/auth/google",
                new GoogleAuthRequest
                {
                    Credential = idToken,
                    IdToken = idToken
                },
                cancellationToken);

            await EnsureAuthSuccessAsync(response, cancellationToken);
            PersistCookies();
            return await UpdateStateFromAuthResponseAsync(response, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Exchanges a native auth code for a WebApi session.
    /// </summary>
    /// <param name="code">The native auth code returned to the desktop callback.</param>
    /// <param name="state">The opaque callback state to validate.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The authentication state returned by the auth service.</returns>
    /// <remarks>
    /// This method is used after browser-based sign-in completes and the desktop app receives a
    /// short-lived `lorrevex://` callback containing a single-use code.
    /// </remarks>
    public async ValueTask<AuthState> ExchangeDesktopAuthCodeAsync(
        string code,
        string state,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(state);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureCookiesLoaded();
            using var response = await SendAnonymousAsync(
                HttpMethod.Post,
                "/api/auth/desktop/exchange",
                new DesktopAuthCodeExchangeRequest
                {
                    Code = code,
                    State = state
                },
                cancellationToken);

            await EnsureAuthSuccessAsync(response, cancellationToken);
            PersistCookies();
            return await UpdateStateFromAuthResponseAsync(response, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Authenticates using a Microsoft ID token.
    /// </summary>
    /// <param name="idToken">The Microsoft ID token to exchange with the auth service.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The authentication state returned by the auth service.</returns>
    /// <remarks>
    /// This method is used when the desktop shell completes a Microsoft browser sign-in flow and
    /// needs to establish a server session.
    /// </remarks>
    public async ValueTask<AuthState> SignInWithMicrosoftIdTokenAsync(
        string idToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idToken);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureCookiesLoaded();
            using var response = await SendAnonymousAsync(
                HttpMethod.Post,
                "/api/auth/microsoft",
                new MicrosoftAuthRequest
                {
                    IdToken = idToken
                },
                cancellationToken);

            await EnsureAuthSuccessAsync(response, cancellationToken);
            PersistCookies();
            return await UpdateStateFromAuthResponseAsync(response, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Authenticates using an Apple identity token.
    /// </summary>
    /// <param name="idToken">The Apple ID token used to identify the authenticated user.</param>
    /// <param name="authorizationCode">The Apple authorization code, when provided.</param>
    /// <param name="nonce">The nonce used during the Apple authorization request, when applicable.</param>
    /// <param name="state">The opaque state value returned by Apple, when applicable.</param>
    /// <param name="firstName">The first name Apple provided during sign-in, when available.</param>
    /// <param name="lastName">The last name Apple provided during sign-in, when available.</param>
    /// <param name="email">The email Apple provided during sign-in, when available.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The authentication state returned by the auth service.</returns>
    /// <remarks>
    /// This method is used after the native desktop Apple sign-in flow completes and Lorrevex needs to
    /// exchange the Apple token for a server-backed session.
    /// </remarks>
    public async ValueTask<AuthState> SignInWithAppleTokenAsync(
        string idToken,
        string? authorizationCode = null,
        string? nonce = null,
        string? state = null,
        string? firstName = null,
        string? lastName = null,
        string? email = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idToken);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureCookiesLoaded();
            // User is omitted when first name, last name and email are all blank. Otherwise a Name
            // object is always included, even if both names are null. For example, supplying only
            // an email sends {"email":…,"name":{"firstName":null,"lastName":null}}.
            using var response = await SendAnonymousAsync(
                HttpMethod.Post,
                "/api/auth/apple",
                new AppleAuthRequest
                {
                    IdToken = idToken,
                    AuthorizationCode = authorizationCode,
                    Nonce = nonce,
                    State = state,
                    User = string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(email)
                        ? null
                        : new AppleAuthUser
                        {
                            Email = email,
                            Name = new AppleAuthUserName
                            {
                                FirstName = firstName,
                                LastName = lastName
                            }
                        }
                },
                cancellationToken);

            await EnsureAuthSuccessAsync(response, cancellationToken);
            PersistCookies();
            return await UpdateStateFromAuthResponseAsync(response, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Imports persisted browser cookies and refreshes the session.
    /// </summary>
    /// <param name="cookies">The auth cookies to seed into the HTTP client.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The refreshed authentication state.</returns>
    /// <remarks>
    /// This should only be used when a native login flow produced browser-compatible session
    /// material and must be preserved through the next refresh.
    /// </remarks>
    public async ValueTask<AuthState> ImportBrowserCookiesAndRefreshAsync(
        IReadOnlyCollection<AuthCookieSnapshot> cookies,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cookies);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The one-time load runs before the replace, so it cannot later add stored cookies on
            // top of the imported set.
            EnsureCookiesLoaded();
            ReplaceCookies(cookies);
            // The store saves the given snapshots, not the container. Note that RefreshCoreAsync
            // still prefers a stored refresh token over these cookies when one exists.
            _cookieStore.Save(cookies);
            return await RefreshCoreAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Refreshes the current session using the stored cookies.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The refreshed authentication state.</returns>
    public async ValueTask<AuthState> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureCookiesLoaded();
            return await RefreshCoreAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Retrieves the current authenticated user from the server.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The current user, or <see langword="null" /> when no user is authenticated.</returns>
    public async ValueTask<CurrentUser?> GetCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        // This method does not take the gate; SendAuthorizedAsync and UpdateUserInStateAsync each
        // take it briefly. A non-success status returns null and leaves state unchanged.
        using var response = await SendAuthorizedAsync(
            () => CreateRequest(HttpMethod.Get, "/api/auth/me"),
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var currentUser = await ReadCurrentUserAsync(response, cancellationToken);
        await UpdateUserInStateAsync(currentUser);
        return currentUser;
    }

    /// <summary>
    /// Clears the current session both locally and on the server.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    public async ValueTask SignOutAsync(CancellationToken cancellationToken = default)
    {
        // Starts empty so the fire-and-forget call after the finally always has a value.
        IReadOnlyCollection<AuthCookieSnapshot> logoutCookies = Array.Empty<AuthCookieSnapshot>();
        await _gate.WaitAsync(cancellationToken);
        string? logoutRefreshToken;
        try
        {
            EnsureCookiesLoaded();
            // The cookies and refresh token are captured before ClearStateAsync expires the
            // cookies and resets the state. Without this, the server logout would have nothing to
            // send.
            logoutCookies = SnapshotCookies();
            logoutRefreshToken = _state.RefreshToken;
            await ClearStateAsync(persistCookieJar: true);
        }
        finally
        {
            _gate.Release();
        }

        // Not awaited, and it runs with CancellationToken.None, so sign-out returns once local
        // state is cleared and the caller's token cannot stop the server call.
        // SendServerLogoutAsync catches every exception, so the discarded task does not surface
        // errors.
        _ = SendServerLogoutAsync(logoutCookies, logoutRefreshToken, CancellationToken.None);
    }

    /// <summary>
    /// Sends an authenticated request and retries once when the first attempt returns 401.
    /// </summary>
    /// <param name="requestFactory">A factory used to create the request.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The HTTP response.</returns>
    /// <remarks>
    /// This method is reserved for infrastructure internals. Application code should use
    /// high-level gateway methods and must not depend on HTTP-specific behavior.
    /// </remarks>
    internal async ValueTask<HttpResponseMessage> SendAuthorizedAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken = default)
    {
        // The gate is held only for the lazy load. The preemptive refresh and the retry go through
        // RefreshAsync, which takes the gate itself. The factory is called again for the retry
        // because a request message cannot be sent twice. The caller owns and disposes the
        // returned response.
        ArgumentNullException.ThrowIfNull(requestFactory);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            EnsureCookiesLoaded();
        }
        finally
        {
            _gate.Release();
        }

        if (_state.RequiresRefreshWithin(PreemptiveRefreshWindow, DateTimeOffset.UtcNow))
        {
            await RefreshAsync(cancellationToken);
        }

        var response = await SendAuthorizedCoreAsync(requestFactory(), cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // The first 401 response is disposed before the refresh. If the refresh leaves the user
        // signed out, a new 401 response is returned instead of a second attempt.
        response.Dispose();

        var refreshResult = await RefreshAsync(cancellationToken);
        if (!refreshResult.IsAuthenticated)
        {
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }

        return await SendAuthorizedCoreAsync(requestFactory(), cancellationToken);
    }

    /// <summary>
    /// Repeated calls do nothing. Disposing the client also releases its handler.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _httpClient.Dispose();
        _gate.Dispose();
    }

    private async Task<HttpResponseMessage> SendAuthorizedCoreAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Adds the JSON Accept header and a bearer header only when an access token exists.
        // Otherwise the request relies on the cookies the handler attaches.
        AddDefaultHeaders(request);

        if (!string.IsNullOrWhiteSpace(_state.AccessToken))
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", _state.AccessToken);
        }

        return await _httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// No Authorization header is added, but the handler still sends whatever cookies the shared
    /// container holds for the origin. The request is disposed on return; the response stays with
    /// the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendAnonymousAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, path, body);
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Checks run in a fixed order. An MFA_REQUIRED code wins first, even on 400 or 401. Next, any
    /// 400 or 401 gives a generic UnauthorizedAccessException. Otherwise the server message is
    /// used. For example, 403 with {"detail":"Locked"} throws "Locked", and 500 with a non-JSON
    /// body throws "Authentication failed with HTTP 500."
    /// </summary>
    private static async Task EnsureAuthSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var error = await TryReadAuthErrorAsync(response, cancellationToken);
        if (string.Equals(error?.Code, "MFA_REQUIRED", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("MFA is required for this account. The Windows MFA step is not implemented yet.");
        }

        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            throw new UnauthorizedAccessException("The supplied authentication credentials were rejected.");
        }

        var message = error?.Message;
        if (string.IsNullOrWhiteSpace(message))
        {
            message = $"Authentication failed with HTTP {(int)response.StatusCode}.";
        }

        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Any exception while reading, such as an empty body or invalid JSON, yields null so the
    /// caller falls back to status-based messages.
    /// </summary>
    private static async Task<AuthErrorResponse?> TryReadAuthErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<AuthErrorResponse>(
                SerializerOptions,
                cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The relative path is resolved against the client's BaseAddress. A null body leaves the
    /// request without content. The caller owns the returned message.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        AddDefaultHeaders(request);

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: SerializerOptions);
        }

        return request;
    }

    /// <summary>
    /// The check prevents a duplicate Accept entry when a request built by CreateRequest passes
    /// through SendAuthorizedCoreAsync and gets headers added a second time.
    /// </summary>
    private static void AddDefaultHeaders(HttpRequestMessage request)
    {
        if (!request.Headers.Accept.Any(header => header.MediaType == "application/json"))
        {
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
    }

    /// <summary>
    /// The caller must hold _gate. Cookies are loaded into the shared container first, then saved
    /// auth state is adopted, and the flag is set last.
    /// </summary>
    private void EnsureCookiesLoaded()
    {
        if (_cookiesLoaded)
        {
            return;
        }

        _cookieStore.Load(_apiOriginUri, _cookieContainer);
        EnsurePersistedAuthLoaded();
        _cookiesLoaded = true;
    }

    /// <summary>
    /// Does nothing when already signed in in memory. Saved state that needs a refresh right now
    /// and has no refresh token cannot be recovered, so it is deleted from the store. Any other
    /// saved state is adopted, even if expired, so a later refresh can use its refresh token.
    /// </summary>
    private void EnsurePersistedAuthLoaded()
    {
        if (_state.IsAuthenticated)
        {
            return;
        }

        var persisted = _authStateStore.Load();
        if (persisted is null)
        {
            return;
        }

        if (persisted.RequiresRefreshWithin(TimeSpan.Zero, DateTimeOffset.UtcNow) &&
            string.IsNullOrWhiteSpace(persisted.RefreshToken))
        {
            _authStateStore.Clear();
            return;
        }

        _state = persisted;
    }

    /// <summary>
    /// Counts the auth cookies that the container currently holds for the origin. After the first
    /// load, this includes cookies from the store and any set by responses since.
    /// </summary>
    private bool HasAnyPersistedCookies()
    {
        return PersistedCookieStore.EnumerateAuthCookies(_apiOriginUri, _cookieContainer).Count > 0;
    }

    /// <summary>
    /// Each cookie returned for the origin is marked expired before the imported set is added, so
    /// old and new session cookies do not mix.
    /// </summary>
    private void ReplaceCookies(IReadOnlyCollection<AuthCookieSnapshot> cookies)
    {
        foreach (Cookie cookie in _cookieContainer.GetCookies(_apiOriginUri))
        {
            cookie.Expired = true;
        }

        AddCookies(_cookieContainer, cookies);
    }

    /// <summary>
    /// A cookie with Expires equal to DateTime.MinValue has no expiry and becomes a null
    /// ExpiresUtc. Other expiry times are converted to UTC. ToArray captures the values at this
    /// moment.
    /// </summary>
    private IReadOnlyCollection<AuthCookieSnapshot> SnapshotCookies()
    {
        return PersistedCookieStore.EnumerateAuthCookies(_apiOriginUri, _cookieContainer)
            .Select(cookie => new AuthCookieSnapshot
            {
                Name = cookie.Name,
                Value = cookie.Value,
                Domain = cookie.Domain,
                Path = cookie.Path,
                HttpOnly = cookie.HttpOnly,
                Secure = cookie.Secure,
                ExpiresUtc = cookie.Expires == DateTime.MinValue
                    ? null
                    : new DateTimeOffset(cookie.Expires.ToUniversalTime())
            })
            .ToArray();
    }

    /// <summary>
    /// Snapshots with a blank name or domain are skipped. A blank path becomes "/". A null expiry
    /// leaves the cookie without an expiry time.
    /// </summary>
    private static void AddCookies(
        CookieContainer cookieContainer,
        IEnumerable<AuthCookieSnapshot> cookies)
    {
        foreach (var cookie in cookies)
        {
            if (string.IsNullOrWhiteSpace(cookie.Name) || string.IsNullOrWhiteSpace(cookie.Domain))
            {
                continue;
            }

            var nativeCookie = new Cookie(
                cookie.Name,
                cookie.Value,
                string.IsNullOrWhiteSpace(cookie.Path) ? "/" : cookie.Path,
                cookie.Domain)
            {
                HttpOnly = cookie.HttpOnly,
                Secure = cookie.Secure
            };

            if (cookie.ExpiresUtc is not null)
            {
                nativeCookie.Expires = cookie.ExpiresUtc.Value.UtcDateTime;
            }

            cookieContainer.Add(nativeCookie);
        }
    }

    /// <summary>
    /// Called only after a success status from sign-in or refresh, so the store reflects the
    /// cookies set by that response.
    /// </summary>
    private void PersistCookies()
    {
        _cookieStore.Save(_apiOriginUri, _cookieContainer);
    }

    /// <summary>
    /// The caller must hold _gate. With neither a refresh token nor cookies, it resets state but
    /// keeps the cookie store. A refresh token takes the /v1 body-based route; otherwise the
    /// cookie-only /api route is used. A 401 wipes the state and the cookie store. Any other
    /// failing status throws HttpRequestException and leaves state unchanged.
    /// </summary>
    private async Task<AuthState> RefreshCoreAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_state.RefreshToken) && !HasAnyPersistedCookies())
        {
            await ClearStateAsync(persistCookieJar: false);
            return _state;
        }

        using var response = string.IsNullOrWhiteSpace(_state.RefreshToken)
            ? await SendAnonymousAsync(HttpMethod.Post, "/api/auth/refresh", body: null, cancellationToken)
            : await SendAnonymousAsync(
                HttpMethod.Post,
                "/v1/auth/session/refresh",
                new RefreshSessionRequest
                {
                    RefreshToken = _state.RefreshToken
                },
                cancellationToken);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            await ClearStateAsync(persistCookieJar: true);
            return _state;
        }

        response.EnsureSuccessStatusCode();
        PersistCookies();
        return await UpdateStateFromAuthResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// Throws when no access token is returned, leaving state unchanged. A missing refresh token
    /// keeps the previous one. A missing expiry is read from the token. For example,
    /// {"access_token":"…"} alone keeps the old refresh token and takes the expiry from the token
    /// itself.
    /// </summary>
    private async Task<AuthState> UpdateStateFromAuthResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var payload = await response.Content.ReadFromJsonAsync<AuthTokenResponse>(
            SerializerOptions,
            cancellationToken);

        if (payload?.AccessToken is null)
        {
            throw new InvalidOperationException("The auth endpoint did not return an access token.");
        }

        // The user from /api/auth/me is preferred. The user embedded in the payload is used only
        // when that lookup fails.
        var currentUser = await TryReadCurrentUserAsync(payload.AccessToken, cancellationToken);
        var nextState = new AuthState
        {
            AccessToken = payload.AccessToken,
            RefreshToken = string.IsNullOrWhiteSpace(payload.RefreshToken) ? _state.RefreshToken : payload.RefreshToken,
            ExpiresAtUtc = payload.ExpiresAt ?? JsonWebTokenParser.TryGetExpirationUtc(payload.AccessToken),
            IsAuthenticated = true,
            User = currentUser ?? payload.User?.ToCurrentUser()
        };

        UpdateState(nextState);
        return nextState;
    }

    /// <summary>
    /// Uses the new token directly because _state is not yet updated. It bypasses
    /// SendAuthorizedAsync because the caller already holds _gate. A non-success status is logged
    /// and gives null; network errors still propagate.
    /// </summary>
    private async Task<CurrentUser?> TryReadCurrentUserAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, "/api/auth/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "GET /api/auth/me returned {StatusCode} during auth bootstrap.",
                response.StatusCode);
            return null;
        }

        return await ReadCurrentUserAsync(response, cancellationToken);
    }

    /// <summary>
    /// A JSON body of null yields a null user.
    /// </summary>
    private static async Task<CurrentUser?> ReadCurrentUserAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var user = await response.Content.ReadFromJsonAsync<CurrentUserResponse>(
            SerializerOptions,
            cancellationToken);

        return user?.ToCurrentUser();
    }

    /// <summary>
    /// Takes the gate itself, without a cancellation token. If a sign-out happened in the meantime,
    /// it does nothing. The with-expression replaces only User, so the tokens and expiry are kept
    /// and saved again through UpdateState.
    /// </summary>
    private async Task UpdateUserInStateAsync(CurrentUser? currentUser)
    {
        await _gate.WaitAsync();
        try
        {
            if (!_state.IsAuthenticated)
            {
                return;
            }

            UpdateState(_state with { User = currentUser });
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Does its work synchronously and returns a completed task. persistCookieJar decides whether
    /// the stored cookies are deleted. In-memory cookies for the origin are always expired, and the
    /// default state makes UpdateState clear the auth-state store.
    /// </summary>
    private Task ClearStateAsync(bool persistCookieJar)
    {
        if (persistCookieJar)
        {
            _cookieStore.Clear();
        }

        foreach (Cookie cookie in _cookieContainer.GetCookies(_apiOriginUri))
        {
            cookie.Expired = true;
        }

        UpdateState(new AuthState());

        return Task.CompletedTask;
    }

    private async Task SendServerLogoutAsync(
        IReadOnlyCollection<AuthCookieSnapshot> cookies,
        string? refreshToken,
        CancellationToken cancellationToken)
    {
        // With no cookies and no refresh token, there is nothing the server could revoke, so no
        // request is sent.
        if (cookies.Count == 0 && string.IsNullOrWhiteSpace(refreshToken))
        {
            return;
        }

        try
        {
            // A separate handler and container carry the captured cookies only on this request.
            // The shared container, which was just cleared, is not filled again.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                CookieContainer = new CookieContainer(),
                UseCookies = true
            };
            AddCookies(handler.CookieContainer, cookies);

            using var httpClient = new HttpClient(handler)
            {
                BaseAddress = _apiOriginUri,
                Timeout = TimeSpan.FromSeconds(30)
            };
            // The body carries the refresh token when there is one; otherwise the logout relies on
            // the cookies alone.
            using var request = CreateRequest(
                HttpMethod.Post,
                "/v1/auth/logout",
                string.IsNullOrWhiteSpace(refreshToken)
                    ? null
                    : new RefreshSessionRequest
                    {
                        RefreshToken = refreshToken
                    });
            using var response = await httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Logout endpoint returned {StatusCode} after local auth state was cleared.",
                    response.StatusCode);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Logout endpoint timed out after local auth state was cleared.");
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Logout endpoint failed after local auth state was cleared.");
        }
    }

    /// <summary>
    /// State is saved only when it is signed in with a non-blank access token; any other state
    /// clears the store. StateChanged fires after _state is set, so handlers see the new state.
    /// </summary>
    private void UpdateState(AuthState nextState)
    {
        _state = nextState;
        if (nextState.IsAuthenticated && !string.IsNullOrWhiteSpace(nextState.AccessToken))
        {
            _authStateStore.Save(nextState);
        }
        else
        {
            _authStateStore.Clear();
        }

        StateChanged?.Invoke(this, nextState);
    }

    #endregion
}
