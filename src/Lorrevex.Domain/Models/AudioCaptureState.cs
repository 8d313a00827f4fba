/*
 * Immutable snapshot of an audio capture session: running flag, start time, config,
 * echo-cancellation state and error text.
 */
namespace Lorrevex.Domain.Models;

public sealed record AudioCaptureState
{
    public bool IsCapturing { get; init; }

    public DateTimeOffset? StartedAtUtc { get; init; }

    /// <summary>
    /// Defaults to a new config, so it is non-null unless set otherwise.
    /// </summary>
    public SessionRuntimeConfig RuntimeConfig { get; init; } = new();

    public bool IsEchoCancellationEnabled { get; init; }

    public string EchoCancellationStatusText { get; init; } = string.Empty;

    public string ErrorText { get; init; } = string.Empty;
}
