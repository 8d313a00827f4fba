/*
 * Contract for audio capture: StartAsync takes a session runtime config and StopAsync ends
 * capture, while captured chunks, level readings and state changes arrive through the three
 * events.
 */
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface IAudioCaptureService
{
    AudioCaptureState CurrentState { get; }

    event EventHandler<AudioCaptureState>? StateChanged;
    event EventHandler<AudioChunk>? AudioChunkCaptured;
    event EventHandler<AudioLevelState>? AudioLevelChanged;

    ValueTask StartAsync(
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken = default);

    ValueTask StopAsync(CancellationToken cancellationToken = default);
}
