/*
 * Polls every two seconds on the UI dispatcher for a running meeting and offers to start or stop a
 * listening session through prompt windows. Each poll reads the session orchestrator's state and
 * skips while it is busy. Otherwise it scans audio and window signals into at most one
 * DetectedMeeting, then routes to idle handling, which raises Start prompts, or listening
 * handling, which raises End prompts. Start and End prompts share one visible-prompt slot, so
 * showing one closes the other. Per-key dictionaries of presentation and dismissal times throttle
 * repeat prompts for the same meeting.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;

namespace Lorrevex.App.Services.MeetingDetection;

internal sealed class MeetingDetectionCoordinator
{
    private static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// An audio-only detection must persist this long before a Start prompt; with 2-second polling
    /// it passes on the poll six seconds after first sighting.
    /// </summary>
    private static readonly TimeSpan AudioOutputConfirmationInterval = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Time without any detected meeting while listening before the End prompt is offered.
    /// </summary>
    private static readonly TimeSpan MeetingEndGraceInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Cooldowns are kept per prompt kind and per meeting key: a dismissed prompt stays silent for
    /// 10 minutes, a presented one for 2 minutes.
    /// </summary>
    private static readonly TimeSpan DismissCooldown = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan PresentCooldown = TimeSpan.FromMinutes(2);

    private readonly WindowsMeetingWindowScanner _windowScanner;
    private readonly WindowsMeetingAudioScanner _audioScanner;
    private readonly ISessionOrchestrator _sessionOrchestrator;
    private readonly AppSettingsService _settingsService;
    private readonly ILogger<MeetingDetectionCoordinator> _logger;
    /// <summary>
    /// Map DetectedMeeting.Key to the UTC time a prompt of that kind was dismissed or shown; a new
    /// event for the same key overwrites the old time.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _dismissedStartPrompts = new();
    private readonly Dictionary<string, DateTimeOffset> _presentedStartPrompts = new();
    private readonly Dictionary<string, DateTimeOffset> _dismissedEndPrompts = new();
    private readonly Dictionary<string, DateTimeOffset> _presentedEndPrompts = new();

    private DispatcherQueueTimer? _timer;
    private MeetingDetectionPromptWindow? _visiblePrompt;
    private MeetingPromptKind? _visiblePromptKind;
    private string? _visiblePromptKey;
    /// <summary>
    /// Audio-only candidate being confirmed: its key and the time it was first seen.
    /// </summary>
    private string? _pendingAudioKey;
    private DateTimeOffset? _pendingAudioFirstSeenAt;
    /// <summary>
    /// Last meeting seen while listening and when it was seen; these drive the End-prompt grace
    /// period.
    /// </summary>
    private DetectedMeeting? _activeMeeting;
    private DateTimeOffset? _activeMeetingLastSeenAt;
    /// <summary>
    /// Set for the duration of a poll, so a tick that arrives mid-poll returns immediately.
    /// </summary>
    private bool _isPolling;

    public MeetingDetectionCoordinator(
        WindowsMeetingWindowScanner windowScanner,
        WindowsMeetingAudioScanner audioScanner,
        ISessionOrchestrator sessionOrchestrator,
        AppSettingsService settingsService,
        ILogger<MeetingDetectionCoordinator> logger)
    {
        _windowScanner = windowScanner;
        _audioScanner = audioScanner;
        _sessionOrchestrator = sessionOrchestrator;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// A second call does nothing; the first poll runs immediately instead of waiting for the first
    /// tick.
    /// </summary>
    public void Start(DispatcherQueue dispatcherQueue)
    {
        if (_timer is not null)
        {
            return;
        }

        _timer = dispatcherQueue.CreateTimer();
        _timer.Interval = PollingInterval;
        _timer.Tick += async (_, _) => await PollOnceAsync();
        _timer.Start();
        _ = PollOnceAsync();
    }

    private async Task PollOnceAsync()
    {
        if (_isPolling)
        {
            return;
        }

        _isPolling = true;
        try
        {
            var state = _sessionOrchestrator.CurrentState;
            // A busy session skips the whole poll, leaving prompts and tracked state untouched.
            if (state.IsBusy)
            {
                return;
            }

            var meeting = ScanForMeeting();
            var now = DateTimeOffset.UtcNow;
            if (state.IsActive)
            {
                await HandleListeningStateAsync(meeting, now);
                return;
            }

            await HandleIdleStateAsync(meeting, now);
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level and swallowed, so the timer keeps polling.
            _logger.LogDebug(ex, "Meeting detection poll failed.");
        }
        finally
        {
            _isPolling = false;
        }
    }

    private Task HandleIdleStateAsync(DetectedMeeting? meeting, DateTimeOffset now)
    {
        // Not listening, so any End prompt is obsolete and the tracked meeting is forgotten; a
        // later session starts its grace period fresh.
        if (_visiblePromptKind == MeetingPromptKind.End)
        {
            CloseVisiblePrompt();
        }
        _activeMeeting = null;
        _activeMeetingLastSeenAt = null;

        if (meeting is null)
        {
            _pendingAudioKey = null;
            _pendingAudioFirstSeenAt = null;
            return Task.CompletedTask;
        }

        // Window detections prompt at once; audio-only ones must keep the same key across polls
        // for AudioOutputConfirmationInterval, and a new key restarts the clock.
        if (meeting.DetectionSource == MeetingDetectionSource.AudioOutput)
        {
            if (!string.Equals(_pendingAudioKey, meeting.Key, StringComparison.Ordinal))
            {
                _pendingAudioKey = meeting.Key;
                _pendingAudioFirstSeenAt = now;
                return Task.CompletedTask;
            }

            // Example: if first seen at 10:00:00, the polls at :02 and :04 return here and the
            // poll at :06 falls through to the prompt.
            if (now - (_pendingAudioFirstSeenAt ?? now) < AudioOutputConfirmationInterval)
            {
                return Task.CompletedTask;
            }
        }

        ShowPromptIfAllowed(MeetingPromptKind.Start, meeting, now);
        return Task.CompletedTask;
    }

    private Task HandleListeningStateAsync(DetectedMeeting? meeting, DateTimeOffset now)
    {
        // Listening has begun, so a Start prompt no longer applies.
        if (_visiblePromptKind == MeetingPromptKind.Start)
        {
            CloseVisiblePrompt();
        }

        if (meeting is not null)
        {
            // Any detected meeting refreshes the tracked one, and an End prompt for that same key
            // is withdrawn because the meeting reappeared.
            _activeMeeting = meeting;
            _activeMeetingLastSeenAt = now;
            if (_visiblePromptKind == MeetingPromptKind.End &&
                string.Equals(_visiblePromptKey, meeting.Key, StringComparison.Ordinal))
            {
                CloseVisiblePrompt();
            }

            return Task.CompletedTask;
        }

        // Nothing to end if no meeting has been seen since listening began.
        if (_activeMeeting is null || _activeMeetingLastSeenAt is null)
        {
            return Task.CompletedTask;
        }

        // Example: if last seen at t=100 s, an empty poll at t=158 s stays quiet and the one at
        // t=160 s reaches the End prompt.
        if (now - _activeMeetingLastSeenAt is { } elapsed && elapsed < MeetingEndGraceInterval)
        {
            return Task.CompletedTask;
        }

        ShowPromptIfAllowed(MeetingPromptKind.End, _activeMeeting, now);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both scanners run on each poll. The first window signal wins and is marked audio-active when
    /// any audio signal shares its process id or app. Otherwise the first audio signal yields an
    /// audio-only meeting with no window title.
    /// </summary>
    private DetectedMeeting? ScanForMeeting()
    {
        var audioSignals = _audioScanner.Scan();
        var windowSignals = _windowScanner.Scan();
        var windowSignal = windowSignals.FirstOrDefault();
        if (windowSignal is not null)
        {
            var hasMatchingAudio = audioSignals.Any(signal =>
                signal.ProcessId == windowSignal.ProcessId ||
                signal.MeetingApp == windowSignal.MeetingApp);
            return new DetectedMeeting(
                windowSignal.MeetingApp,
                windowSignal.AppName,
                windowSignal.ProcessId,
                windowSignal.WindowTitle,
                hasMatchingAudio,
                MeetingDetectionSource.WindowSignal);
        }

        var audioSignal = audioSignals.FirstOrDefault();
        if (audioSignal is not null)
        {
            return new DetectedMeeting(
                audioSignal.MeetingApp,
                audioSignal.AppName,
                audioSignal.ProcessId,
                null!,
                true,
                MeetingDetectionSource.AudioOutput);
        }

        return null;
    }

    /// <summary>
    /// Checks the dismissal cooldown, then the presentation cooldown, then whether this exact
    /// prompt is already visible; any hit returns without change.
    /// </summary>
    private void ShowPromptIfAllowed(MeetingPromptKind kind, DetectedMeeting meeting, DateTimeOffset now)
    {
        var dismissed = kind == MeetingPromptKind.Start ? _dismissedStartPrompts : _dismissedEndPrompts;
        var presented = kind == MeetingPromptKind.Start ? _presentedStartPrompts : _presentedEndPrompts;
        if (dismissed.TryGetValue(meeting.Key, out var dismissedAt) && now - dismissedAt < DismissCooldown)
        {
            return;
        }

        if (presented.TryGetValue(meeting.Key, out var presentedAt) && now - presentedAt < PresentCooldown)
        {
            return;
        }

        if (_visiblePromptKind == kind && string.Equals(_visiblePromptKey, meeting.Key, StringComparison.Ordinal))
        {
            return;
        }

        // Replaces any other visible prompt; the presentation time is recorded now, so the
        // 2-minute cooldown starts from this showing.
        CloseVisiblePrompt();
        presented[meeting.Key] = now;
        _visiblePromptKind = kind;
        _visiblePromptKey = meeting.Key;
        // The first callback accepts, starting or stopping listening as fire-and-forget, and both
        // of those methods catch and log their own failures; the second callback records a
        // dismissal.
        _visiblePrompt = new MeetingDetectionPromptWindow(
            kind,
            meeting,
            _settingsService,
            () => _ = kind == MeetingPromptKind.Start
                ? StartListeningFromPromptAsync(meeting)
                : StopListeningFromPromptAsync(),
            () => DismissPrompt(kind, meeting));
        // Empties the slot when the window closes.
        _visiblePrompt.Closed += (_, _) =>
        {
            _visiblePrompt = null;
            _visiblePromptKind = null;
            _visiblePromptKey = null;
        };
        _visiblePrompt.Activate();
    }

    private async Task StartListeningFromPromptAsync(DetectedMeeting meeting)
    {
        try
        {
            // Brings the main window forward before starting; the session title is the app name
            // plus the local time formatted MMM dd HH:mm in the current culture.
            App.MainWindowInstance?.Activate();
            await _sessionOrchestrator.StartAsync(
                $"{meeting.AppName} - {_settingsService.Format("DesktopSessionTitle", DateTimeOffset.Now.ToString("MMM dd HH:mm", System.Globalization.CultureInfo.CurrentCulture))}",
                _settingsService.Text("AudioSystemMicrophone"),
                CreateDefaultRuntimeConfig());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Starting listening from meeting detection prompt failed.");
        }
    }

    private async Task StopListeningFromPromptAsync()
    {
        try
        {
            Diagnostics.StartupTrace.Write("MeetingDetectionCoordinator invoking StopAsync from meeting end prompt.");
            await _sessionOrchestrator.StopAsync();
            // Cleared only after StopAsync succeeds, so the stopped meeting is no longer tracked;
            // on failure tracking is kept.
            _activeMeeting = null;
            _activeMeetingLastSeenAt = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Stopping listening from meeting end prompt failed.");
        }
    }

    private void DismissPrompt(MeetingPromptKind kind, DetectedMeeting meeting)
    {
        var now = DateTimeOffset.UtcNow;
        if (kind == MeetingPromptKind.Start)
        {
            _dismissedStartPrompts[meeting.Key] = now;
        }
        else
        {
            _dismissedEndPrompts[meeting.Key] = now;
            // Dismissing an End prompt also resets the last-seen time, which restarts the
            // 60-second grace period on top of the 10-minute dismissal cooldown for that key.
            _activeMeetingLastSeenAt = now;
        }
    }

    private void CloseVisiblePrompt()
    {
        // The fields are cleared before CloseSilently, so the slot is already empty whatever the
        // window does while closing.
        var prompt = _visiblePrompt;
        _visiblePrompt = null;
        _visiblePromptKind = null;
        _visiblePromptKey = null;
        prompt?.CloseSilently();
    }

    /// <summary>
    /// Fixed values for prompt-started sessions; none are read from settings.
    /// </summary>
    private static SessionRuntimeConfig CreateDefaultRuntimeConfig() =>
        new()
        {
            Client = "windows",
            InputLanguage = "en",
            Source = "screenAudio",
            StartWithMicrophone = true,
            RecordingEnabled = false,
            TranslationEnabled = true,
            TranslationLanguage = "ru"
        };
}
