/*
 * Hosts the app's navigation shell. A side rail of buttons places one of four lazily resolved
 * pages into ContentHost, and the rail's colors follow which page is shown, pointer hover and the
 * current theme. On first load the page initializes ShellViewModel, tries one pending-session
 * recovery through ISessionOrchestrator, and then forces navigation by authentication state. Later
 * changes to IsAuthenticated or IsBusy re-run that navigation. Pages that need sign-in fall back
 * to LoginPage when the user is signed out. Events from the settings and focus-mode services
 * re-apply the theme and the rail's width, visibility and padding.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using System.ComponentModel;
using Velopack;
using Windows.System;
using Lorrevex.App.Diagnostics;
using Lorrevex.App.ViewModels;

namespace Lorrevex.App.Pages;

public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Kept so that pages and ISessionOrchestrator can be resolved on demand, not only at
    /// construction.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly Services.AppSettingsService _settingsService;
    private readonly Services.FocusModeService _focusModeService;
    /// <summary>
    /// Each page field stays null until its Get method first resolves it, and the shell reuses that
    /// instance from then on. Reference comparisons against these fields decide which rail button
    /// is drawn as selected.
    /// </summary>
    private DiagnosticsPage? _diagnosticsPage;
    private LoginPage? _loginPage;
    private SettingsPage? _settingsPage;
    private StartPage? _startPage;
    /// <summary>
    /// Guards OnLoaded so initialization and the forced first navigation run once, even if Loaded
    /// fires again.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// True once a recovery attempt has started and not failed. It is reset when the user becomes
    /// unauthenticated, so the next sign-in can try again.
    /// </summary>
    private bool _pendingSessionRecoveryStarted;
    private static readonly Uri PartnersUri = new("https://portal.example/partner/");
    /// <summary>
    /// The brushes are static, so every ShellPage instance shares them. A selected button keeps a
    /// transparent body and shows its selection through the icon frame and the foreground.
    /// </summary>
    private static readonly Brush SelectedButtonBackground = new SolidColorBrush(Colors.Transparent);
    private static readonly Brush SelectedButtonBorderBrush = new SolidColorBrush(Colors.Transparent);
    private static readonly Brush SelectedButtonForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 24, 44, 68));
    private static readonly Brush SelectedIconBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 221, 244, 255));
    private static readonly Brush SelectedIconBorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 127, 199, 233));
    private static readonly Brush IdleButtonBackground = new SolidColorBrush(Colors.Transparent);
    private static readonly Brush IdleButtonBorderBrush = new SolidColorBrush(Colors.Transparent);
    private static readonly Brush IdleButtonForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 100, 117, 138));
    private static readonly Brush HoverButtonForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 43, 67, 92));
    private static readonly Brush HoverIconBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 239, 248, 253));
    private static readonly Brush HoverIconBorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 188, 223, 241));
    private static readonly Brush IdleIconBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 248, 251, 255));
    private static readonly Brush IdleIconBorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 220, 229, 239));
    private static readonly Brush DisabledIconBackground = new SolidColorBrush(Colors.Transparent);
    private static readonly Brush DisabledIconBorderBrush = new SolidColorBrush(Colors.Transparent);
    /// <summary>
    /// Dark variants of the light brushes above; IsDarkTheme picks which set is used.
    /// </summary>
    private static readonly Brush DarkSelectedButtonForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 238, 250));
    private static readonly Brush DarkIdleButtonForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 156, 177, 198));
    private static readonly Brush DarkHoverButtonForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 225, 238, 250));
    private static readonly Brush DarkSelectedIconBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 32, 78, 105));
    private static readonly Brush DarkSelectedIconBorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 66, 158, 205));
    private static readonly Brush DarkIdleIconBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 27, 39, 53));
    private static readonly Brush DarkIdleIconBorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 58, 74, 92));
    private static readonly Brush DarkHoverIconBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 35, 55, 73));
    private static readonly Brush DarkHoverIconBorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 76, 111, 137));

    public ShellPage(ShellViewModel viewModel, IServiceProvider serviceProvider)
    {
        StartupTrace.Write("ShellPage constructor entered.");
        ViewModel = viewModel;
        _serviceProvider = serviceProvider;
        // GetRequiredService throws if a service is not registered, so construction fails instead
        // of leaving these fields null.
        _settingsService = serviceProvider.GetRequiredService<Services.AppSettingsService>();
        _focusModeService = serviceProvider.GetRequiredService<Services.FocusModeService>();
        // InitializeComponent must come first, because ApplyAppTheme and ApplyFocusModeState use
        // RootGrid, ContentHost and the side rail elements it creates.
        InitializeComponent();
        ApplyAppTheme();
        ApplyFocusModeState();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        _settingsService.SettingsChanged += SettingsService_SettingsChanged;
        _focusModeService.StateChanged += FocusModeService_StateChanged;
        StartupTrace.Write("ShellPage constructor completed.");
    }

    public ShellViewModel ViewModel { get; }

    /// <summary>
    /// This is an async void event handler, so an exception from InitializeAsync or from navigation
    /// is not caught here.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        StartupTrace.Write("ShellPage loaded.");

        if (_isLoaded)
        {
            return;
        }

        _isLoaded = true;
        StartupTrace.Write("ShellViewModel.InitializeAsync begin.");
        // Recovery and navigation wait for initialization so they read the view model's settled
        // IsAuthenticated and IsBusy values.
        await ViewModel.InitializeAsync();
        StartupTrace.Write("ShellViewModel.InitializeAsync completed.");
        await TryRecoverPendingSessionAsync();
        // With force true, an authenticated user lands on StartPage and a signed-out user on
        // LoginPage, whatever the current content or IsBusy.
        NavigateForCurrentAuthState(force: true);
        StartupTrace.Write("NavigateForCurrentAuthState(force: true) completed.");
    }

    private void OverviewButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the other guarded buttons, this one does nothing at all when signed out and
        // leaves the current page in place.
        if (!ViewModel.IsAuthenticated)
        {
            StartupTrace.Write("OverviewButton_Click ignored because user is not authenticated.");
            return;
        }

        StartupTrace.Write("OverviewButton_Click navigating to StartPage.");
        ShowWorkspace();
    }

    /// <summary>
    /// Routes to ShowHistory, which shows DiagnosticsPage. Signed-out users are sent to LoginPage
    /// instead.
    /// </summary>
    private void DiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsAuthenticated)
        {
            StartupTrace.Write("DiagnosticsButton_Click ignored because user is not authenticated.");
            ShowProfile();
            return;
        }

        StartupTrace.Write("DiagnosticsButton_Click navigating to DiagnosticsPage.");
        ShowHistory();
    }

    private void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        StartupTrace.Write("LoginButton_Click navigating to LoginPage.");
        ShowProfile();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsAuthenticated)
        {
            StartupTrace.Write("SettingsButton_Click ignored because user is not authenticated.");
            ShowProfile();
            return;
        }

        StartupTrace.Write("SettingsButton_Click navigating to SettingsPage.");
        ShowSettings();
    }

    /// <summary>
    /// Opens the external portal only for partners. The shell's content does not change, and
    /// UpdateNavigationSelection always draws this button unselected.
    /// </summary>
    private async void PartnersButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsPartner)
        {
            StartupTrace.Write("PartnersButton_Click ignored because user is not a partner.");
            return;
        }

        StartupTrace.Write("PartnersButton_Click opening the partner portal in the default browser.");
        // The result of LaunchUriAsync is not checked.
        await Launcher.LaunchUriAsync(PartnersUri);
    }

    /// <summary>
    /// One click can run two steps: a download when no progress is showing, then a restart offer if
    /// the button is still usable. Any failure is logged and ShowSettings is called, which shows
    /// LoginPage instead when the user is signed out.
    /// </summary>
    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Collapsed progress is taken to mean no download is under way, so the click starts
            // one; while progress is visible this step is skipped.
            if (ViewModel.UpdateProgressVisibility == Visibility.Collapsed && ViewModel.CanUseUpdateButton)
            {
                StartupTrace.Write("UpdateButton_Click processing available update.");
                await ViewModel.DownloadUpdateAsync();
            }

            // Checked again after the download, because DownloadUpdateAsync may change
            // CanUseUpdateButton.
            if (ViewModel.CanUseUpdateButton)
            {
                await PromptToRestartAsync();
            }
        }
        catch (Exception ex)
        {
            StartupTrace.Write($"UpdateButton_Click failed: {ex}");
            ShowSettings();
        }
    }

    /// <summary>
    /// The dialog takes its XamlRoot from RootGrid so it appears in this page's window, and every
    /// piece of its text comes from the view model.
    /// </summary>
    private async Task PromptToRestartAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = ViewModel.UpdateRestartTitle,
            Content = ViewModel.UpdateRestartPrompt,
            PrimaryButtonText = ViewModel.UpdateRestartActionText,
            CloseButtonText = ViewModel.UpdateRestartLaterText,
            DefaultButton = ContentDialogButton.Primary
        };

        var result = await dialog.ShowAsync();
        // Any result other than the primary button, including closing the dialog, postpones the
        // restart.
        if (result == ContentDialogResult.Primary)
        {
            StartupTrace.Write("User confirmed restart to apply update.");
            ViewModel.RestartToApplyUpdate();
        }
        else
        {
            StartupTrace.Write("User postponed restart after update download.");
        }
    }

    /// <summary>
    /// Hover styling applies only to unselected rail buttons other than UpdateButton, so a selected
    /// button keeps its selection colors.
    /// </summary>
    private void NavigationButton_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is not Button button || IsNavigationButtonSelected(button))
        {
            return;
        }
        if (button == UpdateButton)
        {
            return;
        }

        // A button with no matching icon frame still gets the hover foreground and full opacity.
        var iconFrame = TryGetNavigationIconFrame(button);
        if (iconFrame is not null)
        {
            iconFrame.Background = IsDarkTheme ? DarkHoverIconBackground : HoverIconBackground;
            iconFrame.BorderBrush = IsDarkTheme ? DarkHoverIconBorderBrush : HoverIconBorderBrush;
        }

        button.Foreground = IsDarkTheme ? DarkHoverButtonForeground : HoverButtonForeground;
        button.Opacity = 1;
    }

    /// <summary>
    /// Puts back the idle theme colors and the 0.72 opacity that ApplyNavigationState gives an
    /// enabled, unselected button.
    /// </summary>
    private void NavigationButton_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is not Button button || IsNavigationButtonSelected(button))
        {
            return;
        }
        if (button == UpdateButton)
        {
            return;
        }

        var iconFrame = TryGetNavigationIconFrame(button);
        if (iconFrame is not null)
        {
            iconFrame.Background = IsDarkTheme ? DarkIdleIconBackground : IdleIconBackground;
            iconFrame.BorderBrush = IsDarkTheme ? DarkIdleIconBorderBrush : IdleIconBorderBrush;
        }

        button.Foreground = IsDarkTheme ? DarkIdleButtonForeground : IdleButtonForeground;
        button.Opacity = 0.72;
    }

    /// <summary>
    /// Navigation is forced in finally, so whether sign-out succeeds or throws, the shell re-routes
    /// by the resulting authentication state.
    /// </summary>
    private async void SignOutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ViewModel.SignOutAsync();
        }
        catch (Exception ex)
        {
            StartupTrace.Write($"Sign-out failed: {ex}");
        }
        finally
        {
            NavigateForCurrentAuthState(force: true);
        }
    }

    /// <summary>
    /// Detaches the three handlers added in the constructor, so the view model and services no
    /// longer call into this page.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _settingsService.SettingsChanged -= SettingsService_SettingsChanged;
        _focusModeService.StateChanged -= FocusModeService_StateChanged;
    }

    private void SettingsService_SettingsChanged(object? sender, EventArgs e)
    {
        ApplyAppTheme();
    }

    private void FocusModeService_StateChanged(object? sender, EventArgs e)
    {
        ApplyFocusModeState();
    }

    /// <summary>
    /// This handler changes no layout itself; ApplyFocusModeState runs from the StateChanged
    /// handler.
    /// </summary>
    private void SideRailHandleButton_Click(object sender, RoutedEventArgs e)
    {
        _focusModeService.ToggleSideRail();
    }

    /// <summary>
    /// Only IsAuthenticated and IsBusy matter here. Signing out clears the recovery flag, and an
    /// authenticated, idle state starts a recovery attempt without awaiting it; that attempt
    /// returns at once if one has already started. Navigation then runs unforced, so it is skipped
    /// while the user is authenticated and busy.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ViewModel.IsAuthenticated) or nameof(ViewModel.IsBusy))
        {
            if (!ViewModel.IsAuthenticated)
            {
                _pendingSessionRecoveryStarted = false;
            }
            else if (!ViewModel.IsBusy)
            {
                _ = TryRecoverPendingSessionAsync();
            }

            NavigateForCurrentAuthState();
        }
    }

    private async Task TryRecoverPendingSessionAsync()
    {
        // Runs at most once per signed-in period: it is skipped while an attempt has started,
        // while the view model is busy, or when the user is signed out.
        if (_pendingSessionRecoveryStarted || ViewModel.IsBusy || !ViewModel.IsAuthenticated)
        {
            return;
        }

        // Set before the await so that an overlapping call from ViewModel_PropertyChanged returns
        // early.
        _pendingSessionRecoveryStarted = true;
        var sessionOrchestrator = _serviceProvider.GetRequiredService<Application.Abstractions.ISessionOrchestrator>();
        try
        {
            await sessionOrchestrator.RecoverPendingSessionAsync();
        }
        catch (Exception ex)
        {
            // Clearing the flag on failure lets a later change of IsAuthenticated or IsBusy try
            // again.
            _pendingSessionRecoveryStarted = false;
            StartupTrace.Write($"Pending session recovery failed: {ex}");
        }
    }

    /// <summary>
    /// Unforced calls keep the current page when it already suits the state and only refresh the
    /// rail; forced calls always reset to StartPage or LoginPage. For example, with the user
    /// authenticated and SettingsPage shown, force false keeps SettingsPage and its highlight,
    /// while force true shows StartPage.
    /// </summary>
    private void NavigateForCurrentAuthState(bool force = false)
    {
        StartupTrace.Write(
            $"NavigateForCurrentAuthState(force: {force}) entered. IsBusy={ViewModel.IsBusy}, IsAuthenticated={ViewModel.IsAuthenticated}, CurrentContent={ContentHost.Content?.GetType().Name ?? "null"}.");

        // An authenticated, busy state is left alone unless forced. A signed-out busy state still
        // falls through to the LoginPage branch.
        if (ViewModel.IsBusy && ViewModel.IsAuthenticated && !force)
        {
            StartupTrace.Write("NavigateForCurrentAuthState returning early because view model is busy.");
            return;
        }

        if (ViewModel.IsAuthenticated)
        {
            // After sign-in, leaving LoginPage or an empty host moves to StartPage; any other page
            // the user chose is kept.
            if (force || ReferenceEquals(ContentHost.Content, _loginPage) || ContentHost.Content is null)
            {
                StartupTrace.Write("NavigateForCurrentAuthState selecting StartPage.");
                ShowWorkspace();
            }
            else
            {
                UpdateNavigationSelection(ContentHost.Content);
            }

            StartupTrace.Write("NavigateForCurrentAuthState completed for authenticated state.");
            return;
        }

        // When signed out, any content other than LoginPage is replaced by it.
        if (force || ContentHost.Content is null || !ReferenceEquals(ContentHost.Content, _loginPage))
        {
            StartupTrace.Write("NavigateForCurrentAuthState selecting LoginPage.");
            ShowProfile();
        }
        else
        {
            UpdateNavigationSelection(ContentHost.Content);
        }

        StartupTrace.Write($"NavigateForCurrentAuthState completed. CurrentContent={ContentHost.Content?.GetType().Name ?? "null"}.");
    }

    /// <summary>
    /// No authentication check is made here; OverviewButton_Click and NavigateForCurrentAuthState
    /// check before calling.
    /// </summary>
    private void ShowWorkspace()
    {
        ContentHost.Content = GetStartPage();
        UpdateNavigationSelection(ContentHost.Content);
    }

    private void ShowHistory()
    {
        if (!ViewModel.IsAuthenticated)
        {
            ShowProfile();
            return;
        }

        ContentHost.Content = GetDiagnosticsPage();
        UpdateNavigationSelection(ContentHost.Content);
    }

    private void ShowProfile()
    {
        ContentHost.Content = GetLoginPage();
        UpdateNavigationSelection(ContentHost.Content);
    }

    /// <summary>
    /// Public entry point; signed-out callers get LoginPage instead of SettingsPage.
    /// </summary>
    public void ShowSettings()
    {
        if (!ViewModel.IsAuthenticated)
        {
            ShowProfile();
            return;
        }

        ContentHost.Content = GetSettingsPage();
        UpdateNavigationSelection(ContentHost.Content);
    }

    /// <summary>
    /// The cached field means the shell asks the container for each page at most once, whatever
    /// lifetime the page is registered with.
    /// </summary>
    private StartPage GetStartPage()
    {
        if (_startPage is null)
        {
            StartupTrace.Write("Resolving StartPage from service provider.");
            _startPage = _serviceProvider.GetRequiredService<StartPage>();
            StartupTrace.Write("StartPage resolved.");
        }

        return _startPage;
    }

    private DiagnosticsPage GetDiagnosticsPage()
    {
        if (_diagnosticsPage is null)
        {
            StartupTrace.Write("Resolving DiagnosticsPage from service provider.");
            _diagnosticsPage = _serviceProvider.GetRequiredService<DiagnosticsPage>();
            StartupTrace.Write("DiagnosticsPage resolved.");
        }

        return _diagnosticsPage;
    }

    private LoginPage GetLoginPage()
    {
        if (_loginPage is null)
        {
            StartupTrace.Write("Resolving LoginPage from service provider.");
            _loginPage = _serviceProvider.GetRequiredService<LoginPage>();
            StartupTrace.Write("LoginPage resolved.");
        }

        return _loginPage;
    }

    private SettingsPage GetSettingsPage()
    {
        if (_settingsPage is null)
        {
            StartupTrace.Write("Resolving SettingsPage from service provider.");
            _settingsPage = _serviceProvider.GetRequiredService<SettingsPage>();
            StartupTrace.Write("SettingsPage resolved.");
        }

        return _settingsPage;
    }

    /// <summary>
    /// A button counts as selected only when the instance in ContentHost is the same object as its
    /// cached page field. PartnersButton is always drawn unselected.
    /// </summary>
    private void UpdateNavigationSelection(object? currentContent)
    {
        ApplyNavigationState(WorkspaceButton, WorkspaceIconFrame, ReferenceEquals(currentContent, _startPage));
        ApplyNavigationState(HistoryButton, HistoryIconFrame, ReferenceEquals(currentContent, _diagnosticsPage));
        ApplyNavigationState(ProfileButton, ProfileIconFrame, ReferenceEquals(currentContent, _loginPage));
        ApplyNavigationState(SettingsButton, SettingsIconFrame, ReferenceEquals(currentContent, _settingsPage));
        ApplyNavigationState(PartnersButton, PartnersIconFrame, isSelected: false);
    }

    /// <summary>
    /// Opacity follows three levels: 1 when selected, 0.72 when enabled and unselected, 0.38 when
    /// disabled. A disabled button's icon frame is made transparent, and the method returns before
    /// any theme colors are applied to it.
    /// </summary>
    private void ApplyNavigationState(Button button, Border iconFrame, bool isSelected)
    {
        button.Background = isSelected ? SelectedButtonBackground : IdleButtonBackground;
        button.BorderBrush = isSelected ? SelectedButtonBorderBrush : IdleButtonBorderBrush;
        button.Foreground = IsDarkTheme
            ? (isSelected ? DarkSelectedButtonForeground : DarkIdleButtonForeground)
            : (isSelected ? SelectedButtonForeground : IdleButtonForeground);
        button.Opacity = isSelected ? 1 : (button.IsEnabled ? 0.72 : 0.38);

        if (!button.IsEnabled)
        {
            iconFrame.Background = DisabledIconBackground;
            iconFrame.BorderBrush = DisabledIconBorderBrush;
            return;
        }

        iconFrame.Background = IsDarkTheme
            ? (isSelected ? DarkSelectedIconBackground : DarkIdleIconBackground)
            : (isSelected ? SelectedIconBackground : IdleIconBackground);
        iconFrame.BorderBrush = IsDarkTheme
            ? (isSelected ? DarkSelectedIconBorderBrush : DarkIdleIconBorderBrush)
            : (isSelected ? SelectedIconBorderBrush : IdleIconBorderBrush);
    }

    /// <summary>
    /// Uses the same reference rule as UpdateNavigationSelection but reads ContentHost directly, so
    /// the hover handlers do not overwrite selection colors. PartnersButton and UpdateButton never
    /// count as selected here.
    /// </summary>
    private bool IsNavigationButtonSelected(Button button)
    {
        return (button == WorkspaceButton && ReferenceEquals(ContentHost.Content, _startPage))
            || (button == HistoryButton && ReferenceEquals(ContentHost.Content, _diagnosticsPage))
            || (button == ProfileButton && ReferenceEquals(ContentHost.Content, _loginPage))
            || (button == SettingsButton && ReferenceEquals(ContentHost.Content, _settingsPage));
    }

    /// <summary>
    /// Returns null for buttons without an icon frame, such as UpdateButton.
    /// </summary>
    private Border? TryGetNavigationIconFrame(Button button)
    {
        return button switch
        {
            var b when b == WorkspaceButton => WorkspaceIconFrame,
            var b when b == HistoryButton => HistoryIconFrame,
            var b when b == ProfileButton => ProfileIconFrame,
            var b when b == SettingsButton => SettingsIconFrame,
            var b when b == PartnersButton => PartnersIconFrame,
            _ => null
        };
    }

    /// <summary>
    /// Rail colors are redrawn after the theme change because the brushes are chosen in code and do
    /// not follow RequestedTheme on their own.
    /// </summary>
    private void ApplyAppTheme()
    {
        RootGrid.RequestedTheme = _settingsService.RequestedTheme;
        UpdateNavigationSelection(ContentHost?.Content);
    }

    /// <summary>
    /// When Default is requested, RootGrid's actual theme decides. For example, Default with
    /// ActualTheme Dark selects the dark brushes.
    /// </summary>
    private bool IsDarkTheme =>
        _settingsService.RequestedTheme == ElementTheme.Dark
        || (_settingsService.RequestedTheme == ElementTheme.Default
            && RootGrid.ActualTheme == ElementTheme.Dark);

    /// <summary>
    /// The rail is expanded unless focus mode is on and the rail has not been expanded. Focus mode
    /// with IsSideRailExpanded false gives an 18-wide column, hidden rail content and a visible
    /// handle button; otherwise the column is 136 wide and the handle is hidden. Focus mode alone
    /// also shrinks the content padding to 8 on every side.
    /// </summary>
    private void ApplyFocusModeState()
    {
        var showExpandedRail = !_focusModeService.IsFocusMode || _focusModeService.IsSideRailExpanded;
        SideRailColumn.Width = new GridLength(showExpandedRail ? 136 : 18);
        SideRailContent.Visibility = showExpandedRail ? Visibility.Visible : Visibility.Collapsed;
        SideRailHandleButton.Visibility = _focusModeService.IsFocusMode && !showExpandedRail
            ? Visibility.Visible
            : Visibility.Collapsed;
        ContentArea.Padding = _focusModeService.IsFocusMode
            ? new Thickness(8)
            : new Thickness(24, 28, 30, 24);
    }
}
