/*
 * Immutable block of captured audio bytes plus its format and timing.
 */
namespace Lorrevex.Domain.Models;

public sealed record AudioChunk
{
    public byte[] Payload { get; init; } = [];

    public int SampleRateHz { get; init; } = 16_000;

    public int ChannelCount { get; init; } = 1;

    public int BitsPerSample { get; init; } = 16;

    /// <summary>
    /// At the default 16 kHz mono 16-bit format, 250 ms equals 8,000 bytes (16,000 × 2 × 0.25).
    /// </summary>
    public TimeSpan Duration { get; init; } = TimeSpan.FromMilliseconds(250);

    public DateTimeOffset CapturedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
