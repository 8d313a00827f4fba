/*
 * Shared records for a page of items reached by cursor, and for the current user's profile and
 * role flags.
 */
namespace Lorrevex.Domain.Models;

public sealed record CursorPage<T>
{
    /// <summary>
    /// Items defaults to an empty array rather than null, while NextCursor stays null when it is
    /// not set.
    /// </summary>
    public IReadOnlyList<T> Items { get; init; } = Array.Empty<T>();

    public string? NextCursor { get; init; }
}

public sealed record CurrentUser
{
    public string Id { get; init; } = string.Empty;

    public string Email { get; init; } = string.Empty;

    public string? DisplayName { get; init; }

    public string? AvatarUrl { get; init; }

    public bool IsNewbie { get; init; }

    public bool IsSuperAdmin { get; init; }

    public bool IsPartner { get; init; }
}
