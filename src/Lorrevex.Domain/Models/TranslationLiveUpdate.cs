/*
 * Immutable translation update keyed by revision and optional source sequence; Language defaults
 * to "ru" and IsFinal to true.
 */
namespace Lorrevex.Domain.Models;

public sealed record TranslationLiveUpdate
{
    public int Revision { get; init; }
    public int? SourceSequence { get; init; }
    public string Language { get; init; } = "ru";
    public string Text { get; init; } = string.Empty;
    public bool IsFinal { get; init; } = true;
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
