/*
 * Drives the start screen of a live listening session and exposes the session's state to the XAML
 * bindings as computed properties. The constructor subscribes to events from the settings, focus
 * mode, session orchestrator and audio capture services, takes a first snapshot of the
 * orchestrator state, and builds a pending runtime config that the settings toggles edit before a
 * session starts. While a session runs, the bindings read the running config instead of the
 * pending one. The primary button either stops an active session and then offers the recording
 * dialog, or checks start access and opens the settings overlay, whose confirm button hides the
 * overlay and starts listening.
 */
using System.ComponentModel;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Data;
using Microsoft.Web.WebView2.Core;
using Lorrevex.App.Services;
using Lorrevex.App.Diagnostics;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;
using UiThickness = Microsoft.UI.Xaml.Thickness;
using Windows.System;
using Windows.Foundation;
using Windows.UI;

namespace Lorrevex.App.Pages;

public sealed partial class StartPage : Page, INotifyPropertyChanged
{
    private const string DefaultInputLanguage = "ru";
    private const string DefaultTranslationLanguage = "ru";

    private readonly ISessionOrchestrator _sessionOrchestrator;
    private readonly ILocalRecordingCatalog _localRecordingCatalog;
    private readonly IBillingService _billingService;
    private readonly ISummaryGenerationService _summaryGenerationService;
    private readonly AppSettingsService _settingsService;
    private readonly FocusModeService _focusModeService;
    private readonly IAudioCaptureService _audioCaptureService;

    private readonly Dictionary<int, DateTimeOffset> _turnTimestamps = new();
    private readonly List<LiveOutputRow> _transcriptRows = [];
    private readonly List<LiveOutputRow> _translationRows = [];
    private string _lastAutoScrolledTranscriptText = string.Empty;
    private string _lastAutoScrolledTranslationText = string.Empty;
    private string _lastSessionTraceFingerprint = string.Empty;
    private DateTimeOffset _lastSessionTraceAtUtc = DateTimeOffset.MinValue;
    private bool? _lastTracedIsActive;
    private bool? _lastTracedSttConnected;
    private bool? _lastTracedTranslationConnected;
    private string _lastTracedErrorText = string.Empty;
    /// <summary>
    /// The error banner stays hidden while the state's ErrorText equals this text exactly
    /// (ordinal). A different error text shows the banner again.
    /// </summary>
    private string _dismissedErrorText = string.Empty;
    private string _timestampSessionId = string.Empty;
    private bool _isCheckingStartAccess;
    private bool _isGeneratingDraft;
    private bool _syncingSessionSettingsControls;
    private bool _isRecordingSavePromptOpen;
    private bool _recordingSessionWasActive;
    private string? _handledRecordingPath;
    private bool? _activeFocusModeOverride;
    private bool _isResizingPanes;
    private string _localActionStatus = string.Empty;
    private BillingSummary _billingSummary;
    /// <summary>
    /// This is the latest orchestrator snapshot, and almost every bound property reads it. IsActive
    /// picks between the running and pending configs, and IsBusy disables most actions.
    /// </summary>
    private SessionOrchestratorState _state;
    /// <summary>
    /// These are the settings the user edits for the next session. The toggle setters write here
    /// even during a session, but CurrentRuntimeConfig ignores this value while _state.IsActive is
    /// true.
    /// </summary>
    private SessionRuntimeConfig _pendingRuntimeConfig;
    /// <summary>
    /// A one-shot timer whose Tick re-renders the live transcript and translation documents and
    /// then schedules auto-scroll.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _liveOutputRefreshTimer;
    /// <summary>
    /// These levels feed ResolveMeterBrush for the three-bar system and microphone meters.
    /// </summary>
    private double _systemAudioLevel;
    private double _microphoneAudioLevel;

    public StartPage(
        ISessionOrchestrator sessionOrchestrator,
        ILocalRecordingCatalog localRecordingCatalog,
        IBillingService billingService,
        ISummaryGenerationService summaryGenerationService,
        AppSettingsService settingsService,
        FocusModeService focusModeService,
        IAudioCaptureService audioCaptureService)
    {
        _sessionOrchestrator = sessionOrchestrator;
        _localRecordingCatalog = localRecordingCatalog;
        _billingService = billingService;
        _summaryGenerationService = summaryGenerationService;
        _settingsService = settingsService;
        _focusModeService = focusModeService;
        _audioCaptureService = audioCaptureService;
        // All four service subscriptions are attached before the state snapshot below is taken.
        _settingsService.SettingsChanged += SettingsService_SettingsChanged;
        _focusModeService.StateChanged += FocusModeService_StateChanged;
        _sessionOrchestrator.StateChanged += OnSessionStateChanged;
        _audioCaptureService.AudioLevelChanged += AudioCaptureService_AudioLevelChanged;

        // The starting billing summary is the copy carried in the state snapshot and serves until
        // RefreshBillingSummaryAsync runs. The pending config starts from the running config, so
        // an already active session is shown with its own settings.
        _state = NormalizeState(sessionOrchestrator.CurrentState);
        _billingSummary = _state.BillingSummary;
        _pendingRuntimeConfig = NormalizeRuntimeConfig(_state.RuntimeConfig);
        // This is true only when the page is created during a running session that has recording
        // enabled.
        _recordingSessionWasActive = _state.IsActive && _state.RuntimeConfig.RecordingEnabled;
        // Defaults replace the snapshot's config only when there is neither an active session nor
        // any Session at all. A stopped session that still has a Session keeps its last config as
        // the pending one.
        if (!_state.IsActive && _state.Session is null)
        {
            _pendingRuntimeConfig = CreateDefaultRuntimeConfig();
        }

        // The timer setup and the initial document and settings sync come after this call, so they
        // run against the page's created components.
        InitializeComponent();
        _liveOutputRefreshTimer = DispatcherQueue.CreateTimer();
        _liveOutputRefreshTimer.Interval = LiveOutputRefreshInterval;
        // The timer is non-repeating, so each Start produces a single Tick, and a further refresh
        // needs another Start.
        _liveOutputRefreshTimer.IsRepeating = false;
        _liveOutputRefreshTimer.Tick += (_, _) =>
        {
            UpdateLiveOutputDocuments();
            ScheduleLiveOutputAutoScroll();
        };
        UpdateLiveOutputDocuments();
        SyncSessionSettingsControls();
        // This call is not awaited because a constructor cannot await, so the constructor may
        // return before the summary refresh finishes.
        RefreshBillingSummaryAsync();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// During an active session, focus mode can be toggled even with a billing access issue. When
    /// idle, a billing issue blocks the toggle. Busy blocks it in both cases.
    /// </summary>
    public bool CanToggleFocusMode => !_state.IsBusy && (_state.IsActive || !HasBillingAccessIssue(_billingSummary));

    /// <summary>
    /// Clicks are also refused while the start access check is in flight, which blocks a second
    /// concurrent check.
    /// </summary>
    public bool CanToggleListening => !_state.IsBusy && !_isCheckingStartAccess;

    public bool CanStartNewSession => !_state.IsBusy && !_state.IsActive;

    public Visibility NewSessionButtonVisibility => CanStartNewSession ? Visibility.Visible : Visibility.Collapsed;

    public bool CanChangeAudioSource => !_state.IsBusy && !HasBillingAccessIssue(_billingSummary);

    public Visibility ErrorVisibility =>
        !string.IsNullOrWhiteSpace(_state.ErrorText) && !string.Equals(_state.ErrorText, _dismissedErrorText, StringComparison.Ordinal)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string ErrorText => LocalizeErrorText(_state.ErrorText);

    /// <summary>
    /// The text reads CurrentRuntimeConfig, so during a session it reflects the running session's
    /// FocusMode, not the pending toggle.
    /// </summary>
    public string FocusModeButtonText => CurrentRuntimeConfig.FocusMode ? T("FocusOn") : T("FocusMode");

    /// <summary>
    /// This and the next property are complementary. In focus mode with the top bar collapsed, the
    /// chrome hides and the top handle shows; in every other combination the chrome shows and the
    /// handle hides.
    /// </summary>
    public Visibility FocusChromeVisibility =>
        _focusModeService.IsFocusMode && !_focusModeService.IsTopBarExpanded ? Visibility.Collapsed : Visibility.Visible;

    public Visibility FocusTopHandleVisibility =>
        !_focusModeService.IsFocusMode || _focusModeService.IsTopBarExpanded ? Visibility.Collapsed : Visibility.Visible;

    public Visibility FocusFloatingButtonVisibility => _focusModeService.IsFocusMode ? Visibility.Visible : Visibility.Collapsed;

    public double FocusLayoutSpacing => _focusModeService.IsFocusMode ? 4 : 6;

    public double FocusColumnSpacing => _focusModeService.IsFocusMode ? 4 : 6;

    public UiThickness FocusCardPadding => _focusModeService.IsFocusMode ? new UiThickness(10) : new UiThickness(18);

    public UiThickness FocusTextPadding => _focusModeService.IsFocusMode ? new UiThickness(10) : new UiThickness(14);

    public string NewSessionText => T("NewSession");

    public string LiveTranscriptPreviewText => T("LiveTranscriptPreview");

    public string LiveTranscriptTitle => FormatPanelTitle("LiveTranscript", CurrentRuntimeConfig.InputLanguage);

    public string TranslationPanelTitle => FormatPanelTitle("TranslationPanel", CurrentRuntimeConfig.TranslationLanguage);

    public string SummarizeText => T("Summarize");

    public string ProtocolText => T("Protocol");

    public string SuggestAnswerText => T("SuggestAnswer");

    public string CopyAllText => T("CopyAll");

    public string CopyToClipboardText => T("CopyToClipboard");

    public string StartSessionTitleText => T("StartSessionTitle");

    public string StartSessionSubtitleText => T("StartSessionSubtitle");

    public string ListeningLanguageText => T("ListeningLanguage");

    public string ListeningLanguageSubtitleText => T("ListeningLanguageSubtitle");

    public string MicrophoneMixInText => T("MicrophoneMixIn");

    public string MicrophoneMixInSubtitleText => T("MicrophoneMixInSubtitle");

    public string SaveWavRecordingText => T("SaveWavRecording");

    public string SaveWavRecordingSubtitleText => T("SaveWavRecordingSubtitle");

    public string LiveTranslationText => T("LiveTranslation");

    public string LiveTranslationSubtitleText => T("LiveTranslationSubtitle");

    public string CancelText => T("Cancel");

    public string SessionStartChoiceTitleText => T("SessionStartChoiceTitle");

    public string ContinueCurrentSessionText => T("ContinueCurrentSession");

    public string StartNewSessionText => T("StartNewSession");

    public bool CanContinueCurrentSession => _state.Session is not null;

    public string SaveAudioPrimaryText => T("SaveAudioPrimary");

    public string DeleteRecordingText => T("DeleteRecording");

    public string SaveAudioTitleText => T("SaveAudioTitle");

    public string SaveAudioBodyText => T("SaveAudioBody");

    public string SaveAudioHintText => T("SaveAudioHint");

    /// <summary>
    /// If there is no Session, the null-conditional Count gives null, and null &gt; 0 is false.
    /// Draft actions therefore need an idle page, no draft in progress, and at least one transcript
    /// turn.
    /// </summary>
    public bool CanUseDraftActions => !_state.IsActive && !_isGeneratingDraft && _state.Session?.Transcript.Count > 0;

    public bool IsGeneratingDraft => _isGeneratingDraft;

    public Visibility DraftProgressVisibility => _isGeneratingDraft ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Each read rebuilds the whole formatted transcript through TranscriptBodyText.
    /// </summary>
    public bool CanCopyTranscript => !string.IsNullOrWhiteSpace(TranscriptBodyText);

    public bool CanCopyTranslation => !string.IsNullOrWhiteSpace(TranslationBodyText);

    /// <summary>
    /// Records are replaced with 'with', and the equality check skips both the copy and the
    /// notification when the value has not changed.
    /// </summary>
    public bool RecordingEnabledSetting
    {
        get => _pendingRuntimeConfig.RecordingEnabled;
        set
        {
            if (_pendingRuntimeConfig.RecordingEnabled == value)
            {
                return;
            }

            _pendingRuntimeConfig = _pendingRuntimeConfig with { RecordingEnabled = value };
            NotifyPresentationChanged();
        }
    }

    public bool StartWithMicrophoneSetting
    {
        get => _pendingRuntimeConfig.StartWithMicrophone;
        set
        {
            if (_pendingRuntimeConfig.StartWithMicrophone == value)
            {
                return;
            }

            _pendingRuntimeConfig = _pendingRuntimeConfig with { StartWithMicrophone = value };
            NotifyPresentationChanged();
        }
    }

    public bool TranslationEnabledSetting
    {
        get => _pendingRuntimeConfig.TranslationEnabled;
        set
        {
            if (_pendingRuntimeConfig.TranslationEnabled == value)
            {
                return;
            }

            // Enabling translation picks a target language from the input language and the
            // previous target. Disabling clears the target to an empty string, so re-enabling
            // always resolves it again.
            _pendingRuntimeConfig = value
                ? _pendingRuntimeConfig with
                {
                    TranslationEnabled = true,
                    TranslationLanguage = ResolveTranslationLanguage(_pendingRuntimeConfig.InputLanguage, _pendingRuntimeConfig.TranslationLanguage)
                }
                : _pendingRuntimeConfig with
                {
                    TranslationEnabled = false,
                    TranslationLanguage = string.Empty
                };
            // The controls are re-synced before the notification because turning translation on or
            // off changes the target language shown in the overlay.
            SyncSessionSettingsControls();
            NotifyPresentationChanged();
        }
    }

    public Visibility TranslationTargetVisibility => _pendingRuntimeConfig.TranslationEnabled ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The live line shows the last non-final turn, that is, the newest partial text. With no
    /// Session or no partial turn it is empty, and LiveTranscriptLineVisibility then collapses the
    /// line.
    /// </summary>
    public string LiveTranscriptLineText =>
        _state.Session?.Transcript.LastOrDefault(turn => !turn.IsFinal)?.Text ?? string.Empty;

    public Visibility LiveTranscriptLineVisibility =>
        string.IsNullOrWhiteSpace(LiveTranscriptLineText) ? Visibility.Collapsed : Visibility.Visible;

    public string LiveTranslationLineText =>
        _state.Session?.Translations.LastOrDefault(translation => !translation.IsFinal)?.Text ?? string.Empty;

    public Visibility LiveTranslationLineVisibility =>
        string.IsNullOrWhiteSpace(LiveTranslationLineText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// An active session gets the listening-toggle hint. Otherwise the hint depends on
    /// CanChangeAudioSource, which is false while busy or when billing access has an issue.
    /// </summary>
    public string AudioSourceSubtitle
    {
        get
        {
            if (_state.IsActive)
            {
                return T("AudioToggleListening");
            }

            return CanChangeAudioSource ? T("AudioSwitchBeforeStart") : T("AudioPreparing");
        }
    }

    /// <summary>
    /// When idle, the text describes the pending source. When active, it describes the running
    /// config's microphone: off, on with the device name when one is set, or plain on.
    /// </summary>
    public string AudioSourceText
    {
        get
        {
            if (!_state.IsActive)
            {
                return F("AudioLabel", DescribeAudioSource(_pendingRuntimeConfig));
            }

            if (!_state.RuntimeConfig.StartWithMicrophone)
            {
                return T("MicrophoneOff");
            }

            if (!string.IsNullOrWhiteSpace(_state.RuntimeConfig.MicrophoneDeviceName))
            {
                return T("MicrophoneOn") + ": " + _state.RuntimeConfig.MicrophoneDeviceName;
            }

            return T("MicrophoneOn");
        }
    }

    public Brush PrimaryActionBackground => _state.IsActive ? StopBackground : StartBackground;

    public Brush PrimaryActionForeground => _state.IsActive ? StopForeground : StartForeground;

    public Windows.UI.Color PrimaryActionHoverColor => _state.IsActive ? StopHoverColor : StartHoverColor;

    public Windows.UI.Color PrimaryActionPressedColor => _state.IsActive ? StopPressedColor : StartPressedColor;

    /// <summary>
    /// The active state uses a fixed ARGB color, and the idle state uses white.
    /// </summary>
    public Windows.UI.Color PrimaryActionForegroundColor =>
        _state.IsActive ? ColorHelper.FromArgb(255, 50, 66, 84) : Colors.White;

    public string PrimaryActionText
    {
        get
        {
            if (_state.IsBusy)
            {
                return T("Working");
            }

            return _state.IsActive ? T("StopListening") : T("StartListening");
        }
    }

    public string PrimaryActionSubtitle
    {
        get
        {
            if (_state.IsActive)
            {
                return F("Elapsed", FormatElapsed(_state.Elapsed));
            }

            return _pendingRuntimeConfig.FocusMode ? T("SystemAudioFocus") : T("SystemAudio");
        }
    }

    /// <summary>
    /// All properties that must match the actual session read this value, so the pending settings
    /// matter only while no session is running.
    /// </summary>
    private SessionRuntimeConfig CurrentRuntimeConfig => _state.IsActive ? _state.RuntimeConfig : _pendingRuntimeConfig;

    /// <summary>
    /// The microphone counts as enabled when either flag applies. For example, Source "Microphone"
    /// with StartWithMicrophone false is still enabled, because the comparison ignores case.
    /// </summary>
    private bool IsMicrophoneEnabled =>
        CurrentRuntimeConfig.StartWithMicrophone
        || string.Equals(CurrentRuntimeConfig.Source, "microphone", StringComparison.OrdinalIgnoreCase);

    public Brush MicrophoneButtonBackground => IsMicrophoneEnabled ? MicrophoneEnabledBackground : MicrophoneDisabledBackground;

    public Brush MicrophoneButtonBorderBrush => IsMicrophoneEnabled ? MicrophoneEnabledBorder : MicrophoneDisabledBorder;

    public Brush MicrophoneButtonForeground => IsMicrophoneEnabled ? StopForeground : StartForeground;

    public Visibility MicrophoneButtonVisibility => _state.IsActive ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Each meter bar gets its own brush from the same level and a bar index from 1 to 3.
    /// </summary>
    public Brush SystemLevelOneBrush => ResolveMeterBrush(_systemAudioLevel, 1);

    public Brush SystemLevelTwoBrush => ResolveMeterBrush(_systemAudioLevel, 2);

    public Brush SystemLevelThreeBrush => ResolveMeterBrush(_systemAudioLevel, 3);

    public Brush MicrophoneLevelOneBrush => ResolveMeterBrush(_microphoneAudioLevel, 1);

    public Brush MicrophoneLevelTwoBrush => ResolveMeterBrush(_microphoneAudioLevel, 2);

    public Brush MicrophoneLevelThreeBrush => ResolveMeterBrush(_microphoneAudioLevel, 3);

    /// <summary>
    /// Priority order is busy, then active with elapsed time, then any local action status, then
    /// the ready text.
    /// </summary>
    public string SessionStatusText
    {
        get
        {
            if (_state.IsBusy)
            {
                return T("Working");
            }

            return _state.IsActive ? F("ListeningNow", FormatElapsed(_state.Elapsed))
                : string.IsNullOrWhiteSpace(_localActionStatus) ? T("ReadyToListen") : _localActionStatus;
        }
    }

    /// <summary>
    /// Only final turns are formatted, and partial turns appear separately through
    /// LiveTranscriptLineText. If no turn is final yet, the body is empty, which also makes
    /// CanCopyTranscript false.
    /// </summary>
    public string TranscriptBodyText
    {
        get
        {
            if (_state.Session is null)
            {
                return string.Empty;
            }

            if (!_state.Session.Transcript.Any(turn => turn.IsFinal))
            {
                return string.Empty;
            }

            return FormatTranscript(_state.Session.Transcript.Where(turn => turn.IsFinal).ToList());
        }
    }

    /// <summary>
    /// The final translations are formatted together with the full transcript, including partial
    /// turns.
    /// </summary>
    public string TranslationBodyText
    {
        get
        {
            if (_state.Session is null)
            {
                return string.Empty;
            }

            var finalTranslations = _state.Session.Translations.Where(translation => translation.IsFinal).ToList();
            return finalTranslations.Count > 0
                ? FormatTranslations(finalTranslations, _state.Session.Transcript)
                : string.Empty;
        }
    }

    /// <summary>
    /// With a session running, the button stops it. Otherwise it gates the start on an access check
    /// and opens the settings overlay, and the session itself is started only from the overlay's
    /// confirm button.
    /// </summary>
    private async void StartListeningButton_Click(object sender, RoutedEventArgs e)
    {
        StartupTrace.Write(
            $"StartListeningButton_Click entered. IsBusy={_state.IsBusy}, IsActive={_state.IsActive}, Source={_pendingRuntimeConfig.Source}, StartWithMicrophone={_pendingRuntimeConfig.StartWithMicrophone}.");

        // Clicks made while the orchestrator is busy are ignored.
        if (_state.IsBusy)
        {
            return;
        }

        if (_state.IsActive)
        {
            StartupTrace.Write("StartListeningButton_Click invoking StopAsync from primary button.");
            // The recording dialog is shown only after StopAsync has completed.
            await _sessionOrchestrator.StopAsync();
            await ShowRecordingSavedDialogAsync();
            return;
        }

        // If access is blocked, a dialog explains why and the settings overlay is never opened.
        var accessCheck = await EnsureCanStartListeningAsync();
        if (!accessCheck.CanStart)
        {
            await ShowStartAccessBlockedDialogAsync(accessCheck);
            return;
        }

        // The controls are re-synced from the pending config before the overlay becomes visible,
        // and focus goes to the confirm button.
        SyncSessionSettingsControls();
        SessionSettingsOverlay.Visibility = Visibility.Visible;
        StartSessionConfirmButton.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The overlay is hidden first, so it is already gone while the start proceeds.
    /// </summary>
    private async void StartSessionFromSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SessionSettingsOverlay.Visibility = Visibility.Collapsed;
        await StartListeningFromMainPageAsync();
    }

    /// <summary>
    /// Cancelling only hides the overlay. Toggle changes were already written to the pending config
    /// and stay in effect for the next open.
    /// </summary>
    private void CancelSessionSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SessionSettingsOverlay.Visibility = Visibility.Collapsed;
    }
}
