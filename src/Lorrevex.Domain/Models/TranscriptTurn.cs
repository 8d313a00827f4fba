/*
 * Immutable transcript turn ordered by Sequence; UpdatedAtUtc is stamped at construction, and a
 * with-copy keeps that stamp.
 */
namespace Lorrevex.Domain.Models;

public sealed record TranscriptTurn
{
    public int Sequence { get; init; }
    public string Text { get; init; } = string.Empty;
    public bool IsFinal { get; init; }
    public double StartSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public double? Confidence { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
