/*
 * Exposes sign-in, account, billing-badge, navigation-label and update state to the shell's
 * bindings. The constructor subscribes to auth, settings and update events. InitializeAsync runs
 * once: it reads the current auth state and then starts fire-and-forget tasks for the profile,
 * billing and update check. Results from handlers and background tasks go through
 * EnqueueOnUiThread, so state is applied on the dispatcher thread whenever a main window exists.
 * Most display properties are computed when read, so each change raises PropertyChanged by hand
 * for every property that depends on it.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;
using Lorrevex.App.Services;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Used by both the profile refresh and the billing refresh, each with its own
    /// CancellationTokenSource, so each gets a separate 8-second budget.
    /// </summary>
    private static readonly TimeSpan UserBootstrapTimeout = TimeSpan.FromSeconds(8);

    private readonly IAuthService _authService;
    private readonly IBillingService _billingService;
    private readonly AppSettingsService _settingsService;
    private readonly AppUpdateService _updateService;
    /// <summary>
    /// Null until a billing fetch succeeds; reset to null on sign-out or on any fetch failure, and
    /// null hides the account badge.
    /// </summary>
    private BillingSummary? _billingSummary;
    /// <summary>
    /// Set before the first await in InitializeAsync, so a second call made while the first is
    /// still awaiting returns immediately.
    /// </summary>
    private bool _initialized;

    [ObservableProperty]
    private bool isAuthenticated;

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Plain properties rather than generated observable ones; ApplyAuthState raises their change
    /// notifications explicitly after setting them.
    /// </summary>
    public string CurrentUserDisplayName { get; private set; } = string.Empty;

    public string CurrentUserEmail { get; private set; } = string.Empty;

    public string CurrentUserAvatarUrl { get; private set; } = string.Empty;

    [ObservableProperty]
    private string authSummary = string.Empty;

    public ShellViewModel(
        LorrevexEnvironmentOptions options,
        IAuthService authService,
        IBillingService billingService,
        AppSettingsService settingsService,
        AppUpdateService updateService)
    {
        _authService = authService;
        _billingService = billingService;
        _settingsService = settingsService;
        _updateService = updateService;
        // Handlers are attached at construction, so events raised before InitializeAsync still
        // reach this instance.
        _authService.StateChanged += OnAuthStateChanged;
        _settingsService.SettingsChanged += OnSettingsChanged;
        _updateService.StatusChanged += OnUpdateStatusChanged;
        _updateService.DownloadProgressChanged += OnDownloadProgressChanged;

        Title = options.ApplicationName;
        Subtitle = "Вход по электронной почте, Apple, Google и Microsoft.";
        EnvironmentSummary = $"Окружение: {options.Profile}  |  GraphQL: {options.GraphqlUrl}";
        ApiSummary = $"Адрес REST API: {options.ApiBaseUrl}";
        StorageSummary = $"База данных: {options.DatabasePath}  |  Файл сессии: {options.AuthCookiesPath}";
        // Placeholder shown until InitializeAsync or an auth event applies a real state.
        AuthSummary = "Проверка авторизации ещё не началась.";
    }

    public string Title { get; }

    public string Subtitle { get; }

    public string EnvironmentSummary { get; }

    public string ApiSummary { get; }

    public string StorageSummary { get; }

    public string AccountMonogram => BuildMonogram(CurrentUserDisplayName, CurrentUserEmail);

    /// <summary>
    /// Evaluated on every read; an empty, relative or malformed URL yields null, and the visibility
    /// properties below then switch from the avatar to the monogram.
    /// </summary>
    public ImageSource? CurrentUserAvatarSource =>
        Uri.TryCreate(CurrentUserAvatarUrl, UriKind.Absolute, out var uri)
            ? new BitmapImage(uri)
            : null;

    public Visibility CurrentUserAvatarVisibility => CurrentUserAvatarSource is null ? Visibility.Collapsed : Visibility.Visible;

    public Visibility CurrentUserMonogramVisibility => CurrentUserAvatarSource is null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// An authenticated state with neither a name nor an email still collapses the account area,
    /// and SignedOutVisibility becomes visible instead.
    /// </summary>
    public Visibility CurrentUserVisibility =>
        IsAuthenticated && (!string.IsNullOrWhiteSpace(CurrentUserDisplayName) || !string.IsNullOrWhiteSpace(CurrentUserEmail))
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility SignedOutVisibility => CurrentUserVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    public Visibility AccountIssueBadgeVisibility => HasAccountIssue(_billingSummary) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Looked up by key on every read; OnSettingsChanged re-raises these names so bound labels
    /// refresh after a settings change.
    /// </summary>
    public string WorkspaceNavigationText => _settingsService.Text("NavWorkspace");

    public string HistoryNavigationText => _settingsService.Text("NavHistory");

    public string ProfileNavigationText => _settingsService.Text("NavProfile");

    public string SettingsNavigationText => _settingsService.Text("NavSettings");

    public string PartnersNavigationText => _settingsService.Text("NavPartners");

    /// <summary>
    /// Both inputs are set in ApplyAuthState, which raises this property after updating IsPartner.
    /// </summary>
    public Visibility PartnersNavigationVisibility =>
        IsAuthenticated && IsPartner ? Visibility.Visible : Visibility.Collapsed;

    public bool IsPartner { get; private set; }

    public string UpdateNavigationText
    {
        get
        {
            // The localized text is used as a format pattern with the progress as argument {0},
            // e.g. a pattern "Downloading {0}%" with progress 42 gives "Downloading 42%".
            if (_updateService.CurrentStatus == AppUpdateStatus.Downloading)
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    _settingsService.Text("NavUpdateDownloading"),
                    _updateService.DownloadProgress);
            }
            // Any status other than Downloading or ReadyToRestart falls back to the "available"
            // text, including statuses where the item is hidden.
            return _settingsService.Text(
                _updateService.CurrentStatus == AppUpdateStatus.ReadyToRestart ? "NavUpdateRestart" : "NavUpdateAvailable");
        }
    }

    public string UpdateNavigationTooltip => _settingsService.Text(
        _updateService.CurrentStatus == AppUpdateStatus.ReadyToRestart ? "UpdatesReadyToRestart" : "NavUpdateAvailableTooltip");

    public string UpdateRestartTitle => _settingsService.Text("UpdatesRestartTitle");

    /// <summary>
    /// A null AvailableVersion is formatted as an empty string instead of failing.
    /// </summary>
    public string UpdateRestartPrompt =>
        string.Format(
            CultureInfo.CurrentCulture,
            _settingsService.Text("UpdatesRestartPrompt"),
            _updateService.AvailableVersion ?? string.Empty);

    public string UpdateRestartActionText => _settingsService.Text("UpdatesRestartAction");

    public string UpdateRestartLaterText => _settingsService.Text("UpdatesRestartLater");

    public Visibility UpdateNavigationVisibility =>
        IsAuthenticated &&
        _updateService.CurrentStatus is AppUpdateStatus.UpdateAvailable or AppUpdateStatus.Downloading or AppUpdateStatus.ReadyToRestart
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Downloading is excluded, so during a download the item stays visible but the button cannot
    /// be used.
    /// </summary>
    public bool CanUseUpdateButton =>
        IsAuthenticated &&
        _updateService.CurrentStatus is AppUpdateStatus.UpdateAvailable or AppUpdateStatus.ReadyToRestart;

    public int UpdateDownloadProgress => _updateService.DownloadProgress;

    public Visibility UpdateProgressVisibility =>
        _updateService.CurrentStatus == AppUpdateStatus.Downloading ? Visibility.Visible : Visibility.Collapsed;

    public string SignOutText => _settingsService.Text("SignOut");

    public bool CanShowLogin => !IsAuthenticated;

    public bool CanOpenOverview => IsAuthenticated;

    public bool CanOpenAuthenticatedSections => IsAuthenticated;

    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        IsBusy = true;

        try
        {
            var state = await _authService.GetCurrentStateAsync();
            // Applied at once, even if the state has no profile details yet; the background
            // profile refresh applies a newer state later.
            ApplyAuthState(state);
            if (state.IsAuthenticated)
            {
                // These tasks are discarded rather than awaited; each one catches its own
                // exceptions and reports back through the dispatcher.
                _ = RefreshCurrentUserInBackgroundAsync();
            }

            if (state.IsAuthenticated)
            {
                _ = RefreshBillingInBackgroundAsync();
            }

            // Runs whether or not the user is signed in, but the update item only shows once
            // IsAuthenticated is true.
            _ = CheckForUpdatesInBackgroundAsync();
        }
        catch (Exception)
        {
            // Only failures from reading or applying the initial state reach this handler, because
            // the background tasks are not awaited.
            AuthSummary = "Не удалось проверить авторизацию.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshCurrentUserInBackgroundAsync()
    {
        try
        {
            // One token covers both awaited calls, so together they share a single 8-second limit.
            using var timeout = new CancellationTokenSource(UserBootstrapTimeout);
            // The returned value is not used; the state applied is whatever GetCurrentStateAsync
            // returns afterwards.
            await _authService.GetCurrentUserAsync(timeout.Token);
            var state = await _authService.GetCurrentStateAsync(timeout.Token);
            EnqueueOnUiThread(() => ApplyAuthState(state));
        }
        catch (OperationCanceledException)
        {
            // A timeout only changes the summary text; IsAuthenticated and the user fields keep
            // what InitializeAsync applied.
            EnqueueOnUiThread(() => AuthSummary = "Вход выполнен. Профиль пользователя ещё загружается.");
        }
        catch (Exception)
        {
            EnqueueOnUiThread(() => AuthSummary = "Вход выполнен, но профиль пользователя пока загрузить не удалось.");
        }
    }
    /// <summary>
    /// Does not change any auth properties itself; they change only if the auth service raises
    /// StateChanged.
    /// </summary>
    public async Task SignOutAsync()
    {
        IsBusy = true;

        try
        {
            await _authService.SignOutAsync();
        }
        catch (Exception)
        {
            AuthSummary = "Не удалось выйти из аккаунта.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task DownloadUpdateAsync()
    {
        // Ignores calls unless an update is available, so repeat clicks during a download or after
        // it is ready have no effect.
        if (_updateService.CurrentStatus != AppUpdateStatus.UpdateAvailable)
        {
            return;
        }

        await _updateService.DownloadUpdateAsync();
    }

    public void RestartToApplyUpdate()
    {
        _updateService.RestartToApplyUpdate();
    }

    /// <summary>
    /// Generated hook that runs only when the value actually changes; it notifies every property
    /// derived from IsAuthenticated.
    /// </summary>
    partial void OnIsAuthenticatedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanShowLogin));
        OnPropertyChanged(nameof(CanOpenOverview));
        OnPropertyChanged(nameof(CanOpenAuthenticatedSections));
        OnPropertyChanged(nameof(UpdateNavigationVisibility));
        OnPropertyChanged(nameof(CanUseUpdateButton));
        OnPropertyChanged(nameof(CurrentUserVisibility));
        OnPropertyChanged(nameof(SignedOutVisibility));
    }

    /// <summary>
    /// May be raised on any thread; the state is applied through the dispatcher, while the billing
    /// fetch starts straight away on the calling thread.
    /// </summary>
    private void OnAuthStateChanged(object? sender, AuthState state)
    {
        EnqueueOnUiThread(() => ApplyAuthState(state));

        if (state.IsAuthenticated)
        {
            _ = RefreshBillingInBackgroundAsync();
        }
        else
        {
            EnqueueOnUiThread(ClearBillingSummary);
        }
    }

    /// <summary>
    /// Raises the notifications on whatever thread raised SettingsChanged, without going through
    /// the dispatcher.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(WorkspaceNavigationText));
        OnPropertyChanged(nameof(HistoryNavigationText));
        OnPropertyChanged(nameof(ProfileNavigationText));
        OnPropertyChanged(nameof(SettingsNavigationText));
        OnPropertyChanged(nameof(PartnersNavigationText));
        OnPropertyChanged(nameof(UpdateNavigationText));
        OnPropertyChanged(nameof(UpdateNavigationTooltip));
        OnPropertyChanged(nameof(SignOutText));
    }

    private void OnUpdateStatusChanged(object? sender, AppUpdateStatus status)
    {
        EnqueueOnUiThread(() =>
        {
            OnPropertyChanged(nameof(UpdateNavigationVisibility));
            OnPropertyChanged(nameof(UpdateNavigationText));
            OnPropertyChanged(nameof(UpdateNavigationTooltip));
            OnPropertyChanged(nameof(CanUseUpdateButton));
            OnPropertyChanged(nameof(UpdateProgressVisibility));
        });
    }

    /// <summary>
    /// Uses a bare int parameter instead of the standard sender/args pair; the value is not read,
    /// because the properties re-read DownloadProgress from the service.
    /// </summary>
    private void OnDownloadProgressChanged(int progress)
    {
        EnqueueOnUiThread(() =>
        {
            OnPropertyChanged(nameof(UpdateDownloadProgress));
            OnPropertyChanged(nameof(UpdateNavigationText));
        });
    }

    /// <summary>
    /// Runs the action inline when there is no main window or when the caller is already on the UI
    /// thread; otherwise it queues the action and returns at once.
    /// </summary>
    private void EnqueueOnUiThread(Action action)
    {
        var dispatcherQueue = App.MainWindowInstance?.DispatcherQueue;
        if (dispatcherQueue is not null && !dispatcherQueue.HasThreadAccess)
        {
            dispatcherQueue.TryEnqueue(() => action());
            return;
        }

        action();
    }

    private void ApplyAuthState(AuthState state)
    {
        // Setting this first triggers OnIsAuthenticatedChanged while the name and email still hold
        // their old values, so CurrentUserVisibility and SignedOutVisibility are raised again
        // below once the fields are updated.
        IsAuthenticated = state.IsAuthenticated;
        CurrentUserDisplayName = state.User?.DisplayName ?? string.Empty;
        CurrentUserEmail = state.User?.Email ?? string.Empty;
        CurrentUserAvatarUrl = state.User?.AvatarUrl ?? string.Empty;
        IsPartner = state.User?.IsPartner ?? false;
        AuthSummary = FormatAuthSummary(state);
        OnPropertyChanged(nameof(AccountMonogram));
        OnPropertyChanged(nameof(CurrentUserAvatarSource));
        OnPropertyChanged(nameof(CurrentUserAvatarUrl));
        OnPropertyChanged(nameof(CurrentUserAvatarVisibility));
        OnPropertyChanged(nameof(CurrentUserDisplayName));
        OnPropertyChanged(nameof(CurrentUserEmail));
        OnPropertyChanged(nameof(CurrentUserMonogramVisibility));
        OnPropertyChanged(nameof(CurrentUserVisibility));
        OnPropertyChanged(nameof(SignedOutVisibility));
        OnPropertyChanged(nameof(IsPartner));
        OnPropertyChanged(nameof(PartnersNavigationVisibility));
    }

    /// <summary>
    /// Any failure, including the timeout, clears the summary, so a stale badge is not left
    /// showing.
    /// </summary>
    private async Task RefreshBillingInBackgroundAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(UserBootstrapTimeout);
            var billingSummary = await _billingService.GetSummaryAsync(timeout.Token);
            EnqueueOnUiThread(() => ApplyBillingSummary(billingSummary));
        }
        catch
        {
            EnqueueOnUiThread(ClearBillingSummary);
        }
    }

    /// <summary>
    /// Failures are ignored, so a failed check just leaves the update item in its current state.
    /// </summary>
    private async Task CheckForUpdatesInBackgroundAsync()
    {
        try
        {
            await _updateService.CheckForUpdatesAsync();
        }
        catch
        {
        }
    }

    private void ApplyBillingSummary(BillingSummary billingSummary)
    {
        _billingSummary = billingSummary;
        OnPropertyChanged(nameof(AccountIssueBadgeVisibility));
    }

    private void ClearBillingSummary()
    {
        _billingSummary = null;
        OnPropertyChanged(nameof(AccountIssueBadgeVisibility));
    }

    private static string FormatAuthSummary(AuthState state)
    {
        if (!state.IsAuthenticated)
        {
            return "Вы не вошли в аккаунт. Используйте электронную почту, Apple, Microsoft или Google.";
        }

        var email = state.User?.Email;
        var displayName = state.User?.DisplayName;
        // Uses the name alone, the email alone, or both as "Name (email)" when both are present
        // and non-blank.
        var user = string.IsNullOrWhiteSpace(displayName)
            ? email
            : string.IsNullOrWhiteSpace(email)
                ? displayName
                : $"{displayName} ({email})";

        if (string.IsNullOrWhiteSpace(user))
        {
            user = "текущий пользователь";
        }

        // The expiry is converted to local time and shown with the culture's "g" short
        // date-and-time pattern.
        return state.ExpiresAtUtc is null
            ? $"Выполнен вход: {user}. Срок действия сессии пока неизвестен."
            : $"Выполнен вход: {user}. Сессия действует до {state.ExpiresAtUtc.Value.ToLocalTime():g}.";
    }

    /// <summary>
    /// Splits the name, or the email if there is no name, on spaces, dots, hyphens, underscores and
    /// '@', and takes the first letter of up to two parts, e.g. "mary-ann smith" gives "MA" and
    /// "j.doe@host" gives "JD".
    /// </summary>
    private static string BuildMonogram(string? displayName, string? email)
    {
        var source = string.IsNullOrWhiteSpace(displayName) ? email : displayName;
        if (string.IsNullOrWhiteSpace(source))
        {
            return "S";
        }

        var parts = source
            .Split([' ', '.', '-', '_', '@'], StringSplitOptions.RemoveEmptyEntries)
            .Where(static part => !string.IsNullOrWhiteSpace(part))
            .Take(2)
            .ToArray();

        // Covers input made only of separators, such as "..", which splits into no parts.
        if (parts.Length == 0)
        {
            return "S";
        }

        return string.Concat(parts.Select(static part => char.ToUpperInvariant(part[0])));
    }

    private static bool HasAccountIssue(BillingSummary? summary)
    {
        if (summary is null)
        {
            return false;
        }

        // Status is trimmed, hyphens become underscores and the result is lowercased, e.g. "
        // Past-Due " becomes "past_due"; a blank status becomes "unknown", which is not an issue
        // by itself.
        var subscriptionStatus = string.IsNullOrWhiteSpace(summary.SubscriptionStatus)
            ? "unknown"
            : summary.SubscriptionStatus.Trim().Replace("-", "_", StringComparison.Ordinal).ToLowerInvariant();

        // Any one condition shows the badge: transcription disabled, no remaining seconds (zero or
        // negative), or a lapsed or unpaid subscription status.
        return !summary.CanUseTranscription ||
               summary.RemainingSeconds <= 0 ||
               subscriptionStatus is "expired" or "canceled" or "cancelled" or "past_due" or "unpaid";
    }
}
