/*
 * Translation streaming contract: a session is opened for a workspace and meeting session with a
 * callback for live updates, then fed transcript turns, pinged, reset or closed, and disposed
 * asynchronously. IsConnected and Completion expose its status to callers.
 */
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface ITranslationStreamingService
{
    ValueTask<ITranslationStreamingSession> OpenSessionAsync(
        string workspaceId,
        string meetingSessionId,
        SessionRuntimeConfig runtimeConfig,
        Func<TranslationLiveUpdate, ValueTask> onTranslation,
        CancellationToken cancellationToken = default);
}

public interface ITranslationStreamingSession : IAsyncDisposable
{
    bool IsConnected { get; }

    Task Completion { get; }

    ValueTask SendTurnAsync(
        TranscriptTurn turn,
        CancellationToken cancellationToken = default);

    ValueTask SendPingAsync(CancellationToken cancellationToken = default);

    ValueTask ResetAsync(CancellationToken cancellationToken = default);

    ValueTask CloseAsync(CancellationToken cancellationToken = default);
}
