/*
 * Backs a settings page by exposing localized labels, the theme, tray and mini-window choices, and
 * the state of app updates as bindable properties. Nearly every getter reads live from the
 * settings or update service instead of caching, so the view changes only when PropertyChanged is
 * raised, and NotifyAll raises it for every property. The two update actions share the
 * _isUpdateBusy flag, so this model runs at most one check or download at a time. Events from the
 * update service are marshalled onto the main window's dispatcher queue before the view is
 * notified.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Lorrevex.App.Services;
using System.Globalization;

namespace Lorrevex.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly AppSettingsService _settingsService;
    private readonly AppVersionService _versionService;
    private readonly AppUpdateService _updateService;
    /// <summary>
    /// True while this model awaits a check or a download; it disables both buttons and makes both
    /// async actions return early.
    /// </summary>
    private bool _isUpdateBusy;

    /// <summary>
    /// Empty until SetTheme or a SettingsChanged event fills it with the saved-status text.
    /// </summary>
    public string StatusText { get; private set; } = string.Empty;

    public SettingsViewModel(AppSettingsService settingsService, AppVersionService versionService, AppUpdateService updateService)
    {
        _settingsService = settingsService;
        _versionService = versionService;
        _updateService = updateService;
        // These subscriptions make every later settings save, status change and progress tick
        // refresh the bindings.
        _settingsService.SettingsChanged += OnSettingsChanged;
        _updateService.StatusChanged += OnUpdateStatusChanged;
        _updateService.DownloadProgressChanged += OnDownloadProgressChanged;
    }

    public string Title => _settingsService.Text("SettingsTitle");
    public string ThemeTitle => _settingsService.Text("ThemeTitle");
    public string ThemeSystemText => _settingsService.Text("ThemeSystem");
    public string ThemeLightText => _settingsService.Text("ThemeLight");
    public string ThemeDarkText => _settingsService.Text("ThemeDark");
    public string MiniWindowTitle => _settingsService.Text("MiniWindowTitle");
    public string MiniWindowSubtitle => _settingsService.Text("MiniWindowSubtitle");
    /// <summary>
    /// The setter writes through the service and raises nothing itself; the binding refreshes only
    /// when the service raises SettingsChanged, which goes to NotifyAll.
    /// </summary>
    public bool MiniWindowEnabled
    {
        get => _settingsService.Current.MiniWindowEnabled;
        set => _settingsService.SetMiniWindowEnabled(value);
    }
    public string CloseToTrayTitle => _settingsService.Text("CloseToTrayTitle");
    public string CloseToTraySubtitle => _settingsService.Text("CloseToTraySubtitle");
    public bool CloseToTray
    {
        get => _settingsService.Current.CloseToTray;
        set => _settingsService.SetCloseToTray(value);
    }
    public string UpdatesTitle => _settingsService.Text("UpdatesTitle");
    public string UpdatesActionText => _settingsService.Text("UpdatesCheckAction");
    /// <summary>
    /// The localized text is used as a composite format string, with the display version filling
    /// its placeholder.
    /// </summary>
    public string UpdatesSubtitle => string.Format(CultureInfo.CurrentCulture, _settingsService.Text("UpdatesSubtitle"), _versionService.DisplayVersion);
    /// <summary>
    /// Maps each status to its localized line. The available version and the download percentage
    /// are inserted as format arguments, and a null version becomes an empty string. Any status not
    /// listed falls to the idle text.
    /// </summary>
    public string UpdateStatusText => _updateService.CurrentStatus switch
    {
        AppUpdateStatus.Checking => _settingsService.Text("UpdatesChecking"),
        AppUpdateStatus.NoUpdate => _settingsService.Text("UpdatesNoUpdate"),
        AppUpdateStatus.UpdateAvailable => string.Format(CultureInfo.CurrentCulture, _settingsService.Text("UpdatesAvailableVersion"), _updateService.AvailableVersion ?? string.Empty),
        AppUpdateStatus.Downloading => string.Format(CultureInfo.CurrentCulture, _settingsService.Text("UpdatesDownloading"), _updateService.DownloadProgress),
        AppUpdateStatus.ReadyToRestart => _settingsService.Text("UpdatesReadyToRestart"),
        AppUpdateStatus.Restarting => _settingsService.Text("UpdatesRestarting"),
        AppUpdateStatus.Unavailable => _settingsService.Text("UpdatesUnavailable"),
        AppUpdateStatus.Failed => _settingsService.Text("UpdatesFailed"),
        _ => _settingsService.Text("UpdatesIdle")
    };
    /// <summary>
    /// One button serves both actions, so its label follows the status: the restart action when
    /// ReadyToRestart, otherwise install.
    /// </summary>
    public string UpdateInstallText => _settingsService.Text(_updateService.CurrentStatus == AppUpdateStatus.ReadyToRestart ? "UpdatesRestartAction" : "UpdatesInstallAction");
    /// <summary>
    /// The button also stays shown while Downloading, but CanInstallUpdate is false then, so it is
    /// visible yet disabled.
    /// </summary>
    public bool IsUpdateButtonVisible => _updateService.CurrentStatus is AppUpdateStatus.UpdateAvailable or AppUpdateStatus.ReadyToRestart or AppUpdateStatus.Downloading;
    public Visibility UpdateButtonVisibility => IsUpdateButtonVisible ? Visibility.Visible : Visibility.Collapsed;
    public bool IsUpdateBusy => _isUpdateBusy;
    public bool CanCheckUpdates => !_isUpdateBusy;
    /// <summary>
    /// Enabled for exactly the two statuses DownloadOrRestartUpdateAsync acts on, and only when no
    /// action is running.
    /// </summary>
    public bool CanInstallUpdate => !_isUpdateBusy && (_updateService.CurrentStatus == AppUpdateStatus.UpdateAvailable
        || _updateService.CurrentStatus == AppUpdateStatus.ReadyToRestart);
    public int UpdateDownloadProgress => _updateService.DownloadProgress;
    /// <summary>
    /// The progress bar is shown only while the status is Downloading.
    /// </summary>
    public Visibility UpdateProgressVisibility => _updateService.CurrentStatus == AppUpdateStatus.Downloading
        ? Visibility.Visible
        : Visibility.Collapsed;
    public string RestartHint => _settingsService.Text("RestartHint");
    /// <summary>
    /// Each segment brush compares Current.Theme with a fixed key using case-sensitive ordinal
    /// equality. A stored value must be exactly "system", "light" or "dark" to highlight a segment.
    /// </summary>
    public Brush SystemThemeBackground => ResolveThemeBackground("system");
    public Brush LightThemeBackground => ResolveThemeBackground("light");
    public Brush DarkThemeBackground => ResolveThemeBackground("dark");
    public Brush SystemThemeForeground => ResolveThemeForeground("system");
    public Brush LightThemeForeground => ResolveThemeForeground("light");
    public Brush DarkThemeForeground => ResolveThemeForeground("dark");

    /// <summary>
    /// NotifyAll runs after the save so all six segment brushes re-evaluate against the new theme.
    /// </summary>
    public void SetTheme(string theme)
    {
        _settingsService.SetTheme(theme);
        StatusText = _settingsService.Text("SavedStatus");
        NotifyAll();
    }

    /// <summary>
    /// The busy flag is set and announced before awaiting, so both buttons disable during the
    /// check. It is cleared and announced again afterwards, so the status text and buttons show the
    /// result.
    /// </summary>
    public async Task CheckForUpdatesAsync()
    {
        if (_isUpdateBusy)
        {
            return;
        }

        _isUpdateBusy = true;
        NotifyAll();
        await _updateService.CheckForUpdatesAsync();
        _isUpdateBusy = false;
        NotifyAll();
    }

    /// <summary>
    /// Skips the check when the service reports HasChecked. Called at every page load, it would run
    /// only on the first load, and it still passes through the busy guard.
    /// </summary>
    public async Task CheckForUpdatesOnceAsync()
    {
        if (_updateService.HasChecked)
        {
            return;
        }

        await CheckForUpdatesAsync();
    }

    /// <summary>
    /// The steps run in a fixed order. A busy model does nothing. ReadyToRestart restarts at once
    /// without setting the busy flag. Any other status except UpdateAvailable, such as NoUpdate or
    /// Downloading, is ignored.
    /// </summary>
    public async Task DownloadOrRestartUpdateAsync()
    {
        if (_isUpdateBusy)
        {
            return;
        }

        if (_updateService.CurrentStatus == AppUpdateStatus.ReadyToRestart)
        {
            _updateService.RestartToApplyUpdate();
            return;
        }

        if (_updateService.CurrentStatus != AppUpdateStatus.UpdateAvailable)
        {
            return;
        }

        _isUpdateBusy = true;
        NotifyAll();
        await _updateService.DownloadUpdateAsync();
        _isUpdateBusy = false;
        NotifyAll();
    }

    /// <summary>
    /// Returns the selected brush only for the segment whose key equals the current theme; every
    /// other segment gets the idle brush.
    /// </summary>
    private Brush ResolveThemeBackground(string theme)
    {
        return _settingsService.Current.Theme == theme
            ? SelectedSegmentBackground
            : IdleSegmentBackground;
    }

    private Brush ResolveThemeForeground(string theme)
    {
        return _settingsService.Current.Theme == theme
            ? SelectedSegmentForeground
            : IdleSegmentForeground;
    }

    /// <summary>
    /// Any save, including the two toggle setters, shows the saved status. Everything is refreshed
    /// because each label is re-read from the service when accessed.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        StatusText = _settingsService.Text("SavedStatus");
        NotifyAll();
    }

    /// <summary>
    /// Status events may arrive off the UI thread. When a main window exists and the current thread
    /// lacks access, NotifyAll is queued onto its dispatcher. With no window, or already on its
    /// thread, NotifyAll runs directly.
    /// </summary>
    private void OnUpdateStatusChanged(object? sender, AppUpdateStatus status)
    {
        var dispatcher = App.MainWindowInstance?.DispatcherQueue;
        if (dispatcher != null && !dispatcher.HasThreadAccess)
        {
            dispatcher.TryEnqueue(NotifyAll);
            return;
        }

        NotifyAll();
    }

    /// <summary>
    /// Progress ticks raise only the two properties that depend on the percentage, not the full
    /// NotifyAll, using the same marshalling.
    /// </summary>
    private void OnDownloadProgressChanged(int progress)
    {
        var dispatcher = App.MainWindowInstance?.DispatcherQueue;
        if (dispatcher != null && !dispatcher.HasThreadAccess)
        {
            dispatcher.TryEnqueue(() =>
            {
                OnPropertyChanged(nameof(UpdateDownloadProgress));
                OnPropertyChanged(nameof(UpdateStatusText));
            });
            return;
        }

        OnPropertyChanged(nameof(UpdateDownloadProgress));
        OnPropertyChanged(nameof(UpdateStatusText));
    }

    /// <summary>
    /// Raises one change per bindable property. A new property must be added here, or the view will
    /// not refresh it after saves or update events.
    /// </summary>
    private void NotifyAll()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(ThemeTitle));
        OnPropertyChanged(nameof(ThemeSystemText));
        OnPropertyChanged(nameof(ThemeLightText));
        OnPropertyChanged(nameof(ThemeDarkText));
        OnPropertyChanged(nameof(MiniWindowTitle));
        OnPropertyChanged(nameof(MiniWindowSubtitle));
        OnPropertyChanged(nameof(MiniWindowEnabled));
        OnPropertyChanged(nameof(CloseToTrayTitle));
        OnPropertyChanged(nameof(CloseToTraySubtitle));
        OnPropertyChanged(nameof(CloseToTray));
        OnPropertyChanged(nameof(UpdatesTitle));
        OnPropertyChanged(nameof(UpdatesActionText));
        OnPropertyChanged(nameof(UpdatesSubtitle));
        OnPropertyChanged(nameof(UpdateStatusText));
        OnPropertyChanged(nameof(UpdateInstallText));
        OnPropertyChanged(nameof(IsUpdateButtonVisible));
        OnPropertyChanged(nameof(UpdateButtonVisibility));
        OnPropertyChanged(nameof(IsUpdateBusy));
        OnPropertyChanged(nameof(CanCheckUpdates));
        OnPropertyChanged(nameof(CanInstallUpdate));
        OnPropertyChanged(nameof(UpdateDownloadProgress));
        OnPropertyChanged(nameof(UpdateProgressVisibility));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(RestartHint));
        OnPropertyChanged(nameof(SystemThemeBackground));
        OnPropertyChanged(nameof(LightThemeBackground));
        OnPropertyChanged(nameof(DarkThemeBackground));
        OnPropertyChanged(nameof(SystemThemeForeground));
        OnPropertyChanged(nameof(LightThemeForeground));
        OnPropertyChanged(nameof(DarkThemeForeground));
    }

    /// <summary>
    /// Static brushes are shared by all instances. The idle background has alpha 0, so unselected
    /// segments are transparent.
    /// </summary>
    private static readonly Brush SelectedSegmentBackground = new SolidColorBrush(Colors.White);
    private static readonly Brush IdleSegmentBackground = new SolidColorBrush(ColorHelper.FromArgb(0, 255, 255, 255));
    private static readonly Brush SelectedSegmentForeground = new SolidColorBrush(ColorHelper.FromArgb(255, 42, 156, 220));
    private static readonly Brush IdleSegmentForeground = new SolidColorBrush(ColorHelper.FromArgb(255, 116, 135, 158));
}
