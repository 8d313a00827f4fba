/*
 * Holds an immutable snapshot of a meeting session. Its init-only properties are set at
 * construction or copied with changes through a with expression. Record equality compares members
 * by value, but the list properties compare by reference.
 */
namespace Lorrevex.Domain.Models;

using Lorrevex.Domain.Enums;

public sealed record MeetingSession
{
    public string Id { get; init; } = string.Empty;
    public int Revision { get; init; }
    public string Title { get; init; } = "New session";
    public MeetingSessionStatus Status { get; init; } = MeetingSessionStatus.Draft;
    public DateTimeOffset StartedAtUtc { get; init; }
    /// <summary>
    /// Null means no end time is set.
    /// </summary>
    public DateTimeOffset? EndedAtUtc { get; init; }
    public int DurationSeconds { get; init; }
    public string InputLanguage { get; init; } = "en";
    public string? TranslationLanguage { get; init; }
    public bool TranslationEnabled { get; init; }
    public SessionRuntimeConfig RuntimeConfig { get; init; } = new();
    /// <summary>
    /// Defaults to an empty array rather than null, so readers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<TranscriptTurn> Transcript { get; init; } = Array.Empty<TranscriptTurn>();
    public IReadOnlyList<TranslationRevision> Translations { get; init; } = Array.Empty<TranslationRevision>();
    public string? SummaryText { get; init; }
    public string? ProtocolText { get; init; }
    public string? SuggestedAnswerText { get; init; }
    public string? PreviewText { get; init; }
    public int WordCount { get; init; }
    public bool HasSummary { get; init; }
    public bool HasProtocol { get; init; }
    public bool HasSuggestedAnswer { get; init; }
}
