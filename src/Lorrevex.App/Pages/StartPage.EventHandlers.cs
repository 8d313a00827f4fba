/*
 * Handles the start page's user and service events: buttons, language pickers, the
 * transcript/translation resize grip, billing checks and session state callbacks. Handlers either
 * edit `_pendingRuntimeConfig`, the settings that `StartListeningAsync` hands to the orchestrator,
 * or patch the live `_state`, and then call `NotifyPresentationChanged` so every bound property is
 * re-read. Events from the session orchestrator, audio capture, settings and focus mode services
 * are moved onto the UI thread with `EnqueueOnUiThread` before any field is touched.
 * `_syncingSessionSettingsControls` suppresses selection handlers while option lists are rebuilt
 * in code, and `_isGeneratingDraft` and `_isCheckingStartAccess` mark long-running work for the
 * bindings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Lorrevex.App.Diagnostics;
using Lorrevex.App.Services;
using Lorrevex.Domain.Models;
using Lorrevex.Domain.Enums;
using Windows.Storage.Pickers;
using Windows.Storage;

namespace Lorrevex.App.Pages;

public sealed partial class StartPage : Page
    , INotifyPropertyChanged
{
    private void SessionSettingsOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keeps the panel 16 px inside each edge of the overlay and caps it at 500 by 580;
        // `Math.Max(0, ...)` stops a negative size when the overlay is under 32 px. For example, a
        // 400 px wide overlay gives a MaxWidth of 368, and a 1000 px one gives 500.
        SessionSettingsPanel.MaxWidth = Math.Min(500, Math.Max(0, e.NewSize.Width - 32));
        SessionSettingsPanel.MaxHeight = Math.Min(580, Math.Max(0, e.NewSize.Height - 32));
    }

    private async void SummarizeButton_Click(object sender, RoutedEventArgs e)
    {
        StartupTrace.Write($"SummarizeButton_Click entered. CanUseDraftActions={CanUseDraftActions}, HasSession={_state.Session is not null}.");
        // The delegate generates a summary, saves it with a live-session origin and returns its
        // text, with null turned into an empty string so the result dialog always gets a string.
        await GenerateAndShowDraftAsync(T("Summarize"), async session =>
            (await _summaryGenerationService.GenerateAndSaveSummaryAsync(session, new Lorrevex.Application.Models.SummaryGenerationContext(Lorrevex.Application.Models.SummaryGenerationOrigin.LiveSession)))
            .SummaryText ?? string.Empty);
    }

    private void CopyTranscriptButton_Click(object sender, RoutedEventArgs e)
    {
        CopyTextToClipboard(TranscriptBodyText);
    }

    private void CopyTranslationButton_Click(object sender, RoutedEventArgs e)
    {
        CopyTextToClipboard(TranslationBodyText);
    }

    private void InputLanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while the controls are being synced in code are ignored, so
        // rebuilding the options cannot write back into the pending config.
        if (_syncingSessionSettingsControls)
        {
            return;
        }

        if (GetSelectedLanguageCode(InputLanguageComboBox) is not { } inputLanguage)
        {
            return;
        }

        var translationLanguage = _pendingRuntimeConfig.TranslationLanguage;
        var translationEnabled = _pendingRuntimeConfig.TranslationEnabled;
        // Translating into the input language is pointless, so a matching target turns translation
        // off; the match ignores case, so "en" and "EN" count as equal.
        if (translationEnabled && string.Equals(translationLanguage, inputLanguage, StringComparison.OrdinalIgnoreCase))
        {
            translationEnabled = false;
            translationLanguage = string.Empty;
        }

        // Only the pending config changes here; a running session keeps its own config until the
        // next start.
        _pendingRuntimeConfig = _pendingRuntimeConfig with
        {
            InputLanguage = inputLanguage,
            TranslationEnabled = translationEnabled,
            TranslationLanguage = translationLanguage,
        };
        _settingsService.SetRecognitionLanguage(inputLanguage);
        // The guard is held while the translation options are rebuilt, because replacing their
        // items fires `TranslationLanguageComboBox_SelectionChanged`; the finally block clears it
        // even if the rebuild throws.
        _syncingSessionSettingsControls = true;
        try
        {
            RebuildTranslationLanguageOptions();
        }
        finally
        {
            _syncingSessionSettingsControls = false;
        }

        NotifyPresentationChanged();
    }

    private void TranslationLanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingSessionSettingsControls
            || TranslationLanguageComboBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // An item with a blank or missing Tag stands for no translation and disables it; any other
        // Tag is taken as the target language code and enables translation.
        var selectedLanguage = item.Tag?.ToString() ?? string.Empty;
        _pendingRuntimeConfig = string.IsNullOrWhiteSpace(selectedLanguage)
            ? _pendingRuntimeConfig with
            {
                TranslationEnabled = false,
                TranslationLanguage = string.Empty,
            }
            : _pendingRuntimeConfig with
            {
                TranslationEnabled = true,
                TranslationLanguage = selectedLanguage,
            };

        NotifyPresentationChanged();
    }

    /// <summary>
    /// The billing check runs first, and a refusal shows its dialog and returns before any status
    /// or session work. A start failure is traced and shown in the local status line instead of
    /// being thrown to the caller.
    /// </summary>
    private async Task StartListeningAsync(bool continueCurrentSession)
    {
        var accessCheck = await EnsureCanStartListeningAsync();
        if (!accessCheck.CanStart)
        {
            await ShowStartAccessBlockedDialogAsync(accessCheck);
            return;
        }

        // The request time is formatted with the current culture, for example "14:05:09".
        _localActionStatus = F("StartRequested", DateTimeOffset.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture));
        NotifyPresentationChanged();

        var sessionTitle = GenerateSessionTitle();
        try
        {
            await _sessionOrchestrator.StartAsync(
                sessionTitle,
                ResolveMicrophoneLabel(),
                _pendingRuntimeConfig,
                continueCurrentSession,
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            StartupTrace.Write($"StartListeningButton_Click failed: {exception}");
            _localActionStatus = F("StartFailed", Lorrevex.App.Services.UserErrorText.From(exception));
            NotifyPresentationChanged();
        }
    }
    /// <summary>
    /// Draft actions share this flow: gate on `CanUseDraftActions` and a session, mark the page
    /// busy, run the delegate on the current session and show its text in a dialog.
    /// </summary>
    private async Task GenerateAndShowDraftAsync(
        string title,
        Func<Lorrevex.Domain.Models.MeetingSession, ValueTask<string>> generateAsync)
    {
        // Blocked requests still get an error dialog, so a click never fails silently.
        if (!CanUseDraftActions || _state.Session is null)
        {
            StartupTrace.Write($"{title} generation ignored because the session is active, busy, or empty.");
            await ShowErrorSummaryAsync(title, T("SummaryUnavailable"));
            return;
        }

        // The flag is set before the first await and cleared only in the finally block. Because
        // the result dialog is awaited inside the try, the busy state lasts until the user closes
        // that dialog.
        _isGeneratingDraft = true;
        _localActionStatus = $"{title}...";
        NotifyPresentationChanged();
        try
        {
            var result = await generateAsync(_state.Session);
            _localActionStatus = title;
            NotifyPresentationChanged();
            await ShowLogDetailDialogAsync(title, result, string.Empty);
        }
        catch (Lorrevex.Application.Exceptions.SummaryPersistenceException exception)
        {
            StartupTrace.Write($"{title} was generated but could not be persisted: {exception.InnerException}");
            _localActionStatus = T("SummaryNotSaved");
            NotifyPresentationChanged();
            await ShowLogDetailDialogAsync(title, exception.SummaryText, T("SummaryNotSaved"));
        }
        catch (Exception exception)
        {
            StartupTrace.Write($"{title} generation failed: {exception}");
            _localActionStatus = F("ActionFailed", title, Lorrevex.App.Services.UserErrorText.From(exception));
            NotifyPresentationChanged();
            // The same localized status text, including the user-facing error, is shown both in
            // the status line and in the error dialog.
            await ShowErrorSummaryAsync(title, _localActionStatus);
        }
        finally
        {
            _isGeneratingDraft = false;
            NotifyPresentationChanged();
        }
    }

    private void CopyTextToClipboard(string text)
    {
        // Blank or whitespace text leaves the clipboard and the status line unchanged.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
        dataPackage.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
        _localActionStatus = T("CopiedToClipboard");
        NotifyPresentationChanged();
    }

    private async void AudioSourceButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanChangeAudioSource)
        {
            return;
        }

        // During a session, the button flips microphone mix-in on the live capture, using the
        // running config's value, and leaves the pending config alone.
        if (_state.IsActive)
        {
            await _sessionOrchestrator.SetMicrophoneMixInAsync(
                !_state.RuntimeConfig.StartWithMicrophone,
                CancellationToken.None);
            return;
        }

        // When idle, the button cycles the pending audio source to the next option and reports the
        // new choice in the status line.
        _pendingRuntimeConfig = GetNextAudioSource(_pendingRuntimeConfig);
        _localActionStatus = F("AudioModeChanged", DescribeAudioSource(_pendingRuntimeConfig));
        NotifyPresentationChanged();
    }

    private void FocusModeButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanToggleFocusMode)
        {
            return;
        }

        // The new value is the inverse of the config currently in effect, so one click always
        // toggles what the user sees.
        var focusMode = !CurrentRuntimeConfig.FocusMode;
        _focusModeService.SetFocusMode(focusMode);
        _pendingRuntimeConfig = _pendingRuntimeConfig with { FocusMode = focusMode };
        if (_state.IsActive)
        {
            // The override is stored so that `OnSessionStateChanged` reapplies it to each later
            // orchestrator state; otherwise the next update would restore the session's original
            // FocusMode.
            _activeFocusModeOverride = focusMode;
            _state = _state with
            {
                RuntimeConfig = _state.RuntimeConfig with { FocusMode = focusMode },
            };
        }

        _localActionStatus = T(focusMode ? "FocusEnabled" : "FocusDisabled");
        NotifyPresentationChanged();
    }

    private void TopFocusHandleButton_Click(object sender, RoutedEventArgs e)
    {
        _focusModeService.ToggleTopBar();
    }

    private void FloatingFocusButton_Click(object sender, RoutedEventArgs e)
    {
        _focusModeService.SetFocusMode(false);
        // The override is set to false rather than null, so while a session is active every later
        // state update keeps focus mode off; it returns to null once a state update reports the
        // session inactive.
        _activeFocusModeOverride = false;
        _pendingRuntimeConfig = _pendingRuntimeConfig with { FocusMode = false };
        if (_state.IsActive)
        {
            _state = _state with
            {
                RuntimeConfig = _state.RuntimeConfig with { FocusMode = false },
            };
        }

        NotifyPresentationChanged();
    }

    private void PaneResizeGrip_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        PaneResizeGripLine.Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x80, 0xB2, 0xDA));
    }

    private void PaneResizeGrip_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // While a drag is in progress the pressed colour stays, even if the pointer leaves the
        // grip.
        if (!_isResizingPanes)
        {
            PaneResizeGripLine.Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xDF, 0xE9, 0xF2));
        }
    }

    private void PaneResizeGrip_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _isResizingPanes = true;
        // Capturing the pointer keeps move and release events coming to the grip while the pointer
        // drags outside it; the first resize happens on the press itself.
        PaneResizeGrip.CapturePointer(e.Pointer);
        PaneResizeGripLine.Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x2A, 0x9C, 0xDC));
        ResizeTranscriptTranslationPanes(e);
    }

    private void PaneResizeGrip_PointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_isResizingPanes)
        {
            ResizeTranscriptTranslationPanes(e);
        }
    }

    private void PaneResizeGrip_PointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _isResizingPanes = false;
        // Releases the capture taken on press and restores the hover colour.
        PaneResizeGrip.ReleasePointerCapture(e.Pointer);
        PaneResizeGripLine.Background = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0x80, 0xB2, 0xDA));
    }

    private void ResizeTranscriptTranslationPanes(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // A grid that has not been laid out yet has zero height, and resizing is skipped.
        var availableHeight = TranscriptTranslationGrid.ActualHeight;
        if (availableHeight <= 0)
        {
            return;
        }

        // Each pane keeps a minimum height of 120 px when the grid is under 460 px and 180 px
        // otherwise. If two minimums do not fit, the minimum becomes the larger of 90 and a third
        // of the height; for example, 200 px gives max(90, 66.7) = 90.
        var minimumTranscriptHeight = availableHeight < 460 ? 120d : 180d;
        if (availableHeight < minimumTranscriptHeight * 2)
        {
            minimumTranscriptHeight = Math.Max(90, availableHeight / 3);
        }

        var point = e.GetCurrentPoint(TranscriptTranslationGrid).Position;
        // The pointer's Y position becomes the transcript height, held between the minimum and the
        // height minus the minimum. The outer `Math.Max` keeps the upper bound at or above the
        // lower one, which `Math.Clamp` requires; for example, 150 px gives a minimum of 90 and
        // bounds 90..90. At 600 px, a pointer at Y 500 gives a transcript height of 420 and a
        // translation height of 180.
        var transcriptHeight = Math.Clamp(point.Y, minimumTranscriptHeight, Math.Max(minimumTranscriptHeight, availableHeight - minimumTranscriptHeight));
        var translationHeight = Math.Max(minimumTranscriptHeight, availableHeight - transcriptHeight);
        // Star units use the pixel heights as weights, so the chosen split is kept as a proportion
        // when the grid is later resized.
        TranscriptRow.Height = new GridLength(transcriptHeight, GridUnitType.Star);
        TranslationRow.Height = new GridLength(translationHeight, GridUnitType.Star);
    }

    private async Task RefreshBillingSummaryAsync()
    {
        try
        {
            // The fetched summary is applied through `EnqueueOnUiThread`; any failure is swallowed
            // and the last known summary stays.
            var billingSummary = await _billingService.GetSummaryAsync(CancellationToken.None);
            EnqueueOnUiThread(() =>
            {
                _billingSummary = billingSummary;
                NotifyPresentationChanged();
            });
        }
        catch
        {
        }
    }
    private async Task<StartAccessCheckResult> EnsureCanStartListeningAsync()
    {
        // Raising the checking flag before the await lets the bindings show that the start request
        // is being verified.
        _isCheckingStartAccess = true;
        NotifyPresentationChanged();

        try
        {
            var summary = await _billingService.GetSummaryAsync(CancellationToken.None);
            _billingSummary = summary;
            // A fresh summary is cached and passed to `ResolveStartAccess`, which decides whether
            // listening may start.
            return ResolveStartAccess(summary);
        }
        catch
        {
            // Any failure blocks the start as unverifiable and hands the dialog the last cached
            // summary, which may be null.
            return new StartAccessCheckResult(false, StartAccessIssue.CannotVerifyBilling, _billingSummary);
        }
        finally
        {
            _isCheckingStartAccess = false;
            NotifyPresentationChanged();
        }
    }

    private string FormatBillingSummary()
    {
        // The text comes from the summary carried by the session state, not from the cached
        // `_billingSummary`.
        return _state.BillingSummary is null
            ? T("PlanPending")
            : F(
                "PlanSummary",
                _state.BillingSummary.PlanName,
                _state.BillingSummary.RemainingSeconds);
    }

    private static string FormatElapsed(TimeSpan elapsed)
    {
        // Minutes are floored from TotalMinutes, so a time past an hour keeps counting minutes;
        // for example, 1 h 5 min 7 s gives "65:07".
        return $"{Math.Floor(elapsed.TotalMinutes):00}:{elapsed.Seconds:00}";
    }

    private static string FormatTranscript(IReadOnlyList<Lorrevex.Domain.Models.TranscriptTurn> transcript)
    {
        // Each turn becomes one line with a [mm:ss] start time, and turns that are not final get a
        // "~" mark; for example, a non-final "hello" at 75.4 s becomes "[01:15] ~hello".
        return string.Join(
            "\n",
            transcript.Select(turn =>
            {
                var timestamp = TimeSpan.FromSeconds(turn.StartSeconds);
                return $"[{Math.Floor(timestamp.TotalMinutes):00}:{timestamp.Seconds:00}] {(turn.IsFinal ? string.Empty : "~")}{turn.Text}";
            }));
    }

    private static string FormatTranslations(
        IReadOnlyList<Lorrevex.Domain.Models.TranslationRevision> translations,
        IReadOnlyList<Lorrevex.Domain.Models.TranscriptTurn> transcript)
    {
        return string.Join(
            "\n",
            translations.Select(translation =>
            {
                // A translation is linked to the first transcript turn whose Sequence equals its
                // SourceSequence. With no SourceSequence or no matching turn, the line is shown
                // without a timestamp. The search is linear for each translation.
                var source = translation.SourceSequence is { } sourceSequence
                    ? transcript.FirstOrDefault(turn => turn.Sequence == sourceSequence)
                    : null;
                return (source is null ? string.Empty : FormatTimestamp(source.StartSeconds)) + translation.Text;
            }));
    }

    private static string FormatTimestamp(double startSeconds)
    {
        var timestamp = TimeSpan.FromSeconds(startSeconds);
        // The trailing space separates the timestamp from the text that follows it.
        return $"[{Math.Floor(timestamp.TotalMinutes):00}:{timestamp.Seconds:00}] ";
    }

    private string GenerateSessionTitle()
    {
        // The title uses the local time in the current culture, for example "Mar 05 14:30",
        // wrapped in the localized title format.
        return F("DesktopSessionTitle", DateTimeOffset.Now.ToString("MMM dd HH:mm", System.Globalization.CultureInfo.CurrentCulture));
    }

    private void OnSessionStateChanged(object? sender, SessionOrchestratorState state)
    {
        // Orchestrator events may arrive off the UI thread, so the whole update runs on the
        // dispatcher queue.
        EnqueueOnUiThread(() =>
        {
            TraceSessionPipelineState(state);
            _state = NormalizeState(state);
            if (string.IsNullOrWhiteSpace(_state.ErrorText))
            {
                // Once the error clears, the dismissed text is forgotten, so the same error can
                // show again if it comes back later.
                _dismissedErrorText = string.Empty;
            }

            if (_state.IsActive)
            {
                if (_activeFocusModeOverride is { } focusModeOverride)
                {
                    _state = _state with
                    {
                        RuntimeConfig = _state.RuntimeConfig with
                        {
                            FocusMode = focusModeOverride,
                        },
                    };
                }
            }
            else
            {
                // An inactive session drops the focus override, so the next session starts from
                // its own config.
                _activeFocusModeOverride = null;
            }

            // The raw state's summary replaces the cache only when present; a state without one
            // keeps the last known summary.
            if (state.BillingSummary is not null)
            {
                _billingSummary = state.BillingSummary;
            }
            // Each state update re-derives the pending config from the session's runtime config,
            // which replaces any pending edits.
            _pendingRuntimeConfig = NormalizeRuntimeConfig(_state.RuntimeConfig);
            // The compound OR makes this flag sticky in this method: once any active session has
            // recording enabled, it stays true here.
            _recordingSessionWasActive |= _state.IsActive && _state.RuntimeConfig.RecordingEnabled;

            if (state.IsBusy || state.IsActive || !string.IsNullOrWhiteSpace(state.ErrorText))
            {
                // Busy, active or error states clear the local status so the orchestrator's own
                // status and error text show instead.
                _localActionStatus = string.Empty;
            }

            NotifyPresentationChanged();
            // The dialog task is not awaited, so the queued update finishes without waiting for
            // the user.
            _ = ShowRecordingSavedDialogAsync();
        });
    }

    private void DismissErrorButton_Click(object sender, RoutedEventArgs e)
    {
        // The current error text is stored as dismissed; only ErrorVisibility is refreshed,
        // because nothing else depends on this field.
        _dismissedErrorText = _state.ErrorText;
        NotifyPropertyChanged(nameof(ErrorVisibility));
    }

    private void AudioCaptureService_AudioLevelChanged(object? sender, AudioLevelState state)
    {
        // Level updates are marshalled to the UI thread and raise only the audio-level
        // notifications, not the full presentation refresh.
        EnqueueOnUiThread(() =>
        {
            _systemAudioLevel = state.SystemLevel;
            _microphoneAudioLevel = state.MicrophoneLevel;
            NotifyAudioLevelChanged();
        });
    }

    private void TraceSessionPipelineState(SessionOrchestratorState state)
    {
        var lastTranscript = state.Session?.Transcript.LastOrDefault();
        var lastTranslation = state.Session?.Translations.LastOrDefault();
        // Chunk counts are divided by 10, so the fingerprint changes only once every ten chunks;
        // for example, 23 and 27 both give 2.
        var fingerprint = string.Join(
            "|",
            state.IsActive,
            state.IsSttConnected,
            state.IsTranslationConnected,
            state.CapturedAudioChunkCount / 10,
            state.SentAudioChunkCount / 10,
            state.Session?.Transcript.Count ?? 0,
            lastTranscript?.Text.Length ?? 0,
            lastTranscript?.IsFinal == true,
            state.Session?.Translations.Count ?? 0,
            lastTranslation?.Text.Length ?? 0,
            lastTranslation?.IsFinal == true);
        var now = DateTimeOffset.UtcNow;
        var statusChanged = _lastTracedIsActive != state.IsActive
            || _lastTracedSttConnected != state.IsSttConnected
            || _lastTracedTranslationConnected != state.IsTranslationConnected
            || !string.Equals(_lastTracedErrorText, state.ErrorText, StringComparison.Ordinal);
        // `&&` binds tighter than `||`: when the status is unchanged, a trace is skipped if the
        // fingerprint is the same or if less than `SessionTraceInterval` has passed. A status or
        // error change is therefore always traced, and steady progress is traced at most once per
        // interval.
        if (!statusChanged
            && string.Equals(fingerprint, _lastSessionTraceFingerprint, StringComparison.Ordinal)
            || !statusChanged && now - _lastSessionTraceAtUtc < SessionTraceInterval)
        {
            return;
        }

        _lastSessionTraceFingerprint = fingerprint;
        _lastSessionTraceAtUtc = now;
        _lastTracedIsActive = state.IsActive;
        _lastTracedSttConnected = state.IsSttConnected;
        _lastTracedTranslationConnected = state.IsTranslationConnected;
        _lastTracedErrorText = state.ErrorText;
        StartupTrace.Write(
            $"Session pipeline: Active={state.IsActive}, STT={state.IsSttConnected}, Translation={state.IsTranslationConnected}, " +
            $"Audio={state.CapturedAudioChunkCount}/{state.SentAudioChunkCount}, " +
            $"Transcript={state.Session?.Transcript.Count ?? 0} (lastLength={lastTranscript?.Text.Length ?? 0}, final={lastTranscript?.IsFinal ?? false}), " +
            $"Translations={state.Session?.Translations.Count ?? 0} (lastLength={lastTranslation?.Text.Length ?? 0}, final={lastTranslation?.IsFinal ?? false}), " +
            $"TranscriptStatus={state.TranscriptStatusText}, TranslationStatus={state.TranslationStatusText}.");
    }

    private void SettingsService_SettingsChanged(object? sender, EventArgs e)
    {
        // Settings can change from other pages or services, so the controls are resynced on the UI
        // thread before the bindings refresh.
        EnqueueOnUiThread(() =>
        {
            SyncSessionSettingsControls();
            NotifyPresentationChanged();
        });
    }

    private void FocusModeService_StateChanged(object? sender, EventArgs e)
    {
        EnqueueOnUiThread(NotifyPresentationChanged);
    }

    private string SanitizeSuggestedFileName(string title)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        // Each character that `Path.GetInvalidFileNameChars` rejects becomes '-' and the result is
        // trimmed; for example, on Windows "Call 10:30" becomes "Call 10-30". A blank result falls
        // back to the localized default name.
        var cleaned = new string(title.Select(character => invalidCharacters.Contains(character) ? '-' : character).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? T("DefaultRecordingName") : cleaned;
    }

    private void NotifyPresentationChanged()
    {
        // Every bound property is re-raised instead of tracking which ones changed, so any new
        // bound property must also be added to this list.
        ScheduleLiveOutputRefresh();
        NotifyPropertyChanged(nameof(CanToggleFocusMode));
        NotifyPropertyChanged(nameof(CanToggleListening));
        NotifyPropertyChanged(nameof(CanStartNewSession));
        NotifyPropertyChanged(nameof(NewSessionButtonVisibility));
        NotifyPropertyChanged(nameof(CanChangeAudioSource));
        NotifyPropertyChanged(nameof(AudioSourceSubtitle));
        NotifyPropertyChanged(nameof(AudioSourceText));
        NotifyPropertyChanged(nameof(MicrophoneButtonBackground));
        NotifyPropertyChanged(nameof(MicrophoneButtonBorderBrush));
        NotifyPropertyChanged(nameof(MicrophoneButtonForeground));
        NotifyPropertyChanged(nameof(MicrophoneButtonVisibility));
        NotifyPropertyChanged(nameof(ErrorText));
        NotifyPropertyChanged(nameof(ErrorVisibility));
        NotifyPropertyChanged(nameof(FocusModeButtonText));
        NotifyPropertyChanged(nameof(FocusChromeVisibility));
        NotifyPropertyChanged(nameof(FocusTopHandleVisibility));
        NotifyPropertyChanged(nameof(FocusFloatingButtonVisibility));
        NotifyPropertyChanged(nameof(FocusLayoutSpacing));
        NotifyPropertyChanged(nameof(FocusColumnSpacing));
        NotifyPropertyChanged(nameof(FocusCardPadding));
        NotifyPropertyChanged(nameof(FocusTextPadding));
        NotifyPropertyChanged(nameof(LiveTranscriptLineText));
        NotifyPropertyChanged(nameof(LiveTranscriptLineVisibility));
        NotifyPropertyChanged(nameof(LiveTranslationLineText));
        NotifyPropertyChanged(nameof(LiveTranslationLineVisibility));
        NotifyPropertyChanged(nameof(NewSessionText));
        NotifyPropertyChanged(nameof(LiveTranscriptPreviewText));
        NotifyPropertyChanged(nameof(LiveTranscriptTitle));
        NotifyPropertyChanged(nameof(TranslationPanelTitle));
        NotifyPropertyChanged(nameof(SummarizeText));
        NotifyPropertyChanged(nameof(ProtocolText));
        NotifyPropertyChanged(nameof(SuggestAnswerText));
        NotifyPropertyChanged(nameof(CopyAllText));
        NotifyPropertyChanged(nameof(CopyToClipboardText));
        NotifyPropertyChanged(nameof(StartSessionTitleText));
        NotifyPropertyChanged(nameof(StartSessionSubtitleText));
        NotifyPropertyChanged(nameof(ListeningLanguageText));
        NotifyPropertyChanged(nameof(ListeningLanguageSubtitleText));
        NotifyPropertyChanged(nameof(MicrophoneMixInText));
        NotifyPropertyChanged(nameof(MicrophoneMixInSubtitleText));
        NotifyPropertyChanged(nameof(SaveWavRecordingText));
        NotifyPropertyChanged(nameof(SaveWavRecordingSubtitleText));
        NotifyPropertyChanged(nameof(LiveTranslationText));
        NotifyPropertyChanged(nameof(LiveTranslationSubtitleText));
        NotifyPropertyChanged(nameof(CancelText));
        NotifyPropertyChanged(nameof(SessionStartChoiceTitleText));
        NotifyPropertyChanged(nameof(ContinueCurrentSessionText));
        NotifyPropertyChanged(nameof(StartNewSessionText));
        NotifyPropertyChanged(nameof(CanContinueCurrentSession));
        NotifyPropertyChanged(nameof(SaveAudioPrimaryText));
        NotifyPropertyChanged(nameof(DeleteRecordingText));
        NotifyPropertyChanged(nameof(SaveAudioTitleText));
        NotifyPropertyChanged(nameof(SaveAudioBodyText));
        NotifyPropertyChanged(nameof(SaveAudioHintText));
        NotifyPropertyChanged(nameof(CanUseDraftActions));
        NotifyPropertyChanged(nameof(IsGeneratingDraft));
        NotifyPropertyChanged(nameof(DraftProgressVisibility));
        NotifyPropertyChanged(nameof(CanCopyTranscript));
        NotifyPropertyChanged(nameof(CanCopyTranslation));
        NotifyPropertyChanged(nameof(PrimaryActionBackground));
        NotifyPropertyChanged(nameof(PrimaryActionForeground));
        NotifyPropertyChanged(nameof(PrimaryActionForegroundColor));
        NotifyPropertyChanged(nameof(PrimaryActionHoverColor));
        NotifyPropertyChanged(nameof(PrimaryActionPressedColor));
        NotifyPropertyChanged(nameof(PrimaryActionSubtitle));
        NotifyPropertyChanged(nameof(PrimaryActionText));
        NotifyPropertyChanged(nameof(RecordingEnabledSetting));
        NotifyPropertyChanged(nameof(SessionStatusText));
        NotifyPropertyChanged(nameof(StartWithMicrophoneSetting));
        NotifyPropertyChanged(nameof(TranscriptBodyText));
        NotifyPropertyChanged(nameof(TranslationEnabledSetting));
        NotifyPropertyChanged(nameof(TranslationBodyText));
        NotifyPropertyChanged(nameof(TranslationTargetVisibility));
        NotifyAudioLevelChanged();
    }
    private void ScheduleLiveOutputRefresh()
    {
        // The timer is started only when it is not already running, so many notifications in a row
        // do not restart it.
        if (!_liveOutputRefreshTimer.IsRunning)
        {
            _liveOutputRefreshTimer.Start();
        }
    }
}
