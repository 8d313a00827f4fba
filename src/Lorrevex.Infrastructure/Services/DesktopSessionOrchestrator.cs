/*
 * Runs a listening session across the auth, billing, meeting-session, recognition, translation,
 * capture, recording and draft services. Start checks sign-in and billing, creates or resumes the
 * server session, opens the sockets and recording, then starts capture, whose chunks flow through
 * an unbounded channel to one pump feeding recognition and the recording. While active, four timer
 * loops update elapsed time, autosave, bill usage slices and ping translation. Stop cancels them,
 * releases live resources in order, bills the last slice and saves the completed session, keeping
 * a local draft if that save fails. Public operations queue on _operationGate; every state change
 * goes through UpdateState.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Lorrevex.Application.Abstractions;
using Lorrevex.Application.Exceptions;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Services;

internal sealed class DesktopSessionOrchestrator : ISessionOrchestrator, IAsyncDisposable
{
    /// <summary>
    /// Prefixed to a capture error reported after capture stopped while the session was active.
    /// </summary>
    private const string AudioRuntimeStoppedPrefix = "Audio runtime stopped: ";
    private const string BillingMeteringFailedText = "Billing usage metering failed. Please stop and restart the session.";
    private const string AutosaveFailedText = "Autosave failed. The session is still running locally.";
    private const string LocalRecordingFailedText = "Local recording failed while writing audio.";

    private readonly IAuthService _authService;
    private readonly IBillingService _billingService;
    private readonly IMeetingSessionService _meetingSessionService;
    private readonly ISttStreamingService _sttStreamingService;
    private readonly ITranslationStreamingService _translationStreamingService;
    private readonly IAudioCaptureService _audioCaptureService;
    private readonly ILocalAudioRecordingService _recordingService;
    private readonly ILocalRecordingCatalog _recordingCatalog;
    private readonly IDraftPersistenceService _draftPersistenceService;
    private readonly LorrevexEnvironmentOptions _options;
    private readonly ILogger<DesktopSessionOrchestrator> _logger;
    private readonly DesktopSessionOrchestratorTiming _timing;
    /// <summary>
    /// Guards only _state, and is held just long enough to apply one change.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Serializes the public start, stop, recover, prepare and runtime-config operations; the timer
    /// loops never take it.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Serializes server saves, so the revision returned by one save is in the state before the
    /// next save computes its own.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    private SessionOrchestratorState _state;
    private ISttStreamingSession? _sttSession;
    private ITranslationStreamingSession? _translationSession;
    /// <summary>
    /// Exists only while a session is live; when null, captured chunks are dropped.
    /// </summary>
    private Channel<AudioChunk>? _audioChannel;
    /// <summary>
    /// Start as completed tasks, so stop and dispose can await them before any session has run.
    /// </summary>
    private Task _audioPump = Task.CompletedTask;
    private CancellationTokenSource? _activeLoopsCancellation;
    private Task _activeLoops = Task.CompletedTask;
    /// <summary>
    /// Client-side session id used in drafts and billing event ids; renewed for each new session
    /// and by PrepareNewSessionAsync, but kept when an existing session is continued.
    /// </summary>
    private string _localSessionId = Guid.NewGuid().ToString("N");
    private string? _authUserId;
    /// <summary>
    /// Duration already accumulated by a resumed session; Elapsed adds the current run on top of
    /// it.
    /// </summary>
    private TimeSpan _elapsedBeforeStart;
    /// <summary>
    /// End of the last billed span; the next usage slice starts here.
    /// </summary>
    private DateTimeOffset _billedUntilUtc;
    /// <summary>
    /// Counts slices for event ids; it only grows, and the local session id keeps ids distinct
    /// across sessions.
    /// </summary>
    private int _usageSliceIndex;
    /// <summary>
    /// Highest transcript sequence issued so far; a new turn takes the next number.
    /// </summary>
    private int _lastSequence;
    /// <summary>
    /// Incremented with Interlocked on the capture thread and read with Volatile by the pump.
    /// </summary>
    private int _capturedChunkCount;

    public DesktopSessionOrchestrator(
        IAuthService authService,
        IBillingService billingService,
        IMeetingSessionService meetingSessionService,
        ISttStreamingService sttStreamingService,
        ITranslationStreamingService translationStreamingService,
        IAudioCaptureService audioCaptureService,
        ILocalAudioRecordingService recordingService,
        ILocalRecordingCatalog recordingCatalog,
        IDraftPersistenceService draftPersistenceService,
        LorrevexEnvironmentOptions options,
        ILogger<DesktopSessionOrchestrator> logger,
        DesktopSessionOrchestratorTiming? timing = null)
    {
        _authService = authService;
        _billingService = billingService;
        _meetingSessionService = meetingSessionService;
        _sttStreamingService = sttStreamingService;
        _translationStreamingService = translationStreamingService;
        _audioCaptureService = audioCaptureService;
        _recordingService = recordingService;
        _recordingCatalog = recordingCatalog;
        _draftPersistenceService = draftPersistenceService;
        _options = options;
        _logger = logger;
        _timing = timing ?? DesktopSessionOrchestratorTiming.Default;
        // Begins idle in the default workspace.
        _state = new SessionOrchestratorState { WorkspaceId = options.DefaultWorkspaceId };

        // Subscribed for the orchestrator's lifetime; DisposeAsync removes both handlers.
        _audioCaptureService.AudioChunkCaptured += OnAudioChunkCaptured;
        _audioCaptureService.StateChanged += OnAudioCaptureStateChanged;
    }

    public SessionOrchestratorState CurrentState
    {
        get
        {
            lock (_stateGate)
            {
                return _state;
            }
        }
    }

    public event EventHandler<SessionOrchestratorState>? StateChanged;

    public async ValueTask StartAsync(
        string title,
        string microphoneLabel,
        SessionRuntimeConfig runtimeConfig,
        bool continueCurrentSession = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(runtimeConfig);

        // Operations queue on the gate; a start while already active returns without error.
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            if (CurrentState.IsActive)
            {
                return;
            }

            // Busy is published before any network work so subscribers see the pending start.
            UpdateState(state => state with
            {
                IsBusy = true,
                ErrorText = null,
                StatusText = "Запускаем прослушивание...",
                MicrophoneLabel = microphoneLabel,
                RuntimeConfig = runtimeConfig
            });

            try
            {
                await StartCoreAsync(title, microphoneLabel, runtimeConfig, continueCurrentSession, cancellationToken);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Listening session could not be started.");
                // Any failure, including a billing rejection or timeout, releases whatever was
                // opened so far and returns to an inactive state before rethrowing to the caller.
                await ReleaseLiveResourcesAsync();
                UpdateState(state => state with
                {
                    IsBusy = false,
                    IsActive = false,
                    IsSttConnected = false,
                    IsTranslationConnected = false,
                    ActiveSinceUtc = null,
                    ErrorText = exception.Message,
                    StatusText = "Не удалось начать прослушивание."
                });
                throw;
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            // Stopping an idle orchestrator is a no-op.
            if (!CurrentState.IsActive)
            {
                return;
            }

            UpdateState(state => state with { IsBusy = true, StatusText = "Останавливаем прослушивание..." });
            await StopCoreAsync();
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async ValueTask RecoverPendingSessionAsync(CancellationToken cancellationToken = default)
    {
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            if (CurrentState.IsActive)
            {
                return;
            }

            // Recovery needs a draft owned by the signed-in user; a draft belonging to another
            // user is left in place.
            var draft = await _draftPersistenceService.LoadAsync(cancellationToken);
            var user = (await _authService.GetCurrentStateAsync(cancellationToken)).User;
            if (draft is null || user is null || !draft.BelongsToUser(user.Id))
            {
                return;
            }

            // A draft that never got a server id cannot be saved, so it is discarded.
            if (string.IsNullOrWhiteSpace(draft.MeetingSessionId))
            {
                await _draftPersistenceService.ClearAsync(cancellationToken);
                return;
            }

            // The draft's content is sent as a completed session with the draft's revision and
            // duration; if the update throws, the draft is not cleared and stays for the next
            // attempt.
            var session = new MeetingSession
            {
                Id = draft.MeetingSessionId,
                Revision = draft.MeetingSessionRevision,
                Status = MeetingSessionStatus.Completed,
                EndedAtUtc = DateTimeOffset.UtcNow,
                DurationSeconds = draft.DurationSeconds,
                InputLanguage = draft.RuntimeConfig.InputLanguage,
                TranslationEnabled = draft.RuntimeConfig.TranslationEnabled,
                TranslationLanguage = draft.RuntimeConfig.TranslationLanguage,
                RuntimeConfig = draft.RuntimeConfig,
                Transcript = draft.Transcript,
                Translations = draft.Translations,
                SummaryText = draft.SummaryText,
                ProtocolText = draft.ProtocolText,
                SuggestedAnswerText = draft.SuggestedAnswerText
            };

            var saved = await _meetingSessionService.UpdateAsync(session, cancellationToken);
            await _draftPersistenceService.ClearAsync(cancellationToken);
            UpdateState(state => state with
            {
                Session = saved,
                Elapsed = TimeSpan.FromSeconds(draft.DurationSeconds),
                StatusText = "Незавершённая сессия восстановлена и сохранена."
            });
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async ValueTask PrepareNewSessionAsync(CancellationToken cancellationToken = default)
    {
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            if (CurrentState.IsActive)
            {
                return;
            }

            // A fresh local id keeps the next session's billing event ids distinct; only the
            // billing summary and runtime config survive the reset.
            _localSessionId = Guid.NewGuid().ToString("N");
            UpdateState(state => new SessionOrchestratorState
            {
                WorkspaceId = _options.DefaultWorkspaceId,
                BillingSummary = state.BillingSummary,
                RuntimeConfig = state.RuntimeConfig
            });
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Microphone changes go through ChangeRuntimeConfigAsync, which restarts capture when a
    /// session is active.
    /// </summary>
    public ValueTask SetMicrophoneMixInAsync(bool enabled, CancellationToken cancellationToken = default)
        => ChangeRuntimeConfigAsync(config => config with { StartWithMicrophone = enabled }, cancellationToken);

    /// <summary>
    /// A null id or name is stored as an empty string.
    /// </summary>
    public ValueTask SetMicrophoneDeviceAsync(
        string? deviceId,
        string? deviceName,
        CancellationToken cancellationToken = default)
        => ChangeRuntimeConfigAsync(
            config => config with
            {
                MicrophoneDeviceId = deviceId ?? string.Empty,
                MicrophoneDeviceName = deviceName ?? string.Empty
            },
            cancellationToken);

    /// <summary>
    /// Releases the live sockets, capture and recording when the app's services are disposed; an active
    /// session is left as its draft, which <see cref="RecoverPendingSessionAsync"/> saves on the next start.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Handlers are removed first, so late chunks or capture state changes no longer touch this
        // instance.
        _audioCaptureService.AudioChunkCaptured -= OnAudioChunkCaptured;
        _audioCaptureService.StateChanged -= OnAudioCaptureStateChanged;
        // The timer loops are awaited before release, so no autosave or heartbeat runs against
        // closed resources.
        _activeLoopsCancellation?.Cancel();
        await _activeLoops;
        await ReleaseLiveResourcesAsync();
    }

    private async Task StartCoreAsync(
        string title,
        string microphoneLabel,
        SessionRuntimeConfig runtimeConfig,
        bool continueCurrentSession,
        CancellationToken cancellationToken)
    {
        // Sign-in is required; the user id is kept later for drafts.
        var user = (await _authService.GetCurrentStateAsync(cancellationToken)).User;
        if (user is null || string.IsNullOrWhiteSpace(user.Id))
        {
            throw new InvalidOperationException("Войдите в аккаунт, чтобы начать прослушивание.");
        }

        // One deadline covers the billing check and server session creation together.
        using var startupTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        startupTimeout.CancelAfter(_timing.StartupNetworkTimeout);

        var billing = await _billingService.GetSummaryAsync(startupTimeout.Token);
        // The summary is published even when it refuses the start, so subscribers see why.
        UpdateState(state => state with { BillingSummary = billing });
        if (!billing.CanUseTranscription)
        {
            // An expired subscription gets its own message; any other refusal is reported as no
            // remaining minutes.
            throw new BillingUsageRejectedException(billing.SubscriptionStatus is "expired"
                ? "Подписка истекла. Продлите её, чтобы начать прослушивание."
                : "Нет доступных минут для распознавания речи. Пополните баланс, чтобы начать прослушивание.");
        }

        var current = CurrentState.Session;
        MeetingSession session;
        // Continuing reopens the current session with its duration and highest sequence: a
        // transcript numbered 1 to 7 sets _lastSequence to 7, so the next new turn gets 8, and an
        // empty transcript yields 0.
        if (continueCurrentSession && !string.IsNullOrWhiteSpace(current?.Id))
        {
            session = current with { Status = MeetingSessionStatus.Active, EndedAtUtc = null, RuntimeConfig = runtimeConfig };
            _elapsedBeforeStart = TimeSpan.FromSeconds(current.DurationSeconds);
            _lastSequence = current.Transcript.Select(turn => turn.Sequence).DefaultIfEmpty(0).Max();
        }
        else
        {
            // Otherwise the server creates a session, and the local id, elapsed time and sequence
            // all restart.
            session = await _meetingSessionService.StartAsync(
                _options.DefaultWorkspaceId,
                title,
                microphoneLabel,
                runtimeConfig,
                startupTimeout.Token);
            session = session with { Title = title, Status = MeetingSessionStatus.Active, RuntimeConfig = runtimeConfig };
            _localSessionId = Guid.NewGuid().ToString("N");
            _elapsedBeforeStart = TimeSpan.Zero;
            _lastSequence = 0;
        }

        _authUserId = user.Id;
        UpdateState(state => state with { Session = session, WorkspaceId = _options.DefaultWorkspaceId });

        // A separate deadline for the socket connections, shared by recognition and translation.
        using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            connectTimeout.CancelAfter(_timing.LiveSocketConnectTimeout);
            // A recognition connect failure aborts the start; once open, the socket's completion
            // is watched in the background.
            var sttSession = await _sttStreamingService.OpenSessionAsync(OnTranscriptAsync, runtimeConfig, connectTimeout.Token);
            _sttSession = sttSession;
            _ = ObserveLiveSocketAsync(sttSession.Completion, isStt: true);

            if (runtimeConfig.TranslationEnabled)
            {
                // Translation is optional: a failure or connect timeout only records an error,
                // while cancellation by the caller propagates and aborts the start.
                try
                {
                    var translationSession = await _translationStreamingService.OpenSessionAsync(
                        _options.DefaultWorkspaceId,
                        session.Id,
                        runtimeConfig,
                        OnTranslationAsync,
                        connectTimeout.Token);
                    _translationSession = translationSession;
                    _ = ObserveLiveSocketAsync(translationSession.Completion, isStt: false);
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning(exception, "Live translation could not be connected.");
                    UpdateState(state => state with
                    {
                        ErrorText = $"Онлайн-перевод недоступен: {exception.Message}",
                        TranslationStatusText = "Онлайн-перевод не подключён."
                    });
                }
            }
        }

        if (runtimeConfig.RecordingEnabled)
        {
            // Recording starts before capture so the pump can write the first chunks.
            await _recordingService.StartAsync(session.Id, title, runtimeConfig, cancellationToken);
        }

        // The channel and its single-reader pump exist before capture starts, because
        // OnAudioChunkCaptured drops chunks while _audioChannel is null.
        var audioChannel = Channel.CreateUnbounded<AudioChunk>(new UnboundedChannelOptions { SingleReader = true });
        _capturedChunkCount = 0;
        _audioChannel = audioChannel;
        _audioPump = Task.Run(() => PumpAudioAsync(audioChannel.Reader));
        await _audioCaptureService.StartAsync(runtimeConfig, cancellationToken);

        // A draft is written before the session goes active, so an abrupt exit leaves something
        // RecoverPendingSessionAsync can save.
        await SaveDraftAsync(CurrentState, cancellationToken);
        var now = DateTimeOffset.UtcNow;
        // Billing begins at the moment the session becomes active.
        _billedUntilUtc = now;
        // Recognition is marked connected because its socket opened above; translation status
        // depends on whether its socket did.
        UpdateState(state => state with
        {
            IsBusy = false,
            IsActive = true,
            ActiveSinceUtc = now,
            Elapsed = _elapsedBeforeStart,
            CapturedAudioChunkCount = 0,
            SentAudioChunkCount = 0,
            LocalRecordingPath = null,
            StatusText = "Идёт прослушивание.",
            IsSttConnected = true,
            TranscriptStatusText = "Распознавание речи подключено.",
            IsTranslationConnected = _translationSession is not null,
            TranslationStatusText = _translationSession is not null
                ? "Онлайн-перевод подключён."
                : runtimeConfig.TranslationEnabled ? state.TranslationStatusText : "Онлайн-перевод выключен.",
            LocalRecordingStatusText = runtimeConfig.RecordingEnabled
                ? "Идёт локальная запись."
                : "Локальная запись отключена."
        });

        // The periodic loops start last, once the state is active: elapsed every second, the
        // others at the configured intervals, each waiting one interval before its first run.
        _activeLoopsCancellation = new CancellationTokenSource();
        var token = _activeLoopsCancellation.Token;
        _activeLoops = Task.WhenAll(
            RunEveryAsync(TimeSpan.FromSeconds(1), UpdateElapsed, token),
            RunEveryAsync(_timing.PeriodicAutosaveInterval, AutosaveAsync, token),
            RunEveryAsync(_timing.BillingHeartbeatInterval, BillingHeartbeatAsync, token),
            RunEveryAsync(_timing.TranslationPingInterval, PingTranslationAsync, token));
    }

    private async Task StopCoreAsync()
    {
        // Loops are stopped and awaited first, so no autosave or heartbeat overlaps the final save
        // and final slice.
        _activeLoopsCancellation?.Cancel();
        await _activeLoops;
        _activeLoopsCancellation?.Dispose();
        _activeLoopsCancellation = null;

        // The recording path is read before the recording is stopped.
        var recordingPath = CurrentState.RuntimeConfig.RecordingEnabled ? _recordingService.CurrentFilePath : null;
        await ReleaseLiveResourcesAsync();
        // Elapsed is finalized while ActiveSinceUtc is still set.
        UpdateElapsed();

        var state = CurrentState;
        // Stop is reached only while active, and a start reaches active only after setting
        // Session.
        var session = state.Session!;
        string? errorText = null;
        if (recordingPath is not null)
        {
            try
            {
                await _recordingCatalog.SaveAsync(session.Id, recordingPath);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Local recording could not be saved to the catalog.");
                errorText = LocalRecordingFailedText;
            }
        }

        try
        {
            // The last slice runs without cancellation; a rejection shows its reason, any other
            // failure the metering text.
            await RecordUsageSliceAsync(CancellationToken.None);
        }
        catch (BillingUsageRejectedException exception)
        {
            errorText = exception.Message;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The last usage slice could not be recorded.");
            errorText = BillingMeteringFailedText;
        }

        // Duration is truncated to whole seconds and every open turn is marked final.
        var completed = session with
        {
            Status = MeetingSessionStatus.Completed,
            EndedAtUtc = DateTimeOffset.UtcNow,
            DurationSeconds = (int)state.Elapsed.TotalSeconds,
            Transcript = CloseOpenTurns(session.Transcript)
        };

        var statusText = "Прослушивание остановлено.";
        try
        {
            // If the server save fails, the completed session is kept as a local draft for
            // RecoverPendingSessionAsync and the status says so.
            completed = await SaveSessionAsync(completed, CancellationToken.None);
            await _draftPersistenceService.ClearAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The stopped session could not be saved to the server.");
            await SaveDraftAsync(state with { Session = completed }, CancellationToken.None);
            errorText = $"Не удалось сохранить сессию на сервере: {exception.Message}";
            statusText = "Прослушивание остановлено, сессия сохранена локально.";
        }

        // Later failures overwrite earlier ones in errorText (recording, then billing, then save);
        // with none, the existing error stays.
        UpdateState(current => current with
        {
            IsBusy = false,
            IsActive = false,
            ActiveSinceUtc = null,
            Session = completed,
            ErrorText = errorText ?? current.ErrorText,
            StatusText = statusText,
            IsSttConnected = false,
            TranscriptStatusText = "Распознавание речи остановлено.",
            IsTranslationConnected = false,
            TranslationStatusText = "Онлайн-перевод остановлен.",
            AudioStatusText = "Захват звука остановлен.",
            LocalRecordingPath = recordingPath,
            LocalRecordingStatusText = recordingPath is null
                ? "Локальная запись отключена."
                : $"Запись сохранена: {recordingPath}"
        });
    }

    /// <summary>
    /// Order matters: capture stops first so no new chunks arrive, completing the channel lets the
    /// pump drain what is queued, and awaiting the pump means those chunks reach recognition and
    /// the recording before either closes. Each field is cleared before its resource is closed, and
    /// every step's failure is logged and skipped so later steps still run.
    /// </summary>
    private async Task ReleaseLiveResourcesAsync()
    {
        var audioChannel = _audioChannel;
        _audioChannel = null;
        await IgnoreFailureAsync(() => _audioCaptureService.StopAsync().AsTask(), "audio capture stop");
        audioChannel?.Writer.TryComplete();
        await IgnoreFailureAsync(() => _audioPump, "audio pump");

        var sttSession = _sttSession;
        _sttSession = null;
        if (sttSession is not null)
        {
            await IgnoreFailureAsync(() => sttSession.CloseAsync().AsTask(), "STT close");
            await IgnoreFailureAsync(() => sttSession.DisposeAsync().AsTask(), "STT dispose");
        }

        var translationSession = _translationSession;
        _translationSession = null;
        if (translationSession is not null)
        {
            await IgnoreFailureAsync(() => translationSession.CloseAsync().AsTask(), "translation close");
            await IgnoreFailureAsync(() => translationSession.DisposeAsync().AsTask(), "translation dispose");
        }

        await IgnoreFailureAsync(() => _recordingService.StopAsync().AsTask(), "recording stop");
    }

    private async ValueTask ChangeRuntimeConfigAsync(
        Func<SessionRuntimeConfig, SessionRuntimeConfig> change,
        CancellationToken cancellationToken)
    {
        await _operationGate.WaitAsync(cancellationToken);
        try
        {
            // The change is applied to the state's config and, only for an active session, to the
            // session's own config.
            var state = UpdateState(current => current with
            {
                RuntimeConfig = change(current.RuntimeConfig),
                Session = current.Session is null || !current.IsActive
                    ? current.Session
                    : current.Session with { RuntimeConfig = change(current.Session.RuntimeConfig) }
            });

            // An active session restarts capture with the new config; when idle, the config just
            // waits for the next start.
            if (state.IsActive)
            {
                await _audioCaptureService.StopAsync(cancellationToken);
                await _audioCaptureService.StartAsync(state.RuntimeConfig, cancellationToken);
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// The last non-final turn is the open one. An utterance end finalizes it and is ignored with
    /// none open; any other update replaces it, keeping its sequence, or appends a new turn with
    /// the next sequence. For example, with turn 1 final and 2 open, an interim update rewrites 2,
    /// a final one marks 2 final and sends it for translation, and the next update starts turn 3.
    /// </summary>
    private async ValueTask OnTranscriptAsync(SttTranscriptUpdate update)
    {
        TranscriptTurn? closedTurn = null;
        UpdateState(state =>
        {
            if (state.Session is null)
            {
                return state;
            }

            var turns = state.Session.Transcript.ToList();
            var openIndex = turns.FindLastIndex(turn => !turn.IsFinal);
            if (update.IsUtteranceEnd)
            {
                if (openIndex < 0)
                {
                    // Returning the same state skips the StateChanged event.
                    return state;
                }

                closedTurn = turns[openIndex] with { IsFinal = true, UpdatedAtUtc = update.UpdatedAtUtc };
                turns[openIndex] = closedTurn;
            }
            else
            {
                // This runs inside UpdateState's lock, which serializes the increment of
                // _lastSequence.
                var turn = new TranscriptTurn
                {
                    Sequence = openIndex >= 0 ? turns[openIndex].Sequence : ++_lastSequence,
                    Text = update.Text,
                    IsFinal = update.IsFinal,
                    StartSeconds = update.StartSeconds,
                    DurationSeconds = update.DurationSeconds,
                    Confidence = update.Confidence,
                    UpdatedAtUtc = update.UpdatedAtUtc
                };
                if (openIndex >= 0)
                {
                    turns[openIndex] = turn;
                }
                else
                {
                    turns.Add(turn);
                }

                closedTurn = turn.IsFinal ? turn : null;
            }

            return state with { Session = state.Session with { Transcript = turns } };
        });

        // Only finalized turns go to translation, and only while its socket reports connected; a
        // failed send is logged and the turn is not resent.
        if (closedTurn is not null && _translationSession is { IsConnected: true } translationSession)
        {
            try
            {
                await translationSession.SendTurnAsync(closedTurn);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "A transcript turn could not be sent for translation.");
            }
        }
    }

    /// <summary>
    /// Revisions are matched by source sequence: a newer or equal revision replaces the stored one,
    /// an older one is dropped (stored 3, incoming 2 keeps 3), and an update without a source
    /// sequence is always appended.
    /// </summary>
    private ValueTask OnTranslationAsync(TranslationLiveUpdate update)
    {
        var revision = new TranslationRevision
        {
            Revision = update.Revision,
            SourceSequence = update.SourceSequence,
            Language = update.Language,
            Text = update.Text,
            IsFinal = update.IsFinal,
            UpdatedAtUtc = update.UpdatedAtUtc
        };

        UpdateState(state =>
        {
            if (state.Session is null)
            {
                return state;
            }

            var translations = state.Session.Translations.ToList();
            var index = update.SourceSequence is null
                ? -1
                : translations.FindIndex(item => item.SourceSequence == update.SourceSequence);
            if (index < 0)
            {
                translations.Add(revision);
            }
            else if (translations[index].Revision <= revision.Revision)
            {
                translations[index] = revision;
            }
            else
            {
                return state;
            }

            return state with { Session = state.Session with { Translations = translations } };
        });

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Raised from the capture service's mix loop thread; a chunk counts as captured only if it
    /// entered the channel, which fails once the channel is completed or absent.
    /// </summary>
    private void OnAudioChunkCaptured(object? sender, AudioChunk chunk)
    {
        if (_audioChannel?.Writer.TryWrite(chunk) == true)
        {
            Interlocked.Increment(ref _capturedChunkCount);
        }
    }

    private void OnAudioCaptureStateChanged(object? sender, AudioCaptureState captureState)
    {
        // Capture events outside a starting or active session are ignored.
        if (!CurrentState.IsActive && !CurrentState.IsBusy)
        {
            return;
        }

        // An empty capture message keeps the existing error. A message from capture that stopped
        // during an active session gets the runtime-stopped prefix; during startup, or while
        // capture continues, it is shown as is.
        UpdateState(state => state with
        {
            AudioStatusText = captureState.IsCapturing ? "Захват звука запущен." : "Захват звука остановлен.",
            IsEchoCancellationEnabled = captureState.IsEchoCancellationEnabled,
            EchoCancellationStatusText = string.IsNullOrWhiteSpace(captureState.EchoCancellationStatusText)
                ? state.EchoCancellationStatusText
                : captureState.EchoCancellationStatusText,
            ErrorText = string.IsNullOrWhiteSpace(captureState.ErrorText)
                ? state.ErrorText
                : captureState.IsCapturing || !state.IsActive
                    ? captureState.ErrorText
                    : AudioRuntimeStoppedPrefix + captureState.ErrorText
        });
    }

    /// <summary>
    /// The channel's single reader, ending when the channel is completed and drained. Each chunk
    /// goes to recognition only while connected; a failed send is logged and the chunk counts as
    /// captured but not sent.
    /// </summary>
    private async Task PumpAudioAsync(ChannelReader<AudioChunk> reader)
    {
        var recordingFailed = false;
        await foreach (var chunk in reader.ReadAllAsync())
        {
            var sent = false;
            if (_sttSession is { IsConnected: true } sttSession)
            {
                try
                {
                    await sttSession.SendAudioAsync(chunk);
                    sent = true;
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "An audio chunk could not be sent to speech recognition.");
                }
            }

            // After the first write failure the recording is not attempted again in this run, so
            // the error is set once.
            if (!recordingFailed)
            {
                try
                {
                    await _recordingService.WriteAsync(chunk);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "An audio chunk could not be written to the local recording.");
                    recordingFailed = true;
                    UpdateState(state => state with { ErrorText = LocalRecordingFailedText });
                }
            }

            // Counters are published per chunk; the captured count may already include chunks
            // still queued.
            var captured = Volatile.Read(ref _capturedChunkCount);
            UpdateState(state => state with
            {
                CapturedAudioChunkCount = captured,
                SentAudioChunkCount = state.SentAudioChunkCount + (sent ? 1 : 0)
            });
        }
    }

    /// <summary>
    /// Cancellation is a normal end and a clean completion needs nothing; a failure marks only the
    /// affected socket as disconnected, and only while the session is active.
    /// </summary>
    private async Task ObserveLiveSocketAsync(Task completion, bool isStt)
    {
        try
        {
            await completion;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A live socket failed while listening.");
            UpdateState(state => !state.IsActive
                ? state
                : isStt
                    ? state with
                    {
                        ErrorText = exception.Message,
                        IsSttConnected = false,
                        TranscriptStatusText = "Распознавание речи отключено.",
                        StatusText = "Распознавание речи прервано."
                    }
                    : state with
                    {
                        ErrorText = exception.Message,
                        IsTranslationConnected = false,
                        TranslationStatusText = "Онлайн-перевод отключён."
                    });
        }
    }

    /// <summary>
    /// The first run comes one interval after start, and the next tick waits for the action to
    /// finish. Cancellation ends the loop quietly; any other exception would end _activeLoops with
    /// that exception, so each action handles its own failures.
    /// </summary>
    private async Task RunEveryAsync(TimeSpan interval, Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await action(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Adapter for synchronous actions such as UpdateElapsed.
    /// </summary>
    private Task RunEveryAsync(TimeSpan interval, Action action, CancellationToken cancellationToken)
        => RunEveryAsync(interval, _ => { action(); return Task.CompletedTask; }, cancellationToken);

    private void UpdateElapsed()
    {
        // Carried time plus time since activation: 120 s carried and 30 s active give 150 s.
        // Without ActiveSinceUtc the same state is returned and nothing is raised.
        UpdateState(state => state.ActiveSinceUtc is { } since
            ? state with { Elapsed = _elapsedBeforeStart + (DateTimeOffset.UtcNow - since) }
            : state);
    }

    private async Task AutosaveAsync(CancellationToken cancellationToken)
    {
        // The server save uses this snapshot; the draft reads CurrentState again to pick up the
        // revision that save stored.
        var state = CurrentState;
        try
        {
            try
            {
                await SaveSessionAsync(state.Session! with { DurationSeconds = (int)state.Elapsed.TotalSeconds }, cancellationToken);
            }
            finally
            {
                // The draft is written even when the server save fails.
                await SaveDraftAsync(CurrentState, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Autosave of the active session failed.");
            // The failure is reported but the session keeps running; cancellation passes through
            // to RunEveryAsync.
            UpdateState(current => current with { ErrorText = AutosaveFailedText });
        }
    }

    private async Task BillingHeartbeatAsync(CancellationToken cancellationToken)
    {
        try
        {
            await RecordUsageSliceAsync(cancellationToken);
        }
        catch (BillingUsageRejectedException exception)
        {
            // Stopping must run off this loop: StopCoreAsync awaits _activeLoops, which includes
            // this heartbeat, so awaiting StopAsync here would never finish. The reason is set
            // after the stop so it is the error left showing.
            _ = Task.Run(async () =>
            {
                await StopAsync();
                UpdateState(state => state with { ErrorText = exception.Message });
            });
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Billing heartbeat failed.");
            // Other metering failures only flag the error; the session continues and the next
            // heartbeat bills the still-unbilled span.
            UpdateState(state => state with { ErrorText = BillingMeteringFailedText });
        }
    }

    private async Task PingTranslationAsync(CancellationToken cancellationToken)
    {
        // Keep-alive pings go only to a connected translation socket; failures are logged at debug
        // level.
        if (_translationSession is { IsConnected: true } translationSession)
        {
            try
            {
                await translationSession.SendPingAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogDebug(exception, "Translation ping failed.");
            }
        }
    }

    private async Task RecordUsageSliceAsync(CancellationToken cancellationToken)
    {
        // Bills whole seconds since the last slice and advances by exactly those seconds, so
        // fractions carry over: 59.7 s since _billedUntilUtc bills 59 s and leaves 0.7 s for the
        // next slice. Under one second, or without a session, nothing is sent.
        var startedAt = _billedUntilUtc;
        var seconds = (int)(DateTimeOffset.UtcNow - startedAt).TotalSeconds;
        var session = CurrentState.Session;
        if (seconds <= 0 || session is null)
        {
            return;
        }

        // The event id combines local session, server session and slice index; index and
        // billed-until advance only after the service returns, so a failed call is retried later
        // under the same id with a longer span.
        var usageEvent = new BillingUsageEventInput
        {
            EventId = $"{_localSessionId}:{session.Id}:{_usageSliceIndex}",
            ClientSessionId = _localSessionId,
            MeetingSessionId = session.Id,
            SourceApp = session.RuntimeConfig.Client,
            StartedAt = startedAt,
            EndedAt = startedAt.AddSeconds(seconds),
            DurationSeconds = seconds
        };

        var result = await _billingService.RecordUsageEventsAsync([usageEvent], cancellationToken);
        _usageSliceIndex++;
        _billedUntilUtc = usageEvent.EndedAt;
        // Remaining time and permission are copied into the billing summary, creating one if none
        // was loaded.
        if (result.Usage is { } usage)
        {
            UpdateState(state => state with
            {
                BillingSummary = (state.BillingSummary ?? new BillingSummary()) with
                {
                    RemainingSeconds = usage.RemainingSeconds,
                    CanUseTranscription = usage.CanUseTranscription
                }
            });
        }

        // The counters have already advanced, so a rejected slice is not resent; the first
        // rejection's reason is thrown for the caller to handle.
        if (result.RejectedEvents.FirstOrDefault() is { } rejected)
        {
            throw new BillingUsageRejectedException(rejected.Reason);
        }
    }

    private async Task<MeetingSession> SaveSessionAsync(MeetingSession session, CancellationToken cancellationToken)
    {
        await _saveGate.WaitAsync(cancellationToken);
        try
        {
            // For the current session the higher of the given and stored revisions is sent, so an
            // older snapshot never goes out with a revision below one a previous save returned.
            var revision = CurrentState.Session?.Id == session.Id
                ? Math.Max(session.Revision, CurrentState.Session.Revision)
                : session.Revision;
            var saved = await _meetingSessionService.UpdateAsync(session with { Revision = revision }, cancellationToken);
            // The returned revision is written back only if the state still holds the same
            // session.
            UpdateState(state => state.Session?.Id == saved.Id
                ? state with { Session = state.Session with { Revision = saved.Revision } }
                : state);
            // Returns the caller's content with the server's revision, not the server's copy of
            // the session.
            return session with { Revision = saved.Revision };
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private async Task SaveDraftAsync(SessionOrchestratorState state, CancellationToken cancellationToken)
    {
        // Nothing is saved without a session; the live preview is the last turn's text.
        var session = state.Session;
        if (session is null)
        {
            return;
        }

        await _draftPersistenceService.SaveAsync(
            new SessionDraft
            {
                LocalSessionId = _localSessionId,
                MeetingSessionId = session.Id,
                MeetingSessionRevision = session.Revision,
                AuthUserId = _authUserId,
                DurationSeconds = (int)state.Elapsed.TotalSeconds,
                LivePreview = session.Transcript.LastOrDefault()?.Text ?? string.Empty,
                RuntimeConfig = session.RuntimeConfig,
                Transcript = session.Transcript,
                Translations = session.Translations,
                SummaryText = session.SummaryText,
                ProtocolText = session.ProtocolText,
                SuggestedAnswerText = session.SuggestedAnswerText
            },
            cancellationToken);
    }

    /// <summary>
    /// Marks every unfinished turn final and leaves the rest unchanged.
    /// </summary>
    private static IReadOnlyList<TranscriptTurn> CloseOpenTurns(IReadOnlyList<TranscriptTurn> turns)
        => turns.Select(turn => turn.IsFinal ? turn : turn with { IsFinal = true }).ToArray();

    /// <summary>
    /// Taking a delegate lets a synchronous throw from starting the call be caught as well as a
    /// failed task.
    /// </summary>
    private async Task IgnoreFailureAsync(Func<Task> action, string step)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Ignoring a failure during {Step}.", step);
        }
    }

    /// <summary>
    /// The change function runs under _stateGate and must stay short; returning the same instance
    /// means no change and raises no event. The event carries the stored state and is raised after
    /// the lock is released.
    /// </summary>
    private SessionOrchestratorState UpdateState(Func<SessionOrchestratorState, SessionOrchestratorState> change)
    {
        SessionOrchestratorState next;
        lock (_stateGate)
        {
            next = change(_state);
            if (ReferenceEquals(next, _state))
            {
                return next;
            }

            _state = next;
        }

        StateChanged?.Invoke(this, next);
        return next;
    }
}
