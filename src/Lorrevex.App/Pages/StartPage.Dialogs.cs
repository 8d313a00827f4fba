/*
 * Hosts the page's modal prompts: confirming a new session, choosing between continuing and
 * restarting before listening, deciding the fate of a finished local recording, explaining a
 * blocked start, and showing error or log text. Each prompt gets the page's XamlRoot before it is
 * shown. Outcomes surface through _localActionStatus followed by NotifyPresentationChanged. The
 * recording prompt relies on _recordingSessionWasActive, _handledRecordingPath and
 * _isRecordingSavePromptOpen so that prompts never overlap and a saved or deleted recording is not
 * offered again. NewSessionButton_Click resets the first two of those fields.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Lorrevex.App.Services;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;

namespace Lorrevex.App.Pages;

public sealed partial class StartPage : Page, INotifyPropertyChanged
{
    /// <summary>
    /// As an async void event handler, only the try block below guards against exceptions; the
    /// guard and the confirmation dialog run outside it.
    /// </summary>
    private async void NewSessionButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanStartNewSession)
        {
            return;
        }

        // DefaultButton is Close, so pressing Enter cancels; only an explicit click on the primary
        // action starts a new session.
        var confirmation = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = T("NewSessionConfirmTitle"),
            Content = new TextBlock
            {
                Text = T("NewSessionConfirmBody"),
                MaxWidth = 520,
                TextWrapping = TextWrapping.WrapWholeWords
            },
            PrimaryButtonText = T("NewSessionConfirmAction"),
            CloseButtonText = T("Cancel"),
            DefaultButton = ContentDialogButton.Close
        };

        if (await confirmation.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // The orchestrator is prepared first, and the page fields are reset only if that call
            // succeeds. A failure leaves the old runtime config and recording flags in place.
            await _sessionOrchestrator.PrepareNewSessionAsync();
            _pendingRuntimeConfig = CreateDefaultRuntimeConfig();
            // Clearing these keeps the save prompt off until a new recording session is active,
            // and stops a later recording at the same path from counting as already handled.
            _recordingSessionWasActive = false;
            _handledRecordingPath = null;

            _localActionStatus = T("NewSessionPrepared");
            NotifyPresentationChanged();
        }
        catch (Exception ex)
        {
            // The failure text combines the localized action name with the user-facing error text.
            _localActionStatus = F("ActionFailed", T("NewSession"), UserErrorText.From(ex));
            NotifyPresentationChanged();
        }
    }

    /// <summary>
    /// Starts listening after the settings overlay; with a session on screen, asks first whether to
    /// start a new one or continue it.
    /// </summary>
    private async Task StartListeningFromMainPageAsync()
    {
        var continueCurrentSession = false;
        // The choice is only offered when there is a session to continue; otherwise listening
        // starts fresh.
        if (CanContinueCurrentSession)
        {
            SessionStartChoiceDialog.XamlRoot = XamlRoot;
            var choice = await SessionStartChoiceDialog.ShowAsync();
            // None means the dialog was dismissed, so nothing starts. Primary starts new (false)
            // and Secondary continues (true).
            if (choice == ContentDialogResult.None)
            {
                return;
            }

            continueCurrentSession = choice == ContentDialogResult.Secondary;
        }

        await StartListeningAsync(continueCurrentSession);
    }

    /// <summary>
    /// Shows the post-recording save dialog for the current recording unless one is already
    /// open or this recording was already acted on (so an explicit command or an earlier
    /// prompt never produces duplicate dialogs for the same file).
    /// </summary>
    private async Task ShowRecordingSavedDialogAsync()
    {
        // Runs only once recording has stopped, for a session that actually recorded with
        // recording enabled.
        if (_state.IsActive || !_recordingSessionWasActive || !_state.RuntimeConfig.RecordingEnabled)
        {
            return;
        }

        var sourcePath = _state.LocalRecordingPath;
        var sessionId = _state.Session?.Id;
        // A prompt that is already open, or a source path already saved or deleted, ends the call
        // here. This stops repeated calls from stacking dialogs for one file.
        if (string.IsNullOrWhiteSpace(sourcePath) ||
            string.IsNullOrWhiteSpace(sessionId) ||
            !File.Exists(sourcePath) ||
            _isRecordingSavePromptOpen ||
            string.Equals(sourcePath, _handledRecordingPath, StringComparison.Ordinal))
        {
            return;
        }

        // Set before the first await so that a concurrent call sees it; the finally block clears
        // it on every exit.
        _isRecordingSavePromptOpen = true;

        try
        {
            // Closing the dialog without either button falls through and shows it again. The loop
            // ends only when the file is saved, deleted or gone from disk, or when an exception is
            // thrown.
            while (File.Exists(sourcePath))
            {
                // Keep one dialog instance across prompts; re-set its XamlRoot each time it is shown.
                RecordingSaveDialog.XamlRoot = XamlRoot;
                var choice = await RecordingSaveDialog.ShowAsync();

                if (choice == ContentDialogResult.Primary)
                {
                    var destinationPath = await PickRecordingDestinationAsync(_state.Session?.Title ?? T("DefaultRecordingName"));
                    if (string.IsNullOrWhiteSpace(destinationPath))
                    {
                        // The user backed out of the file picker: keep the source and prompt again.
                        continue;
                    }

                    // Copy and then delete, with overwrite replacing any existing file at the
                    // destination. If the copy throws, the source stays and the catch block
                    // reports the error.
                    File.Copy(sourcePath, destinationPath, overwrite: true);
                    File.Delete(sourcePath);
                    await _localRecordingCatalog.SaveAsync(sessionId, destinationPath);
                    // Together with clearing _recordingSessionWasActive, this makes later calls
                    // return at the guards.
                    _handledRecordingPath = sourcePath;
                    _recordingSessionWasActive = false;
                    // The state record is replaced through a with-expression, so the status text
                    // and path now point at the saved copy.
                    _state = _state with
                    {
                        LocalRecordingPath = destinationPath,
                        LocalRecordingStatusText = F("RecordingSavedTo", destinationPath)
                    };
                    _localActionStatus = T("RecordingSaved");
                    NotifyPresentationChanged();
                    return;
                }
                else if (choice == ContentDialogResult.Secondary)
                {
                    // The file is removed first, then the catalog entry for this session.
                    File.Delete(sourcePath);
                    await _localRecordingCatalog.RemoveAsync(sessionId);
                    _handledRecordingPath = sourcePath;
                    _recordingSessionWasActive = false;
                    _state = _state with
                    {
                        LocalRecordingPath = null,
                        LocalRecordingStatusText = T("RecordingDeleted")
                    };
                    _localActionStatus = T("RecordingDeleted");
                    NotifyPresentationChanged();
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // The handled flags are not set here, so a later call can prompt again if the file
            // still exists.
            _localActionStatus = F("RecordingActionFailed", UserErrorText.From(ex));
            NotifyPresentationChanged();
        }
        finally
        {
            // Runs after both returns and after a caught failure, so the next prompt is never
            // blocked.
            _isRecordingSavePromptOpen = false;
        }
    }

    /// <summary>
    /// Shows why a session cannot start, as an informational prompt with a single Close button.
    /// </summary>
    private async Task ShowStartAccessBlockedDialogAsync(StartAccessCheckResult accessCheck)
    {
        // The same body text goes to the status line, so the reason stays visible after the dialog
        // closes.
        var copy = BuildStartAccessBlockedCopy(accessCheck);
        _localActionStatus = copy.Body;
        NotifyPresentationChanged();

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = copy.Title,
            CloseButtonText = copy.CloseButtonText,
            DefaultButton = ContentDialogButton.Close,
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        // The body uses a darker tone, and the detail line below is smaller and
                        // lighter.
                        Text = copy.Body,
                        TextWrapping = TextWrapping.WrapWholeWords,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                            Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x42, 0x55, 0x68))
                    },
                    new TextBlock
                    {
                        Text = copy.Detail,
                        TextWrapping = TextWrapping.WrapWholeWords,
                        FontSize = 12,
                        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                            Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x75, 0x84, 0x94))
                    }
                }
            }
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// A single Close button; the caller's title is placed inside the localized "SummaryErrorTitle"
    /// format.
    /// </summary>
    private async Task ShowErrorSummaryAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = F("SummaryErrorTitle", title),
            Content = new TextBlock
            {
                Text = message,
                MaxWidth = 520,
                TextWrapping = TextWrapping.WrapWholeWords
            },
            CloseButtonText = T("Close")
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// The warning block is added only when the warning is not blank; the log text always follows
    /// it.
    /// </summary>
    private async Task ShowLogDetailDialogAsync(string title, string text, string warning)
    {
        var bodyPanel = new StackPanel { Spacing = 10 };

        // A visually distinct notice, not just the same text in another place.
        if (!string.IsNullOrWhiteSpace(warning))
        {
            bodyPanel.Children.Add(new TextBlock
            {
                Text = warning,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xA6, 0x5C, 0x18)),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.WrapWholeWords
            });
        }

        // A real TextBox (selectable) rather than a TextBlock, so the user can also pick out
        // a single line by hand instead of only copying it all.
        bodyPanel.Children.Add(new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            FontSize = 13,
            BorderThickness = new Thickness(0),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            MaxHeight = 420
        });

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = bodyPanel,
            PrimaryButtonText = T("CopyAll"),
            CloseButtonText = T("Close"),
            DefaultButton = ContentDialogButton.Primary
        };

        // Only the primary button copies the text. Because it is the default button, Enter copies
        // too.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            CopyTextToClipboard(text);
        }
    }

    /// <summary>
    /// Opens a save picker and returns the chosen .wav path, or null when the user cancels.
    /// </summary>
    private async Task<string?> PickRecordingDestinationAsync(string sessionTitle)
    {
        // The session title is passed through SanitizeSuggestedFileName before being offered as
        // the file name.
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = SanitizeSuggestedFileName(sessionTitle),
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.MusicLibrary
        };

        // Only the .wav type is offered.
        picker.FileTypeChoices.Add(T("WavAudio"), [".wav"]);

        // In a desktop WinUI app the picker needs an owner window handle. If no main window
        // exists, the picker is shown without one.
        if (App.MainWindowInstance is not null)
        {
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance));
        }

        var file = await picker.PickSaveFileAsync();
        // A cancelled picker yields a null file, so null is returned; the save loop treats that as
        // a reason to prompt again.
        return file?.Path;
    }
}
