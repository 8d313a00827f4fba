/*
 * Supplies fixed implementations of the billing, meeting session, draft persistence, audio
 * capture, AI draft and session orchestration interfaces that return constant or empty results
 * without doing any work. Each method finishes synchronously through ValueTask.FromResult,
 * Task.FromResult or CompletedTask, so awaiting callers never actually wait. The classes share no
 * state with one another. The only mutable field is the orchestrator's CurrentState, which only
 * PrepareNewSessionAsync replaces. Events are raised inline with null-conditional invocation, so
 * nothing happens when no handler is attached.
 */
using Lorrevex.Application.Models;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;

namespace Lorrevex.Infrastructure.Services;

/// <summary>
/// The summary always reports transcription as unavailable, with zero remaining seconds.
/// </summary>
internal sealed class PlaceholderBillingService : IBillingService
{
    public ValueTask<BillingSummary> GetSummaryAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new BillingSummary
        {
            CanUseTranscription = false,
            RemainingSeconds = 0,
            PlanName = "placeholder"
        });

    /// <summary>
    /// Counts every submitted event as accepted without inspecting any of them. For example, three
    /// inputs yield 3 accepted, 0 duplicates and an empty rejection list. Because events.Count is
    /// read directly, a null collection throws.
    /// </summary>
    public Task<BillingUsageEventsResult> RecordUsageEventsAsync(
        IReadOnlyCollection<BillingUsageEventInput> events,
        CancellationToken cancellationToken = default)
        => Task.FromResult(new BillingUsageEventsResult(
            AcceptedEvents: events.Count,
            DuplicateEvents: 0,
            RejectedEvents: [],
            ServerTime: DateTimeOffset.UtcNow,
            Subscription: new BillingSubscriptionSummary("active", "placeholder"),
            Usage: new BillingUsageSummary(0, false)));
}

/// <summary>
/// Keeps no store. StartAsync builds a fresh session, but GetAsync returns null and ListAsync
/// returns an empty page, so a started session can never be read back.
/// </summary>
internal sealed class PlaceholderMeetingSessionService : IMeetingSessionService
{
    /// <summary>
    /// Copies the input language, translation language and translation flag from runtimeConfig onto
    /// the session, and ignores workspaceId and microphoneLabel. The Id is a new GUID in "N"
    /// format: 32 hex digits with no hyphens.
    /// </summary>
    public ValueTask<MeetingSession> StartAsync(
        string workspaceId,
        string title,
        string microphoneLabel,
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new MeetingSession
        {
            Id = Guid.NewGuid().ToString("N"),
            Title = title,
            InputLanguage = runtimeConfig.InputLanguage,
            TranslationLanguage = runtimeConfig.TranslationLanguage,
            TranslationEnabled = runtimeConfig.TranslationEnabled,
            RuntimeConfig = runtimeConfig,
            Status = MeetingSessionStatus.Active,
            StartedAtUtc = DateTimeOffset.UtcNow
        });

    /// <summary>
    /// Returns the same session object unchanged, without bumping its Revision.
    /// </summary>
    public ValueTask<MeetingSession> UpdateAsync(MeetingSession session, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(session);

    /// <summary>
    /// The with-expression returns a copy and leaves the passed session untouched. Revision rises
    /// by one, so 4 becomes 5.
    /// </summary>
    public ValueTask<MeetingSession> UpdateSummaryAsync(MeetingSession session, string summaryText, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(session with { SummaryText = summaryText, Revision = session.Revision + 1 });

    public ValueTask<MeetingSession?> GetAsync(string sessionId, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<MeetingSession?>(null);

    public ValueTask<CursorPage<MeetingSession>> ListAsync(
        string workspaceId,
        int limit = 20,
        string? cursor = null,
        string? search = null,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new CursorPage<MeetingSession>());

    public ValueTask DeleteAsync(string sessionId, CancellationToken cancellationToken = default)
        => ValueTask.CompletedTask;
}

/// <summary>
/// Nothing is kept, so LoadAsync returns null even right after SaveAsync.
/// </summary>
internal sealed class PlaceholderDraftPersistenceService : IDraftPersistenceService
{
    public ValueTask<SessionDraft?> LoadAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult<SessionDraft?>(null);

    public ValueTask SaveAsync(SessionDraft draft, CancellationToken cancellationToken = default)
        => ValueTask.CompletedTask;

    public ValueTask ClearAsync(CancellationToken cancellationToken = default)
        => ValueTask.CompletedTask;
}

internal sealed class PlaceholderAudioCaptureService : IAudioCaptureService
{
    public event EventHandler<AudioCaptureState>? StateChanged;
    public event EventHandler<AudioChunk>? AudioChunkCaptured;
    public event EventHandler<AudioLevelState>? AudioLevelChanged;
    /// <summary>
    /// Created once at construction and never replaced, so every StateChanged event passes this
    /// same object.
    /// </summary>
    public AudioCaptureState CurrentState { get; } = new();

    /// <summary>
    /// Raises state, then a default level, then one default chunk, in that order. The runtime
    /// config and token are ignored.
    /// </summary>
    public ValueTask StartAsync(SessionRuntimeConfig runtimeConfig, CancellationToken cancellationToken = default)
    {
        StateChanged?.Invoke(this, CurrentState);
        AudioLevelChanged?.Invoke(this, new AudioLevelState());
        AudioChunkCaptured?.Invoke(this, new AudioChunk());
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Raises state and level like StartAsync, but no chunk.
    /// </summary>
    public ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        StateChanged?.Invoke(this, CurrentState);
        AudioLevelChanged?.Invoke(this, new AudioLevelState());
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Returns the same fixed text for every session and context.
/// </summary>
internal sealed class PlaceholderAiDraftService : IAiDraftService
{
    public Task<string> GenerateSummaryAsync(
        MeetingSession session,
        SummaryGenerationContext context,
        CancellationToken cancellationToken = default)
        => Task.FromResult("This service is a placeholder.");

    public ValueTask<string> GenerateProtocolAsync(MeetingSession session, CancellationToken cancellationToken = default)
        => ValueTask.FromResult("This service is a placeholder.");

    public ValueTask<string> GenerateSuggestedAnswerAsync(MeetingSession session, CancellationToken cancellationToken = default)
        => ValueTask.FromResult("This service is a placeholder.");
}

internal sealed class PlaceholderSessionOrchestrator : ISessionOrchestrator
{
    public event EventHandler<SessionOrchestratorState>? StateChanged;
    /// <summary>
    /// Only PrepareNewSessionAsync assigns this. Every other method raises StateChanged with the
    /// existing object unchanged.
    /// </summary>
    public SessionOrchestratorState CurrentState { get; private set; } = new();

    public ValueTask StartAsync(
        string title,
        string microphoneLabel,
        SessionRuntimeConfig runtimeConfig,
        bool continueCurrentSession = false,
        CancellationToken cancellationToken = default)
    {
        // The title, microphone label, runtime config and continue flag are all ignored. Only the
        // current state is announced.
        StateChanged?.Invoke(this, CurrentState);
        return ValueTask.CompletedTask;
    }

    public ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        StateChanged?.Invoke(this, CurrentState);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Throws OperationCanceledException if the token is already cancelled. Otherwise it does
    /// nothing and raises no event.
    /// </summary>
    public ValueTask RecoverPendingSessionAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.CompletedTask;
    }

    public ValueTask PrepareNewSessionAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Replaces the state before raising the event, so handlers receive the fresh default
        // instance, not the old one.
        CurrentState = new SessionOrchestratorState();
        StateChanged?.Invoke(this, CurrentState);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The enabled flag is discarded. The event still fires with the unchanged state.
    /// </summary>
    public ValueTask SetMicrophoneMixInAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        StateChanged?.Invoke(this, CurrentState);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The device id and name are discarded. As with the other setters, only the event fires.
    /// </summary>
    public ValueTask SetMicrophoneDeviceAsync(string deviceId, string deviceName, CancellationToken cancellationToken = default)
    {
        StateChanged?.Invoke(this, CurrentState);
        return ValueTask.CompletedTask;
    }
}
