/*
 * Immutable copy of one authentication cookie: name, value, scope, expiry and flags.
 */
namespace Lorrevex.Domain.Models;

public sealed record AuthCookieSnapshot
{
    public string Name { get; init; } = string.Empty;

    public string Value { get; init; } = string.Empty;

    public string Domain { get; init; } = string.Empty;

    public string Path { get; init; } = "/";

    /// <summary>
    /// Null means no expiry time is recorded.
    /// </summary>
    public DateTimeOffset? ExpiresUtc { get; init; }

    public bool Secure { get; init; }

    public bool HttpOnly { get; init; }
}
