/*
 * Immutable transcript update carrying text, four finality flags, timing in seconds and an
 * optional confidence; record equality compares every property, including UpdatedAtUtc.
 */
namespace Lorrevex.Domain.Models;

public sealed record SttTranscriptUpdate
{
    public string Text { get; init; } = string.Empty;
    public bool IsFinal { get; init; }
    public bool IsSegmentFinal { get; init; }
    public bool IsSpeechFinal { get; init; }
    public bool IsUtteranceEnd { get; init; }
    public double StartSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public double? Confidence { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
