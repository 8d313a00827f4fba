/*
 * Emits silent audio through the capture interface. StartAsync replaces any running loop with a
 * new one on the thread pool. Every 250 ms that loop raises AudioLevelChanged with a default level
 * state and AudioChunkCaptured with a zero-filled chunk, until StopAsync or the next StartAsync
 * cancels it. Capture state is swapped under a lock, and each change is announced through
 * StateChanged.
 */
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;

namespace Lorrevex.Infrastructure.Services;

internal sealed class SilentAudioCaptureService : IAudioCaptureService
{
    private static readonly TimeSpan ChunkDuration = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// 16000 / 1000 * 250 * 2 = 16 * 250 * 2 = 8000 zero bytes. The buffer is shared, so each chunk
    /// gets its own copy.
    /// </summary>
    private static readonly byte[] SilenceChunk = new byte[16000 / 1000 * 250 * 2];

    private readonly object _stateGate = new();
    private CancellationTokenSource? _captureLoopCancellation;
    private AudioCaptureState _currentState = new();

    public AudioCaptureState CurrentState
    {
        get
        {
            // Returns the object stored by the last UpdateState; this lock pairs with the write
            // there.
            lock (_stateGate)
            {
                return _currentState;
            }
        }
    }

    public event EventHandler<AudioCaptureState>? StateChanged;
    public event EventHandler<AudioChunk>? AudioChunkCaptured;
    public event EventHandler<AudioLevelState>? AudioLevelChanged;

    public ValueTask StartAsync(
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runtimeConfig);
        cancellationToken.ThrowIfCancellationRequested();

        // Cancelling the previous source ends its loop, so a restart stops the earlier loop
        // instead of running two side by side.
        _captureLoopCancellation?.Cancel();
        _captureLoopCancellation?.Dispose();
        _captureLoopCancellation = new CancellationTokenSource();
        var loopToken = _captureLoopCancellation.Token;

        UpdateState(new AudioCaptureState
        {
            IsCapturing = true,
            RuntimeConfig = runtimeConfig,
            StartedAtUtc = DateTimeOffset.UtcNow
        });

        // The loop is not awaited, so StartAsync returns at once and events are raised on
        // thread-pool threads, not the caller's.
        _ = Task.Run(() => RunCaptureLoopAsync(runtimeConfig, loopToken), CancellationToken.None);

        return ValueTask.CompletedTask;
    }

    public ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        _captureLoopCancellation?.Cancel();
        _captureLoopCancellation?.Dispose();
        _captureLoopCancellation = null;

        UpdateState(new AudioCaptureState());

        return ValueTask.CompletedTask;
    }

    private async Task RunCaptureLoopAsync(
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(ChunkDuration);

            // When the loop token is cancelled, WaitForNextTickAsync throws
            // OperationCanceledException, which the catch below swallows to end the loop.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                AudioLevelChanged?.Invoke(this, new AudioLevelState());

                // Each chunk carries a fresh copy of the shared buffer, so a subscriber that
                // alters its payload cannot change later chunks.
                AudioChunkCaptured?.Invoke(
                    this,
                    new AudioChunk
                    {
                        CapturedAtUtc = DateTimeOffset.UtcNow,
                        Duration = ChunkDuration,
                        Payload = (byte[])SilenceChunk.Clone()
                    });
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when capture stops or restarts.
        }
    }

    private void UpdateState(AudioCaptureState nextState)
    {
        lock (_stateGate)
        {
            _currentState = nextState;
        }

        // The event is raised after the lock is released, so handlers run without holding it and
        // may read CurrentState.
        StateChanged?.Invoke(this, nextState);
    }
}
