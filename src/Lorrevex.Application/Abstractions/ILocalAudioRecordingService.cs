/*
 * Contract for recording audio chunks locally: StartAsync begins a recording for a meeting
 * session, WriteAsync takes each chunk, and StopAsync ends it, while CurrentFilePath and
 * BytesWritten expose progress.
 */
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface ILocalAudioRecordingService
{
    string? CurrentFilePath { get; }
    long BytesWritten { get; }

    ValueTask StartAsync(
        string meetingSessionId,
        string title,
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken = default);

    ValueTask WriteAsync(
        AudioChunk chunk,
        CancellationToken cancellationToken = default);

    ValueTask StopAsync(CancellationToken cancellationToken = default);
}
