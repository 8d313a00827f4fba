/*
 * STT streaming contract: OpenSessionAsync registers a transcript callback and returns a session
 * that takes audio chunks, reports connection and completion, and is closed or disposed
 * asynchronously.
 */
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface ISttStreamingService
{
    ValueTask<ISttStreamingSession> OpenSessionAsync(
        Func<SttTranscriptUpdate, ValueTask> onTranscript,
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken = default);
}

public interface ISttStreamingSession : IAsyncDisposable
{
    bool IsConnected { get; }

    Task Completion { get; }

    ValueTask SendAudioAsync(
        AudioChunk chunk,
        CancellationToken cancellationToken = default);

    ValueTask CloseAsync(CancellationToken cancellationToken = default);
}
