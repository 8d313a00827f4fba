/*
 * Contract for running a live session as a whole: start or stop it, recover a pending one, prepare
 * a fresh one, and switch microphone mix-in or device, with state exposed through CurrentState and
 * StateChanged.
 */
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface ISessionOrchestrator
{
    SessionOrchestratorState CurrentState { get; }

    event EventHandler<SessionOrchestratorState>? StateChanged;

    /// <summary>
    /// Callers must set continueCurrentSession explicitly, because it defaults to false.
    /// </summary>
    ValueTask StartAsync(
        string title,
        string microphoneLabel,
        SessionRuntimeConfig runtimeConfig,
        bool continueCurrentSession = false,
        CancellationToken cancellationToken = default);

    ValueTask StopAsync(CancellationToken cancellationToken = default);

    ValueTask RecoverPendingSessionAsync(CancellationToken cancellationToken = default);

    ValueTask PrepareNewSessionAsync(CancellationToken cancellationToken = default);

    ValueTask SetMicrophoneMixInAsync(
        bool enabled,
        CancellationToken cancellationToken = default);

    ValueTask SetMicrophoneDeviceAsync(
        string? deviceId,
        string? deviceName,
        CancellationToken cancellationToken = default);
}
