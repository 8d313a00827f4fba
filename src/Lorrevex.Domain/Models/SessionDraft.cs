/*
 * Holds an immutable session draft, and BelongsToUser matches the draft to a user id.
 */
namespace Lorrevex.Domain.Models;

public sealed record SessionDraft
{
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit GUID without hyphens, and a with copy keeps the
    /// existing value.
    /// </summary>
    public string LocalSessionId { get; init; } = Guid.NewGuid().ToString("N");
    public string? MeetingSessionId { get; init; }
    public int MeetingSessionRevision { get; init; }
    public string? AuthUserId { get; init; }
    public int DurationSeconds { get; init; }
    public string LivePreview { get; init; } = string.Empty;
    public SessionRuntimeConfig RuntimeConfig { get; init; } = new();
    public IReadOnlyList<TranscriptTurn> Transcript { get; init; } = Array.Empty<TranscriptTurn>();
    public IReadOnlyList<TranslationRevision> Translations { get; init; } = Array.Empty<TranslationRevision>();
    public string? SummaryText { get; init; }
    public string? ProtocolText { get; init; }
    public string? SuggestedAnswerText { get; init; }

    public bool BelongsToUser(string userId)
    {
        // Blank ids never match, so two blank ids don't count as the same user.
        if (string.IsNullOrWhiteSpace(AuthUserId) || string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        // The ordinal comparison is case-sensitive, so "Ab" and "ab" don't match.
        return StringComparer.Ordinal.Equals(AuthUserId, userId);
    }
}
