/*
 * Partial page logic that turns the orchestrator's session into two live text columns, transcript
 * and translation, and keeps the session settings controls consistent with a pending runtime
 * config. UpdateLiveOutputDocuments walks the session each time it is called and reuses TextBlock
 * rows by position in _transcriptRows and _translationRows, which must stay parallel with the
 * children of the matching StackPanel. Turn times come from a per-session cache keyed by turn
 * sequence and reset when the session id changes. Language and audio-source helpers normalize
 * _pendingRuntimeConfig before the combo boxes are rebuilt from it. Billing helpers decide whether
 * a session may start and build the text for the blocked dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Lorrevex.Application.Services;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;

namespace Lorrevex.App.Pages;

public sealed partial class StartPage : Page, INotifyPropertyChanged
{
    /// <summary>
    /// Raises one change event for each of the six level brush properties so that bindings read
    /// them again; it does not change any level itself.
    /// </summary>
    private void NotifyAudioLevelChanged()
    {
        NotifyPropertyChanged(nameof(SystemLevelOneBrush));
        NotifyPropertyChanged(nameof(SystemLevelTwoBrush));
        NotifyPropertyChanged(nameof(SystemLevelThreeBrush));
        NotifyPropertyChanged(nameof(MicrophoneLevelOneBrush));
        NotifyPropertyChanged(nameof(MicrophoneLevelTwoBrush));
        NotifyPropertyChanged(nameof(MicrophoneLevelThreeBrush));
    }

    /// <summary>
    /// Rebuilds both columns in place: row i of a panel always shows the i-th non-blank turn or
    /// translation, existing rows are updated, missing ones appended and surplus ones trimmed from
    /// the end.
    /// </summary>
    private void UpdateLiveOutputDocuments()
    {
        var session = _state.Session;
        // With no session, the rows, the timestamp cache and the cached session id are all
        // dropped, so the next session starts from empty panels.
        if (session is null)
        {
            ClearLiveOutputRows();
            _turnTimestamps.Clear();
            _timestampSessionId = string.Empty;
            return;
        }

        // This check has to run before EnsureTurnTimestampCache, which overwrites
        // _timestampSessionId; otherwise a new session would never be detected here and would
        // reuse the old session's rows.
        if (!string.Equals(_timestampSessionId, session.Id, StringComparison.Ordinal))
        {
            ClearLiveOutputRows();
        }

        EnsureTurnTimestampCache(session);

        var transcriptIndex = 0;
        // Blank turns are skipped without using an index, so the row index counts only visible
        // entries.
        foreach (var turn in session.Transcript.Where(turn => !string.IsNullOrWhiteSpace(turn.Text)))
        {
            UpdateLiveOutputRow(
                TranscriptContentPanel,
                _transcriptRows,
                transcriptIndex++,
                FormatClockTimestamp(ResolveTurnTimestamp(session, turn)),
                turn.Text,
                turn.IsFinal);
        }
        // Removes rows left over from a longer earlier pass, such as when a turn became blank.
        TrimLiveOutputRows(TranscriptContentPanel, _transcriptRows, transcriptIndex);

        var translationIndex = 0;
        foreach (var translation in session.Translations.Where(translation => !string.IsNullOrWhiteSpace(translation.Text)))
        {
            var sourceSequence = translation.SourceSequence;
            // A translation linked to a transcript turn by SourceSequence shows that turn's
            // resolved time, so the two columns line up; without a link or a match it shows its
            // own UpdatedAtUtc in local time.
            var sourceTurn = sourceSequence is null
                ? null
                : session.Transcript.FirstOrDefault(turn => turn.Sequence == sourceSequence.Value);
            UpdateLiveOutputRow(
                TranslationContentPanel,
                _translationRows,
                translationIndex++,
                sourceTurn is null
                    ? translation.UpdatedAtUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture)
                    : FormatClockTimestamp(ResolveTurnTimestamp(session, sourceTurn)),
                translation.Text,
                translation.IsFinal);
        }
        TrimLiveOutputRows(TranslationContentPanel, _translationRows, translationIndex);
    }

    /// <summary>
    /// Updates the row at index when one exists, or appends a new one; callers pass indices in
    /// ascending order starting at 0, so index never exceeds rows.Count.
    /// </summary>
    private static void UpdateLiveOutputRow(
        StackPanel target,
        List<LiveOutputRow> rows,
        int index,
        string timestamp,
        string text,
        bool isFinal)
    {
        var normalizedText = text.Trim();
        if (index < rows.Count)
        {
            var row = rows[index];
            // Text is only assigned when it differs, which leaves an unchanged TextBlock untouched
            // on every pass.
            if (!string.Equals(row.Timestamp.Text, timestamp, StringComparison.Ordinal))
                row.Timestamp.Text = timestamp;
            if (!string.Equals(row.Body.Text, normalizedText, StringComparison.Ordinal))
                row.Body.Text = normalizedText;
            // The foreground is set on every update because a turn can move from live to final
            // while its text stays the same.
            row.Body.Foreground = isFinal
                ? CompletedTextForeground
                : LiveTextForeground;
            return;
        }

        // New row layout: an auto-width timestamp chip in column 0 and a wrapping, selectable body
        // that takes the remaining width in column 1.
        var rowGrid = new Grid
        {
            ColumnSpacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var timestampBlock = new TextBlock
        {
            Text = timestamp,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 10.5,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 126, 126, 130))
        };

        var timestampChip = new Border
        {
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(ColorHelper.FromArgb(255, 243, 243, 244)),
            CornerRadius = new CornerRadius(7),
            Child = timestampBlock
        };

        var bodyBlock = new TextBlock
        {
            Text = normalizedText,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 16,
            LineHeight = 21,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = isFinal ? CompletedTextForeground : LiveTextForeground,
            IsTextSelectionEnabled = true,
            TextWrapping = TextWrapping.WrapWholeWords
        };
        Grid.SetColumn(bodyBlock, 1);

        rowGrid.Children.Add(timestampChip);
        rowGrid.Children.Add(bodyBlock);
        target.Children.Add(rowGrid);
        // The row is added to the list and to the panel in the same step, keeping rows[i] and
        // target.Children[i] the same row, which TrimLiveOutputRows relies on.
        rows.Add(new LiveOutputRow(rowGrid, timestampBlock, bodyBlock));
    }

    /// <summary>
    /// Drops rows from the end until expectedCount remain; it removes the last panel child each
    /// time, so it assumes the panel holds only these rows, in the same order.
    /// </summary>
    private static void TrimLiveOutputRows(StackPanel target, List<LiveOutputRow> rows, int expectedCount)
    {
        while (rows.Count > expectedCount)
        {
            rows.RemoveAt(rows.Count - 1);
            target.Children.RemoveAt(target.Children.Count - 1);
        }
    }

    private void ClearLiveOutputRows()
    {
        TranscriptContentPanel.Children.Clear();
        TranslationContentPanel.Children.Clear();
        _transcriptRows.Clear();
        _translationRows.Clear();
    }

    /// <summary>
    /// Resets the timestamp cache only when the session id differs from the one it was built for;
    /// calls for the same session keep the cached times.
    /// </summary>
    private void EnsureTurnTimestampCache(MeetingSession session)
    {
        if (string.Equals(_timestampSessionId, session.Id, StringComparison.Ordinal))
        {
            return;
        }

        _turnTimestamps.Clear();
        _timestampSessionId = session.Id;
    }

    /// <summary>
    /// Finds a turn's wall-clock start and caches it by Sequence, so the first value computed for a
    /// turn is kept even if its fields change later.
    /// </summary>
    private DateTimeOffset ResolveTurnTimestamp(MeetingSession session, TranscriptTurn turn)
    {
        if (_turnTimestamps.TryGetValue(turn.Sequence, out var cachedTimestamp))
        {
            return cachedTimestamp;
        }

        // Order of preference: session start plus StartSeconds (10:00:00 plus 75.5 s gives
        // 10:01:15.5); session start itself for sequence 1 with no offset; UpdatedAtUtc minus
        // duration (10:05:00 minus 4 s gives 10:04:56, and a negative duration counts as 0); the
        // current time as a last resort.
        var timestamp = session.StartedAtUtc != default && turn.StartSeconds > 0.001
            ? session.StartedAtUtc.AddSeconds(turn.StartSeconds)
            : turn.Sequence == 1 && session.StartedAtUtc != default
                ? session.StartedAtUtc
                : turn.UpdatedAtUtc != default
                    ? turn.UpdatedAtUtc.Subtract(TimeSpan.FromSeconds(Math.Max(0, turn.DurationSeconds)))
                    : DateTimeOffset.UtcNow;
        // A time derived from UpdatedAtUtc that falls before the session start is raised to the
        // start, so no turn shows a time earlier than the session began.
        if (turn.UpdatedAtUtc != default && session.StartedAtUtc != default && timestamp < session.StartedAtUtc)
        {
            timestamp = session.StartedAtUtc;
        }

        _turnTimestamps[turn.Sequence] = timestamp;
        return timestamp;
    }

    private static string FormatClockTimestamp(DateTimeOffset timestamp)
    {
        return timestamp.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Decides which columns need scrolling by comparing a signature of body and live line with the
    /// one seen on the last call; each column is scrolled only when its own text changed.
    /// </summary>
    private void ScheduleLiveOutputAutoScroll()
    {
        // When idle the stored signatures are cleared, so the first text of the next session
        // counts as a change and scrolls.
        if (!_state.IsActive || _state.Session is null)
        {
            _lastAutoScrolledTranscriptText = string.Empty;
            _lastAutoScrolledTranslationText = string.Empty;
            return;
        }

        var transcriptSignature = TranscriptBodyText + "\n" + LiveTranscriptLineText;
        var translationSignature = TranslationBodyText + "\n" + LiveTranslationLineText;
        var shouldScrollTranscript = !string.Equals(transcriptSignature, _lastAutoScrolledTranscriptText, StringComparison.Ordinal);
        var shouldScrollTranslation = !string.Equals(translationSignature, _lastAutoScrolledTranslationText, StringComparison.Ordinal);
        // Signatures are stored before the scroll is queued, so repeated calls with the same text
        // queue nothing more.
        _lastAutoScrolledTranscriptText = transcriptSignature;
        _lastAutoScrolledTranslationText = translationSignature;

        if (!shouldScrollTranscript && !shouldScrollTranslation)
        {
            return;
        }

        // The scroll is queued on the page's dispatcher, so ScrollableHeight is read when the
        // queued callback runs rather than during this call.
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            if (shouldScrollTranscript)
            {
                ScrollToBottom(TranscriptScrollViewer);
            }

            if (shouldScrollTranslation)
            {
                ScrollToBottom(TranslationScrollViewer);
            }
        });
    }

    private static void ScrollToBottom(ScrollViewer scrollViewer)
    {
        // Jumps to the current bottom without animation; null arguments leave horizontal offset
        // and zoom as they are.
        scrollViewer.ChangeView(null, scrollViewer.ScrollableHeight, null, disableAnimation: true);
    }

    /// <summary>
    /// Returns a copy of the state with a localized fallback microphone label and a normalized
    /// runtime config; the input record is left unchanged.
    /// </summary>
    private SessionOrchestratorState NormalizeState(SessionOrchestratorState state)
    {
        return state with
        {
            MicrophoneLabel = string.IsNullOrWhiteSpace(state.MicrophoneLabel) ? T("AudioSystemMicrophone") : state.MicrophoneLabel,
            RuntimeConfig = NormalizeRuntimeConfig(state.RuntimeConfig)
        };
    }

    /// <summary>
    /// Translation stays enabled only if it was requested, its language is supported, and it
    /// differs from the input language. TranslationLanguage is resolved whenever translation was
    /// requested, so input "en" with target "en" gives TranslationEnabled false but a language set
    /// to the first other supported code.
    /// </summary>
    private static SessionRuntimeConfig NormalizeRuntimeConfig(SessionRuntimeConfig runtimeConfig)
    {
        var inputLanguage = NormalizeLanguageCode(runtimeConfig.InputLanguage, DefaultInputLanguage);
        var translationEnabled = runtimeConfig.TranslationEnabled
            && IsSupportedLanguage(runtimeConfig.TranslationLanguage)
            && !string.Equals(inputLanguage, NormalizeLanguageCode(runtimeConfig.TranslationLanguage, string.Empty), StringComparison.OrdinalIgnoreCase);
        return runtimeConfig with
        {
            Client = string.IsNullOrWhiteSpace(runtimeConfig.Client) ? "windows" : runtimeConfig.Client,
            InputLanguage = inputLanguage,
            Source = string.IsNullOrWhiteSpace(runtimeConfig.Source) ? "screenAudio" : runtimeConfig.Source,
            TranslationEnabled = translationEnabled,
            TranslationLanguage = runtimeConfig.TranslationEnabled
                ? ResolveTranslationLanguage(runtimeConfig.InputLanguage, runtimeConfig.TranslationLanguage)
                : string.Empty
        };
    }

    /// <summary>
    /// Builds the config used when none exists yet: input comes from the recognition setting, or
    /// DefaultInputLanguage if unsupported; Russian input translates to English, any other input to
    /// DefaultTranslationLanguage.
    /// </summary>
    private SessionRuntimeConfig CreateDefaultRuntimeConfig()
    {
        var inputLanguage = NormalizeLanguageCode(_settingsService.CurrentRecognitionLanguage, DefaultInputLanguage);
        var translationLanguage = string.Equals(inputLanguage, "ru", StringComparison.OrdinalIgnoreCase) ? "en" : DefaultTranslationLanguage;
        return new SessionRuntimeConfig
        {
            Client = "windows",
            InputLanguage = inputLanguage,
            Source = "screenAudio",
            StartWithMicrophone = true,
            RecordingEnabled = false,
            TranslationEnabled = true,
            TranslationLanguage = translationLanguage
        };
    }

    /// <summary>
    /// The flag is raised while the combo boxes are refilled and selected, and the finally block
    /// clears it even if a step throws.
    /// </summary>
    private void SyncSessionSettingsControls()
    {
        _syncingSessionSettingsControls = true;
        try
        {
            RebuildInputLanguageOptions();
            SelectComboBoxItemByTag(InputLanguageComboBox, _pendingRuntimeConfig.InputLanguage);
            RebuildTranslationLanguageOptions();
        }
        finally
        {
            _syncingSessionSettingsControls = false;
        }
    }

    /// <summary>
    /// Items carry the language code in Tag, which SelectComboBoxItemByTag and
    /// GetSelectedLanguageCode read back.
    /// </summary>
    private void RebuildInputLanguageOptions()
    {
        InputLanguageComboBox.Items.Clear();
        foreach (var language in SupportedLanguages)
        {
            InputLanguageComboBox.Items.Add(new ComboBoxItem
            {
                Content = T(language.Name),
                Tag = language.Code
            });
        }
    }

    /// <summary>
    /// Fills the translation box with a None item (empty tag) and every supported language except
    /// the input language.
    /// </summary>
    private void RebuildTranslationLanguageOptions()
    {
        var inputLanguage = NormalizeLanguageCode(_pendingRuntimeConfig.InputLanguage, DefaultInputLanguage);
        var selectedLanguage = _pendingRuntimeConfig.TranslationEnabled
            ? NormalizeLanguageCode(_pendingRuntimeConfig.TranslationLanguage, string.Empty)
            : string.Empty;

        // A target equal to the input cannot be offered, so translation is switched off in the
        // pending config itself, not just in the control.
        if (string.Equals(selectedLanguage, inputLanguage, StringComparison.OrdinalIgnoreCase))
        {
            selectedLanguage = string.Empty;
            _pendingRuntimeConfig = _pendingRuntimeConfig with
            {
                TranslationEnabled = false,
                TranslationLanguage = string.Empty
            };
        }

        TranslationLanguageComboBox.Items.Clear();
        TranslationLanguageComboBox.Items.Add(new ComboBoxItem
        {
            Content = T("NoneOption"),
            Tag = string.Empty
        });

        foreach (var language in SupportedLanguages.Where(language => !string.Equals(language.Code, inputLanguage, StringComparison.OrdinalIgnoreCase)))
        {
            TranslationLanguageComboBox.Items.Add(new ComboBoxItem
            {
                Content = T(language.Name),
                Tag = language.Code
            });
        }

        // An empty selectedLanguage matches the None item's empty tag, so a disabled or
        // unsupported translation shows as None.
        SelectComboBoxItemByTag(TranslationLanguageComboBox, selectedLanguage);
    }

    /// <summary>
    /// Returns null when nothing is selected or the selection is not a ComboBoxItem, and also when
    /// its Tag is null.
    /// </summary>
    private static string? GetSelectedLanguageCode(ComboBox comboBox)
    {
        return comboBox.SelectedItem is ComboBoxItem comboBoxItem
            ? comboBoxItem.Tag?.ToString()
            : null;
    }

    private static bool IsSupportedLanguage(string languageCode)
    {
        return SupportedLanguages.Any(language => string.Equals(language.Code, languageCode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matching is case-insensitive and the result is lower-case, so "EN" becomes "en"; an
    /// unsupported or null code yields the fallback.
    /// </summary>
    private static string NormalizeLanguageCode(string languageCode, string fallback)
    {
        return IsSupportedLanguage(languageCode)
            ? languageCode.ToLowerInvariant()
            : fallback;
    }

    /// <summary>
    /// Keeps a supported target that differs from the input; otherwise falls back to the first
    /// supported code other than the input, or empty if there is none. For example, input "en" with
    /// target "" gives the first non-"en" entry of SupportedLanguages.
    /// </summary>
    private static string ResolveTranslationLanguage(string inputLanguage, string translationLanguage)
    {
        var normalizedInput = NormalizeLanguageCode(inputLanguage, DefaultInputLanguage);
        var normalizedTranslation = NormalizeLanguageCode(translationLanguage, string.Empty);
        if (!string.IsNullOrWhiteSpace(normalizedTranslation)
            && !string.Equals(normalizedInput, normalizedTranslation, StringComparison.OrdinalIgnoreCase))
        {
            return normalizedTranslation;
        }

        return SupportedLanguages
            .Select(language => language.Code)
            .FirstOrDefault(language => !string.Equals(language, normalizedInput, StringComparison.OrdinalIgnoreCase))
            ?? string.Empty;
    }

    private static void SelectComboBoxItemByTag(ComboBox comboBox, string tag)
    {
        // Tags and the wanted value are compared case-insensitively, with null on either side
        // treated as empty.
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString() ?? string.Empty, tag ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        // With no match the first item is selected, or nothing when the box is empty, so the box
        // is never left on a stale selection.
        comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Any Source other than "microphone" is treated as screen audio, with StartWithMicrophone
    /// choosing between the two screen-audio labels.
    /// </summary>
    private string DescribeAudioSource(SessionRuntimeConfig runtimeConfig)
    {
        if (string.Equals(runtimeConfig.Source, "microphone", StringComparison.OrdinalIgnoreCase))
        {
            return T("AudioMicrophoneOnly");
        }

        return runtimeConfig.StartWithMicrophone
            ? T("AudioSystemMicrophone")
            : T("AudioSystemOnly");
    }

    /// <summary>
    /// Steps through three modes in a cycle: screen audio with microphone, then screen audio only,
    /// then microphone only, then back to the first.
    /// </summary>
    private static SessionRuntimeConfig GetNextAudioSource(SessionRuntimeConfig runtimeConfig)
    {
        if (string.Equals(runtimeConfig.Source, "microphone", StringComparison.OrdinalIgnoreCase))
        {
            return runtimeConfig with
            {
                Source = "screenAudio",
                StartWithMicrophone = true
            };
        }

        return runtimeConfig.StartWithMicrophone
            ? runtimeConfig with
            {
                Source = "screenAudio",
                StartWithMicrophone = false
            }
            : runtimeConfig with
            {
                Source = "microphone",
                StartWithMicrophone = true
            };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: subscription status, then remaining
    /// seconds, then CanUseTranscription. For example, status "Past-Due" normalizes to "past_due"
    /// and returns PaymentRequired even when minutes remain. Statuses not listed, "unknown"
    /// included, pass to the later checks.
    /// </summary>
    private static StartAccessCheckResult ResolveStartAccess(BillingSummary billingSummary)
    {
        var subscriptionStatus = NormalizeBillingStatus(billingSummary.SubscriptionStatus);
        if (subscriptionStatus is "expired" or "canceled" or "cancelled")
        {
            return new StartAccessCheckResult(
                CanStart: false,
                Issue: StartAccessIssue.SubscriptionExpired,
                BillingSummary: billingSummary);
        }

        if (subscriptionStatus is "past_due" or "unpaid")
        {
            return new StartAccessCheckResult(
                CanStart: false,
                Issue: StartAccessIssue.PaymentRequired,
                BillingSummary: billingSummary);
        }

        if (billingSummary.RemainingSeconds <= 0)
        {
            return new StartAccessCheckResult(
                CanStart: false,
                Issue: StartAccessIssue.NoMinutesRemaining,
                BillingSummary: billingSummary);
        }

        if (!billingSummary.CanUseTranscription)
        {
            return new StartAccessCheckResult(
                CanStart: false,
                Issue: StartAccessIssue.TranscriptionUnavailable,
                BillingSummary: billingSummary);
        }

        return new StartAccessCheckResult(
            CanStart: true,
            Issue: StartAccessIssue.None,
            BillingSummary: billingSummary);
    }

    /// <summary>
    /// A null summary counts as no issue, so the result is true only for a known summary that
    /// blocks starting.
    /// </summary>
    private static bool HasBillingAccessIssue(BillingSummary? billingSummary)
    {
        return billingSummary is not null && !ResolveStartAccess(billingSummary).CanStart;
    }

    /// <summary>
    /// Trims, turns hyphens into underscores and lower-cases, so "Past-Due " and "past_due" compare
    /// equal; a blank status becomes "unknown".
    /// </summary>
    private static string NormalizeBillingStatus(string status)
    {
        return string.IsNullOrWhiteSpace(status)
            ? "unknown"
            : status.Trim().Replace("-", "_", StringComparison.Ordinal).ToLowerInvariant();
    }

    /// <summary>
    /// Passes only the issue to the Russian builder; the billing summary carried in accessCheck is
    /// not used for the text.
    /// </summary>
    private static StartAccessBlockedCopy BuildStartAccessBlockedCopy(StartAccessCheckResult accessCheck)
    {
        return BuildRussianStartAccessBlockedCopy(accessCheck.Issue);
    }

    /// <summary>
    /// Each builder maps an issue to a body line; TranscriptionUnavailable, None and any other
    /// issue without its own arm share the default line.
    /// </summary>
    private static StartAccessBlockedCopy BuildEnglishStartAccessBlockedCopy(StartAccessIssue issue)
    {
        var message = issue switch
        {
            StartAccessIssue.SubscriptionExpired => "Your subscription has expired. Please renew your plan to start a listening session.",
            StartAccessIssue.NoMinutesRemaining => "You do not have enough transcription minutes remaining to start a listening session.",
            StartAccessIssue.PaymentRequired => "Your subscription needs payment attention before you can start a listening session.",
            StartAccessIssue.CannotVerifyBilling => "We could not verify your billing access right now. Please check your connection and try again.",
            _ => "Live transcription is unavailable for this account right now."
        };

        return new StartAccessBlockedCopy(
            Title: "Session cannot start",
            Body: message,
            Detail: "Renew your plan, add transcription minutes, or contact support if this looks wrong.",
            CloseButtonText: "OK");
    }

    private static StartAccessBlockedCopy BuildRussianStartAccessBlockedCopy(StartAccessIssue issue)
    {
        var message = issue switch
        {
            StartAccessIssue.SubscriptionExpired => "Ваш тарифный период истёк. Продлите тариф, чтобы начать сессию прослушивания.",
            StartAccessIssue.NoMinutesRemaining => "У вас недостаточно минут транскрипции, чтобы начать сессию прослушивания.",
            StartAccessIssue.PaymentRequired => "Для подписки требуется оплата, прежде чем можно будет начать сессию прослушивания.",
            StartAccessIssue.CannotVerifyBilling => "Сейчас не удалось проверить доступ по тарифу. Проверьте подключение и попробуйте снова.",
            _ => "Для этого аккаунта сейчас недоступна транскрипция в реальном времени."
        };

        return new StartAccessBlockedCopy(
            Title: "Сессию нельзя запустить",
            Body: message,
            Detail: "Продлите тариф, добавьте минуты транскрипции или обратитесь в поддержку, если это ошибка.",
            CloseButtonText: "OK");
    }

    private static StartAccessBlockedCopy BuildGermanStartAccessBlockedCopy(StartAccessIssue issue)
    {
        var message = issue switch
        {
            StartAccessIssue.SubscriptionExpired => "Ihr Abrechnungszeitraum ist abgelaufen. Bitte verlängern Sie Ihren Tarif, um eine Sitzung zu starten.",
            StartAccessIssue.NoMinutesRemaining => "Sie haben nicht genügend Transkriptionsminuten, um eine Sitzung zu starten.",
            StartAccessIssue.PaymentRequired => "Für Ihr Abonnement ist eine Zahlung erforderlich, bevor Sie eine Sitzung starten können.",
            StartAccessIssue.CannotVerifyBilling => "Ihr Tarifzugang konnte gerade nicht geprüft werden. Bitte prüfen Sie Ihre Verbindung und versuchen Sie es erneut.",
            _ => "Live-Transkription ist für dieses Konto derzeit nicht verfügbar."
        };

        return new StartAccessBlockedCopy(
            Title: "Sitzung kann nicht gestartet werden",
            Body: message,
            Detail: "Verlängern Sie Ihren Tarif, fügen Sie Transkriptionsminuten hinzu oder kontaktieren Sie den Support, falls dies nicht stimmt.",
            CloseButtonText: "OK");
    }

    private static StartAccessBlockedCopy BuildSpanishStartAccessBlockedCopy(StartAccessIssue issue)
    {
        var message = issue switch
        {
            StartAccessIssue.SubscriptionExpired => "Tu periodo de facturación ha caducado. Renueva tu plan para iniciar una sesión de escucha.",
            StartAccessIssue.NoMinutesRemaining => "No tienes suficientes minutos de transcripción para iniciar una sesión de escucha.",
            StartAccessIssue.PaymentRequired => "Tu suscripción necesita atención de pago antes de iniciar una sesión de escucha.",
            StartAccessIssue.CannotVerifyBilling => "No pudimos verificar tu acceso de facturación ahora. Revisa tu conexión e inténtalo de nuevo.",
            _ => "La transcripción en vivo no está disponible para esta cuenta en este momento."
        };

        return new StartAccessBlockedCopy(
            Title: "No se puede iniciar la sesión",
            Body: message,
            Detail: "Renueva tu plan, añade minutos de transcripción o contacta con soporte si esto parece incorrecto.",
            CloseButtonText: "Aceptar");
    }

    private static StartAccessBlockedCopy BuildFrenchStartAccessBlockedCopy(StartAccessIssue issue)
    {
        var message = issue switch
        {
            StartAccessIssue.SubscriptionExpired => "Votre période de facturation a expiré. Renouvelez votre offre pour lancer une session d'écoute.",
            StartAccessIssue.NoMinutesRemaining => "Vous n'avez pas assez de minutes de transcription pour lancer une session d'écoute.",
            StartAccessIssue.PaymentRequired => "Votre abonnement nécessite une action de paiement avant de lancer une session d'écoute.",
            StartAccessIssue.CannotVerifyBilling => "Nous n'avons pas pu vérifier votre accès de facturation pour le moment. Vérifiez votre connexion et réessayez.",
            _ => "La transcription en direct n'est pas disponible pour ce compte pour le moment."
        };

        return new StartAccessBlockedCopy(
            Title: "Impossible de lancer la session",
            Body: message,
            Detail: "Renouvelez votre offre, ajoutez des minutes de transcription ou contactez le support si cela semble incorrect.",
            CloseButtonText: "OK");
    }

    /// <summary>
    /// Runs the action inline when there is no main window dispatcher or the caller is already on
    /// its thread; otherwise it is queued and the method returns before the action runs.
    /// </summary>
    private static void EnqueueOnUiThread(Action action)
    {
        var dispatcher = App.MainWindowInstance?.DispatcherQueue;
        if (dispatcher is not null && !dispatcher.HasThreadAccess)
        {
            dispatcher.TryEnqueue(() => action());
            return;
        }

        action();
    }

    /// <summary>
    /// CallerMemberName fills in the calling member's name when no name is passed, so a property
    /// setter can call this with no arguments.
    /// </summary>
    private void NotifyPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Describes the pending config chosen in the settings controls, not the config of a running
    /// session.
    /// </summary>
    private string ResolveMicrophoneLabel()
    {
        return DescribeAudioSource(_pendingRuntimeConfig);
    }

    private string T(string key) => _settingsService.Text(key);

    private string F(string key, params object[] args) => _settingsService.Format(key, args);

    /// <summary>
    /// A code with no supported entry is returned unchanged, and a null code becomes an empty
    /// string.
    /// </summary>
    private string GetLanguageName(string languageCode)
    {
        var option = SupportedLanguages.FirstOrDefault(option => string.Equals(option.Code, languageCode, StringComparison.OrdinalIgnoreCase));
        return option is null ? languageCode ?? string.Empty : T(option.Name);
    }
}
