/*
 * Hosts the shell page in the main window and ties the window's lifetime to a tray and mini-window
 * workflow. The constructor applies the theme, the localized menu text and the authentication
 * gating. It then subscribes to settings and view-model changes so those stay current, and hooks
 * the AppWindow's Closing and Changed events. A close is turned into hide-to-tray unless
 * AllowClose has been called or the CloseToTray setting is off, and showing, hiding, activation
 * and presenter changes are reported to the mini-window service. The About dialog builds its
 * update UI in code and listens to update-service events only while it is open.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Lorrevex.App.Diagnostics;
using Lorrevex.App.Pages;
using Lorrevex.App.Services;
using Windows.Foundation;
using Windows.Graphics;
using WinRT.Interop;

namespace Lorrevex.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Null until InitializeAppWindow runs in the constructor; ShowFromTray and HideToTray still
    /// use null-conditional access on it.
    /// </summary>
    AppWindow? _appWindow;
    /// <summary>
    /// Set only by AllowClose; once true, OnAppWindowClosing lets the close go ahead instead of
    /// hiding to tray.
    /// </summary>
    bool _allowClose;
    private readonly ShellPage _shellPage;
    private readonly AppSettingsService _settingsService;
    private readonly AppVersionService _versionService;
    private readonly AppUpdateService _updateService;
    private readonly MiniWindowService _miniWindowService;
    private readonly NativeTrayIconService _trayIconService;

    public MainWindow(
        ShellPage shellPage,
        AppSettingsService settingsService,
        AppVersionService versionService,
        AppUpdateService updateService,
        MiniWindowService miniWindowService,
        NativeTrayIconService trayIconService)
    {
        StartupTrace.Write("MainWindow constructor entered.");
        _shellPage         = shellPage;
        _settingsService   = settingsService;
        _versionService    = versionService;
        _updateService     = updateService;
        _miniWindowService = miniWindowService;
        _trayIconService   = trayIconService;

        // Named XAML elements such as RootGrid and the menu items exist only after
        // InitializeComponent, so the Apply calls must follow it.
        InitializeComponent();
        Title = "ТОЛКИС";
        ApplyAppTheme();
        ApplyMenuText();
        ApplyAuthenticationAccess();
        // These subscriptions keep the theme, the menu captions and the Settings item's enabled
        // state in step with later changes.
        _settingsService.SettingsChanged += SettingsService_SettingsChanged;
        _shellPage.ViewModel.PropertyChanged += ShellViewModel_PropertyChanged;


        InitializeAppWindow();

        Activated += OnWindowActivated;

        Grid.SetRow(shellPage, 1);
        RootGrid.Children.Add(shellPage);
        StartupTrace.Write("MainWindow constructor completed.");
    }

    public void ShowFromTray()
    {
        // Show runs before the state check, so a window that was hidden while minimized is both
        // made visible and restored before activation.
        _appWindow?.Show();

        if ((_appWindow?.Presenter as OverlappedPresenter)?.State == OverlappedPresenterState.Minimized)
        {
            ((OverlappedPresenter)_appWindow.Presenter).Restore();
        }

        // The mini-window service is told about the tray opening before Activate is called.
        _miniWindowService.MainWindowOpenedFromTray();
        Activate();
    }

    public void HideToTray()
    {
        _appWindow?.Hide();
        _miniWindowService.MainWindowHiddenToTray();
    }

    /// <summary>
    /// Call this before Close when the window must really close, as ExitMenuItem_Click does;
    /// otherwise the Closing handler may cancel the close and hide the window.
    /// </summary>
    public void AllowClose()
    {
        _allowClose = true;
    }

    private void InitializeAppWindow()
    {
        // Goes from the WinUI Window to its Win32 handle and then to the AppWindow, which provides
        // the Closing, Changed, presenter and icon APIs used below.
        var hwnd     = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        _appWindow = AppWindow.GetFromWindowId(windowId);

        _appWindow.Closing += OnAppWindowClosing;
        _appWindow.Changed += OnAppWindowChanged;

        // The icon is optional: if the file is missing from the Assets folder beside the
        // executable, the default icon stays.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "lorrevex.ico");
        if (File.Exists(iconPath)) _appWindow.SetIcon(iconPath);
    }

    private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        // Both CodeActivated and PointerActivated count as active; only Deactivated reports false.
        _miniWindowService.MainWindowActivated(args.WindowActivationState != WindowActivationState.Deactivated);
    }

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Only changes flagged as presenter changes are forwarded, and only when the presenter is
        // an OverlappedPresenter, whose state the service receives.
        if (!args.DidPresenterChange)
            return;

        if (sender.Presenter is OverlappedPresenter presenter)
        {
            _miniWindowService.MainWindowPresenterChanged(presenter.State);
        }
    }

    /// <summary>
    /// The checks run in order: an explicit AllowClose wins, then the CloseToTray setting. If
    /// neither lets the close proceed, it is cancelled, the window is hidden, the hide is reported
    /// to the mini-window service and a tray notification is shown.
    /// </summary>
    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_allowClose)
        {
            return;
        }

        if (!_settingsService.Current.CloseToTray)
        {
            return;
        }

        args.Cancel = true;
        sender.Hide();
        _miniWindowService.MainWindowHiddenToTray();

        _trayIconService.ShowHiddenNotification();
    }

    private void SettingsService_SettingsChanged(object? sender, EventArgs e)
    {
        ApplyAppTheme();
        ApplyMenuText();
    }

    private void ShellViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The property is matched by its string name, and other view-model changes are ignored.
        if (e.PropertyName == "IsAuthenticated")
        {
            ApplyAuthenticationAccess();
        }
    }

    private void ApplyAuthenticationAccess()
    {
        // Settings stays disabled until the shell's view model reports IsAuthenticated as true.
        FileSettingsMenuItem.IsEnabled = _shellPage.ViewModel.IsAuthenticated;
    }

    private void ApplyAppTheme()
    {
        // The theme is set on RootGrid, so it reaches the menu and the hosted shell page as
        // descendants.
        RootGrid.RequestedTheme = _settingsService.RequestedTheme;
    }

    private void ApplyMenuText()
    {
        // Each caption is looked up by key, so rerunning this method on SettingsChanged applies a
        // language change.
        FileMenuItem.Title = _settingsService.Text("MenuFile");
        EditMenuItem.Title = _settingsService.Text("MenuEdit");
        HelpMenuItem.Title = _settingsService.Text("MenuHelp");
        FileSettingsMenuItem.Text = _settingsService.Text("MenuSettings");
        FileExitMenuItem.Text = _settingsService.Text("MenuExit");
        EditCopyMenuItem.Text = _settingsService.Text("MenuCopy");
        EditPasteMenuItem.Text = _settingsService.Text("MenuPaste");
        EditSelectAllMenuItem.Text = _settingsService.Text("MenuSelectAll");
        HelpAboutMenuItem.Text = _settingsService.Text("MenuAbout");
    }

    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        _shellPage.ShowSettings();
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // AllowClose must come first; without it, the Closing handler would cancel the exit and
        // hide to tray whenever CloseToTray is on.
        AllowClose();
        Close();
    }

    private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The Edit commands act only when keyboard focus is in a TextBox; with any other focused
        // element, or none, the click does nothing.
        if (Content is FrameworkElement root && FocusManager.GetFocusedElement(root.XamlRoot) is TextBox textBox)
        {
            textBox.CopySelectionToClipboard();
        }
    }

    private void PasteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (Content is FrameworkElement root && FocusManager.GetFocusedElement(root.XamlRoot) is TextBox textBox)
        {
            textBox.PasteFromClipboard();
        }
    }

    private void SelectAllMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (Content is FrameworkElement root && FocusManager.GetFocusedElement(root.XamlRoot) is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }

    /// <summary>
    /// Builds the About dialog and its update controls, and wires RefreshState to the update status
    /// and progress events. It starts a first update check if none has run yet and detaches the
    /// handlers when the dialog closes.
    /// </summary>
    private async void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var title = new TextBlock
        {
            Text = string.Format(CultureInfo.CurrentCulture, _settingsService.Text("UpdatesSubtitle"), _versionService.DisplayVersion),
            FontWeight = FontWeights.SemiBold
        };

        var updateStatusText = new TextBlock
        {
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 97, 116, 137)),
            TextWrapping = TextWrapping.WrapWholeWords
        };

        var checkButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = _settingsService.Text("UpdatesCheckAction")
        };

        var installButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Content = _settingsService.Text("UpdatesInstallAction")
        };

        // The buttons only start service operations; the visible result comes back through
        // StatusChanged and RefreshState.
        checkButton.Click += async (_, __) => await _updateService.CheckForUpdatesAsync();
        installButton.Click += async (_, __) =>
        {
            // One button serves two purposes: in ReadyToRestart it restarts to apply the
            // downloaded update, otherwise it starts the download.
            if (_updateService.CurrentStatus == AppUpdateStatus.ReadyToRestart)
            {
                _updateService.RestartToApplyUpdate();
                return;
            }

            await _updateService.DownloadUpdateAsync();
        };

        // Kept in a variable so the same delegate instance can be removed in the finally block.
        EventHandler<AppUpdateStatus>? statusHandler = null;

        // Recomputes every control from the service's current status, so it can run any number of
        // times from either event. For example, in Downloading isBusy is true, so both buttons are
        // disabled, the install button is hidden, and the text shows the formatted progress.
        void RefreshState()
        {
            var status = _updateService.CurrentStatus;
            var isBusy = status is AppUpdateStatus.Checking
                or AppUpdateStatus.Downloading
                or AppUpdateStatus.Restarting;

            updateStatusText.Text = GetUpdateStatusText();
            // Empty text is collapsed so it leaves no blank slot in the panel's spacing.
            updateStatusText.Visibility = string.IsNullOrWhiteSpace(updateStatusText.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;

            installButton.Visibility = status is AppUpdateStatus.UpdateAvailable
                or AppUpdateStatus.ReadyToRestart
                ? Visibility.Visible
                : Visibility.Collapsed;
            installButton.Content = _settingsService.Text(status == AppUpdateStatus.ReadyToRestart
                ? "UpdatesRestartAction"
                : "UpdatesInstallAction");
            // In ReadyToRestart the button shows the restart caption and is enabled; in Restarting
            // it is both hidden and disabled.
            installButton.IsEnabled = !isBusy && status is AppUpdateStatus.UpdateAvailable or AppUpdateStatus.ReadyToRestart;
            checkButton.IsEnabled = !isBusy;
        }

        statusHandler = (_, __) =>
        {
            // Update events may arrive on another thread. In that case RefreshState is queued to
            // this window's dispatcher; otherwise it runs inline.
            if (DispatcherQueue.HasThreadAccess)
            {
                RefreshState();
            }
            else
            {
                _ = DispatcherQueue.TryEnqueue(RefreshState);
            }
        };
        // The progress value is ignored; RefreshState reads DownloadProgress from the service when
        // it formats the text.
        Action<int> progressHandler = _ =>
        {
            if (DispatcherQueue.HasThreadAccess)
            {
                RefreshState();
            }
            else
            {
                DispatcherQueue.TryEnqueue(RefreshState);
            }
        };

        var content = new StackPanel
        {
            MinWidth = 320,
            Spacing = 12
        };
        content.Children.Add(new TextBlock
        {
            Text = _settingsService.Text("AboutBody"),
            TextWrapping = TextWrapping.WrapWholeWords
        });
        content.Children.Add(title);
        content.Children.Add(updateStatusText);
        var buttonPanel = new StackPanel { Spacing = 8 };
        buttonPanel.Children.Add(installButton);
        buttonPanel.Children.Add(checkButton);
        content.Children.Add(buttonPanel);

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = _settingsService.Text("AboutTitle"),
            Content = content,
            CloseButtonText = _settingsService.Text("Close")
        };

        // Subscribing before the first RefreshState means that no status change after this point
        // goes unreflected.
        _updateService.StatusChanged += statusHandler;
        _updateService.DownloadProgressChanged += progressHandler;
        RefreshState();

        try
        {
            // ShowAsync is started before the check, so the dialog opens without waiting. The
            // check is not awaited and reports back through StatusChanged.
            var showOperation = dialog.ShowAsync();
            if (!_updateService.HasChecked)
            {
                _ = _updateService.CheckForUpdatesAsync();
            }

            // Awaiting the dialog keeps the handlers attached while it is shown; the finally block
            // detaches them even if showing throws.
            await showOperation;
        }
        finally
        {
            _updateService.StatusChanged -= statusHandler;
            _updateService.DownloadProgressChanged -= progressHandler;
        }
    }

    private string GetUpdateStatusText()
    {
        // The format strings come from settings. UpdateAvailable falls back to an empty version
        // when none is known, and any status not listed shows the idle text.
        return _updateService.CurrentStatus switch
        {
            AppUpdateStatus.UpdateAvailable => string.Format(
                CultureInfo.CurrentCulture,
                _settingsService.Text("UpdatesAvailableVersion"),
                _updateService.AvailableVersion ?? string.Empty),
            AppUpdateStatus.Downloading => string.Format(
                CultureInfo.CurrentCulture,
                _settingsService.Text("UpdatesDownloading"),
                _updateService.DownloadProgress),
            AppUpdateStatus.Checking => _settingsService.Text("UpdatesChecking"),
            AppUpdateStatus.NoUpdate => _settingsService.Text("UpdatesNoUpdate"),
            AppUpdateStatus.ReadyToRestart => _settingsService.Text("UpdatesReadyToRestart"),
            AppUpdateStatus.Restarting => _settingsService.Text("UpdatesRestarting"),
            AppUpdateStatus.Unavailable => _settingsService.Text("UpdatesUnavailable"),
            AppUpdateStatus.Failed => _settingsService.Text("UpdatesFailed"),
            _ => _settingsService.Text("UpdatesIdle")
        };
    }

}
