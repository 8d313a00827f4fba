/*
 * Holds the start page's shared constants, small helper types and three formatting helpers. The
 * brushes and colors are static, so every page instance draws with the same objects.
 * StartAccessCheckResult and StartAccessBlockedCopy pair a yes-or-no start decision with its
 * reason and billing data, and with the four strings shown when starting is blocked. The instance
 * helpers build their text by passing keys to T and F, while ResolveMeterBrush needs no instance
 * state.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Lorrevex.App.Services;
using Lorrevex.Domain.Models;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.ApplicationModel.Activation;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace Lorrevex.App.Pages;

public sealed partial class StartPage : Page, INotifyPropertyChanged
{
    private static readonly TimeSpan LiveOutputRefreshInterval = TimeSpan.FromMilliseconds(75);
    private static readonly TimeSpan SessionTraceInterval = TimeSpan.FromSeconds(1);
    private static readonly LanguageOption[] SupportedLanguages =
    [
        new("ru", "LanguageRussian"),
        new("en", "LanguageEnglish"),
        new("de", "LanguageGerman"),
        new("es", "LanguageSpanish"),
        new("fr", "LanguageFrench")
    ];
    private static readonly Brush StartBackground = new SolidColorBrush(ColorHelper.FromArgb(255, 49, 199, 114));
    private static readonly Brush StopBackground = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 196, 86));
    private static readonly Brush StartForeground = new SolidColorBrush(Microsoft.UI.Colors.White);
    private static readonly Brush StopForeground = new SolidColorBrush(ColorHelper.FromArgb(255, 50, 66, 84));
    private static readonly Color StartHoverColor = ColorHelper.FromArgb(255, 67, 208, 129);
    private static readonly Color StartPressedColor = ColorHelper.FromArgb(255, 36, 173, 97);
    private static readonly Color StopHoverColor = ColorHelper.FromArgb(255, 255, 211, 105);
    private static readonly Color StopPressedColor = ColorHelper.FromArgb(255, 233, 169, 43);
    /// <summary>
    /// The microphone brushes reuse the start and stop brush objects. An enabled microphone
    /// therefore shows the stop color and a disabled one shows the start color.
    /// </summary>
    private static readonly Brush MicrophoneEnabledBackground = StopBackground;
    private static readonly Brush MicrophoneDisabledBackground = StartBackground;
    private static readonly Brush MicrophoneEnabledBorder = new SolidColorBrush(ColorHelper.FromArgb(255, 235, 166, 43));
    private static readonly Brush MicrophoneDisabledBorder = StartBackground;
    private static readonly Brush MeterActiveBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 39, 58, 76));
    /// <summary>
    /// Same color as the active brush but with alpha 90, so unlit meter segments appear faded
    /// instead of vanishing.
    /// </summary>
    private static readonly Brush MeterInactiveBrush = new SolidColorBrush(ColorHelper.FromArgb(90, 39, 58, 76));
    private static readonly Brush CompletedTextForeground = new SolidColorBrush(ColorHelper.FromArgb(255, 17, 17, 17));
    private static readonly Brush LiveTextForeground = new SolidColorBrush(ColorHelper.FromArgb(255, 133, 139, 148));

    private sealed record LiveOutputRow(Grid Root, TextBlock Timestamp, TextBlock Body);

    private enum StartAccessIssue
    {
        None,
        SubscriptionExpired,
        PaymentRequired,
        NoMinutesRemaining,
        TranscriptionUnavailable,
        CannotVerifyBilling
    }

    private sealed record StartAccessCheckResult(
        bool CanStart,
        StartAccessIssue Issue,
        BillingSummary BillingSummary);

    private sealed record StartAccessBlockedCopy(
        string Title,
        string Body,
        string Detail,
        string CloseButtonText);

    private sealed record LanguageOption(string Code, string Name);
    /// <summary>
    /// If GetLanguageName returns a blank name, only the translated title is returned; otherwise
    /// the name follows it in parentheses.
    /// </summary>
    private string FormatPanelTitle(string titleKey, string languageCode)
    {
        string languageName = GetLanguageName(languageCode);
        return string.IsNullOrWhiteSpace(languageName)
            ? T(titleKey)
            : $"{T(titleKey)} ({languageName})";
    }

    private static Brush ResolveMeterBrush(double level, int segment)
    {
        // Each meter segment lights at its own level. Segment 1 lights from 0.01, segment 2 from
        // 0.04, and any other segment number from 0.12. A level of 0.05 therefore lights segments
        // 1 and 2 but not 3.
        var threshold = segment switch
        {
            1 => 0.01d,
            2 => 0.04d,
            _ => 0.12d
        };

        // The comparison is inclusive, so a level exactly equal to a threshold lights that
        // segment.
        return level >= threshold
            ? MeterActiveBrush
            : MeterInactiveBrush;
    }

    private string LocalizeErrorText(string errorText)
    {
        // Null, empty or whitespace input gives an empty string instead of being passed through.
        if (string.IsNullOrWhiteSpace(errorText))
        {
            return string.Empty;
        }

        const string audioRuntimeStoppedPrefix = "Audio runtime stopped:";
        // The prefix match ignores case. The trimmed remainder becomes F's argument, so "Audio
        // runtime stopped: device lost" gives F("AudioRuntimeStopped", "device lost").
        if (errorText.StartsWith(audioRuntimeStoppedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return F(
                "AudioRuntimeStopped",
                errorText[audioRuntimeStoppedPrefix.Length..].Trim());
        }

        // Matching here is exact and case-sensitive. Both microphone messages map to the same key,
        // and any unmatched text is returned unchanged.
        return errorText switch
        {
            "No active Windows microphone audio device was found. System audio capture will continue without it." =>
                T("MicrophoneUnavailableSystemAudioContinues"),
            "No active Windows microphone audio device was found. Connect or enable an audio device and try again." =>
                T("MicrophoneUnavailableSystemAudioContinues"),
            "Billing usage metering failed. Please stop and restart the session." =>
                T("BillingMeteringFailed"),
            "Autosave failed. The session is still running locally." =>
                T("AutosaveFailed"),
            "Local recording failed while writing audio." =>
                T("LocalRecordingFailed"),
            _ => errorText
        };
    }
}
