using Lorrevex.Domain.Models;

namespace Lorrevex.App.Auth;

/// <summary>What the sign-in window ended with: the browser's auth cookies, a callback URI, or an Apple credential.</summary>
public sealed record AuthWindowResult(
    IReadOnlyCollection<AuthCookieSnapshot>? Cookies,
    Uri? CallbackUri = null,
    AppleCredentialResult? AppleCredential = null);

/// <summary>The Apple sign-in response posted by the sign-in page.</summary>
public sealed record AppleCredentialResult(
    string IdToken,
    string? AuthorizationCode,
    string? Nonce,
    string? State,
    string? FirstName,
    string? LastName,
    string? Email);
