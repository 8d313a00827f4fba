/*
 * Drives the sign-in and account panel. It holds the current authentication state, the user's
 * profile fields and a billing summary, and exposes them as bindable text, visibility and brush
 * properties. Every sign-in entry point follows the same path inside RunBusyAsync: call one auth
 * service method, fetch the user if the returned state lacks one, reread the current state, set
 * the status text, and load billing once authenticated. Auth and settings change events are sent
 * to the UI thread through EnqueueOnUiThread. Because the computed properties read plain fields,
 * each path that changes those fields raises PropertyChanged for the dependent names by hand.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.UI;
using Lorrevex.App.Services;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;

namespace Lorrevex.App.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Source of every AuthState used here; the constructor subscribes to its StateChanged event,
    /// so sign-outs made elsewhere also reach this view model.
    /// </summary>
    private readonly IAuthService _authService;
    private readonly IBillingService _billingService;
    /// <summary>
    /// Supplies every user-visible string through T and F, and raises SettingsChanged, which makes
    /// this class re-raise all localized text properties.
    /// </summary>
    private readonly AppSettingsService _settingsService;
    private readonly Lorrevex.Infrastructure.Configuration.LorrevexEnvironmentOptions _options;
    /// <summary>
    /// Computed once in the constructor; when it is null or whitespace, CanContinueWithGoogle and
    /// CanOpenSignIn are false and ShowBrowser refuses to open the browser panel.
    /// </summary>
    private readonly string _webLoginUrl;
    /// <summary>
    /// Null until LoadBillingAsync succeeds, and reset to null on a failed load or on sign-out;
    /// every billing-derived property treats null as unknown or pending.
    /// </summary>
    private BillingSummary? _billingSummary;

    /// <summary>
    /// The generated change hook raises IsBrowserVisible, so bindings on either property stay in
    /// step.
    /// </summary>
    [ObservableProperty]
    private Visibility browserVisibility = Visibility.Collapsed;

    /// <summary>
    /// Any non-whitespace value makes ErrorVisibility visible through the generated change hook.
    /// </summary>
    [ObservableProperty]
    private string errorText = string.Empty;

    /// <summary>
    /// Reentrancy flag for RunBusyAsync: while it is true, further busy actions return at once
    /// without running.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isAuthenticated;

    [ObservableProperty]
    private string statusText = string.Empty;

    /// <summary>
    /// These setters raise no notification; ApplyAuthState assigns all three and then raises their
    /// names and the names of the properties derived from them.
    /// </summary>
    public string CurrentUserDisplayName { get; private set; } = string.Empty;
    public string CurrentUserEmail { get; private set; } = string.Empty;
    public string CurrentUserAvatarUrl { get; private set; } = string.Empty;

    public LoginViewModel(
        IAuthService authService,
        IBillingService billingService,
        Lorrevex.Infrastructure.Configuration.LorrevexEnvironmentOptions options,
        AppSettingsService settingsService)
    {
        _authService = authService;
        _billingService = billingService;
        _settingsService = settingsService;
        _options = options;
        _webLoginUrl = options.GetWebLoginUrl();
        // The events may be raised off the UI thread, so both handlers marshal their work through
        // EnqueueOnUiThread before touching bound properties.
        _authService.StateChanged += OnAuthStateChanged;
        _settingsService.SettingsChanged += OnSettingsChanged;
        // Shows the signed-out text until InitializeAsync or a state event applies the real state.
        StatusText = T("SignedOutStatus");
    }

    public string BrowserSummary => T("BrowserSummary");
    public bool CanContinueWithGoogle => !string.IsNullOrWhiteSpace(_webLoginUrl);
    public bool CanOpenSignIn => CanContinueWithGoogle;
    public bool CanUseEmailPassword => true;
    /// <summary>
    /// Depends only on ApiOrigin, so it is controlled separately from the web login URL behind
    /// CanContinueWithGoogle.
    /// </summary>
    public bool CanUseGoogleDesktop => !string.IsNullOrWhiteSpace(_options.ApiOrigin);
    public bool CanUseMicrosoft => true;
    public bool CanUseApple => true;
    /// <summary>
    /// A new BitmapImage is built on every read; an empty or relative URL fails TryCreate and
    /// yields null, which hides the avatar and shows the monogram instead.
    /// </summary>
    public ImageSource? CurrentUserAvatarSource =>
        Uri.TryCreate(CurrentUserAvatarUrl, UriKind.Absolute, out var avatarUri)
            ? new BitmapImage(avatarUri)
            : null;
    public Visibility CurrentUserAvatarVisibility => CurrentUserAvatarSource is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CurrentUserMonogramVisibility => CurrentUserAvatarSource is null ? Visibility.Visible : Visibility.Collapsed;
    public string AccountMonogram => BuildMonogram(CurrentUserDisplayName, CurrentUserEmail);
    /// <summary>
    /// Falls back to the localized signed-in label when the user has no email.
    /// </summary>
    public string CurrentUserSubtitle =>
        string.IsNullOrWhiteSpace(CurrentUserEmail)
            ? T("SignedInDesktop")
            : CurrentUserEmail;
    public string ProfileTitle => T("ProfileTitle");
    public string EmailText => T("Email");
    public string PasswordText => T("Password");
    public string SignInEmailText => T("SignInEmail");
    public string ContinueAppleText => T("ContinueApple");
    public string ContinueMicrosoftText => T("ContinueMicrosoft");
    public string ContinueGoogleText => T("ContinueGoogle");
    public string RestoreSessionText => T("RestoreSession");
    public string CloseSignInText => T("CloseSignIn");
    public string AccountAccessText => T("AccountAccess");
    public string AccountAccessSubtitleText => T("AccountAccessSubtitle");
    public string ProfileSignedInSubtitleText => T("ProfileSignedInSubtitle");
    public string AccountText => T("Account");
    public string AccountSubtitleText => T("AccountSubtitle");
    public string NameText => T("Name");
    public string BillingText => T("Billing");
    public string BillingSubtitleText => T("BillingSubtitle");
    public string CurrentPlanLabelText => T("CurrentPlan");
    public string SubscriptionStatusLabelText => T("SubscriptionStatus");
    public string TranscriptionAccessLabelText => T("TranscriptionAccess");
    public string UsageThisPeriodText => T("UsageThisPeriod");
    public string SignOutText => T("SignOut");
    public string RefreshProfileText => T("RefreshProfile");
    /// <summary>
    /// Null summary, null plan name and whitespace plan name all show the localized Unknown text.
    /// </summary>
    public string BillingPlanText => string.IsNullOrWhiteSpace(_billingSummary?.PlanName)
        ? T("Unknown")
        : _billingSummary.PlanName;
    public string BillingStatusText => FormatBillingStatusText(_billingSummary);
    public string BillingStatusDateText => FormatBillingStatusDateText(_billingSummary);
    public Visibility BillingStatusDateVisibility =>
        string.IsNullOrWhiteSpace(BillingStatusDateText)
            ? Visibility.Collapsed
            : Visibility.Visible;
    /// <summary>
    /// Each read creates a new brush whose color comes from the normalized subscription status; a
    /// null summary uses the "unknown" color pair.
    /// </summary>
    public Brush BillingStatusBadgeBackground => new SolidColorBrush(ResolveBillingStatusColor(_billingSummary, foreground: false));
    public Brush BillingStatusBadgeForeground => new SolidColorBrush(ResolveBillingStatusColor(_billingSummary, foreground: true));
    public Visibility AccountIssueBadgeVisibility =>
        HasAccountIssue(_billingSummary)
            ? Visibility.Visible
            : Visibility.Collapsed;
    /// <summary>
    /// Only an explicit false reports transcription as unavailable; a null summary compares as not
    /// false and shows the available text.
    /// </summary>
    public string TranscriptionAccessText => _billingSummary?.CanUseTranscription == false
        ? T("TranscriptionUnavailableValue")
        : T("TranscriptionAvailableValue");
    /// <summary>
    /// Seconds are divided by 60 and clamped below at zero, so an overdrawn balance such as -90
    /// seconds shows 0 minutes rather than a negative count.
    /// </summary>
    public string RemainingMinutesText => _billingSummary is null
        ? T("PlanUsagePending")
        : F("MinutesRemainingPeriod", Math.Max(0, _billingSummary.RemainingSeconds / 60));
    /// <summary>
    /// Same minute value as RemainingMinutesText under a shorter key; before billing loads it shows
    /// the usage heading instead.
    /// </summary>
    public string UsageHeadlineText => _billingSummary is null
        ? T("UsageThisPeriod")
        : F("MinutesRemaining", Math.Max(0, _billingSummary.RemainingSeconds / 60));
    public Visibility SignedInVisibility => IsAuthenticated ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SignedOutVisibility => IsAuthenticated ? Visibility.Collapsed : Visibility.Visible;
    public bool IsBrowserVisible => BrowserVisibility == Visibility.Visible;
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Runs outside RunBusyAsync, so exceptions reach the caller and IsBusy is left alone; billing
    /// is loaded only for an authenticated session.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var state = await _authService.GetCurrentStateAsync(cancellationToken);
        ApplyAuthState(state);
        // An authenticated state without a profile triggers a user fetch whose result is ignored;
        // the state reread afterward is what carries the user into ApplyAuthState.
        if (state.IsAuthenticated && state.User is null)
        {
            await _authService.GetCurrentUserAsync(cancellationToken);
            state = await _authService.GetCurrentStateAsync(cancellationToken);
            ApplyAuthState(state);
        }

        if (state.IsAuthenticated)
        {
            await LoadBillingAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Clears any error first; the return value reports whether the browser panel was made visible,
    /// and it is false with the panel collapsed when no web login URL is configured.
    /// </summary>
    public bool ShowBrowser()
    {
        ErrorText = string.Empty;

        if (!CanContinueWithGoogle)
        {
            BrowserVisibility = Visibility.Collapsed;
            StatusText = T("SignInUnavailable");
            return false;
        }

        BrowserVisibility = Visibility.Visible;
        StatusText = T("CompleteSignInSeparate");
        return true;
    }

    public void HideBrowser()
    {
        CloseBrowserWindow();
    }

    /// <summary>
    /// With preserveStatusText false, the status becomes the canceled text only when no error is
    /// showing, so an error's attention status survives closing the browser.
    /// </summary>
    public void CloseBrowserWindow(bool preserveStatusText = false)
    {
        BrowserVisibility = Visibility.Collapsed;
        if (!preserveStatusText && string.IsNullOrWhiteSpace(ErrorText))
        {
            StatusText = T("SignInCanceled");
        }
    }

    /// <summary>
    /// Sets the attention status and clears IsBusy along with the error message.
    /// </summary>
    public void ReportError(string message)
    {
        ErrorText = message;
        StatusText = T("SignInAttention");
        IsBusy = false;
    }

    /// <summary>
    /// Without arguments the key is looked up as plain text; with arguments it is formatted.
    /// </summary>
    public void ReportLocalizedError(string key, params object[] args)
    {
        ReportError(args.Length == 0 ? T(key) : F(key, args));
    }

    /// <summary>
    /// Refreshes the stored session; on success it loads billing, hides the browser and shows the
    /// restored message, otherwise it shows the no-saved-session text.
    /// </summary>
    public async Task RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        await RunBusyAsync(async () =>
        {
            ErrorText = string.Empty;
            StatusText = T("RestoringSession");

            var state = await _authService.RefreshAsync(cancellationToken);
            await HydrateUserIfNeededAsync(state, cancellationToken);
            // Reread after hydration because the state returned by RefreshAsync can lack the user
            // that GetCurrentUserAsync has just fetched.
            state = await _authService.GetCurrentStateAsync(cancellationToken);

            if (state.IsAuthenticated)
            {
                await LoadBillingAsync(cancellationToken);
                BrowserVisibility = Visibility.Collapsed;
                StatusText = FormatSuccessMessage(state, restoredSession: true);
                return;
            }

            StatusText = T("NoSavedSession");
        });
    }

    /// <summary>
    /// Exchanges a Google ID token; failures surface through RunBusyAsync as error text.
    /// </summary>
    public async Task CompleteGoogleSignInAsync(string idToken, CancellationToken cancellationToken = default)
    {
        await RunBusyAsync(async () =>
        {
            ErrorText = string.Empty;
            StatusText = T("SigningIn");

            var state = await _authService.SignInWithGoogleIdTokenAsync(idToken, cancellationToken);
            await HydrateUserIfNeededAsync(state, cancellationToken);
            state = await _authService.GetCurrentStateAsync(cancellationToken);

            // The browser is collapsed whether or not the sign-in produced an authenticated state.
            BrowserVisibility = Visibility.Collapsed;
            StatusText = state.IsAuthenticated ? FormatSuccessMessage(state, restoredSession: false) : T("SignInNotRestored");
            if (state.IsAuthenticated)
            {
                await LoadBillingAsync(cancellationToken);
            }
        });
    }

    /// <summary>
    /// An UnauthorizedAccessException from the auth service is turned into the localized
    /// invalid-credentials message by RunBusyAsync.
    /// </summary>
    public async Task SignInWithEmailPasswordAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        await RunBusyAsync(async () =>
        {
            ErrorText = string.Empty;
            StatusText = T("SigningIn");

            var state = await _authService.SignInWithEmailPasswordAsync(email, password, cancellationToken);
            await HydrateUserIfNeededAsync(state, cancellationToken);
            state = await _authService.GetCurrentStateAsync(cancellationToken);

            BrowserVisibility = Visibility.Collapsed;
            StatusText = state.IsAuthenticated ? FormatSuccessMessage(state, restoredSession: false) : T("SignInNotRestored");
            if (state.IsAuthenticated)
            {
                await LoadBillingAsync(cancellationToken);
            }
        });
    }

    /// <summary>
    /// Exchanges a desktop authorization code together with its state value, then follows the
    /// shared sign-in path.
    /// </summary>
    public async Task CompleteDesktopAuthCodeAsync(string code, string stateValue, CancellationToken cancellationToken = default)
    {
        await RunBusyAsync(async () =>
        {
            ErrorText = string.Empty;
            StatusText = T("SigningIn");

            var state = await _authService.ExchangeDesktopAuthCodeAsync(code, stateValue, cancellationToken);
            await HydrateUserIfNeededAsync(state, cancellationToken);
            state = await _authService.GetCurrentStateAsync(cancellationToken);

            BrowserVisibility = Visibility.Collapsed;
            StatusText = state.IsAuthenticated ? FormatSuccessMessage(state, restoredSession: false) : T("SignInNotRestored");
            if (state.IsAuthenticated)
            {
                await LoadBillingAsync(cancellationToken);
            }
        });
    }

    /// <summary>
    /// Same flow as the Google path, using a Microsoft ID token.
    /// </summary>
    public async Task CompleteMicrosoftIdTokenAsync(string idToken, CancellationToken cancellationToken = default)
    {
        await RunBusyAsync(async () =>
        {
            ErrorText = string.Empty;
            StatusText = T("SigningIn");

            var state = await _authService.SignInWithMicrosoftIdTokenAsync(idToken, cancellationToken);
            await HydrateUserIfNeededAsync(state, cancellationToken);
            state = await _authService.GetCurrentStateAsync(cancellationToken);

            BrowserVisibility = Visibility.Collapsed;
            StatusText = state.IsAuthenticated ? FormatSuccessMessage(state, restoredSession: false) : T("SignInNotRestored");
            if (state.IsAuthenticated)
            {
                await LoadBillingAsync(cancellationToken);
            }
        });
    }

    /// <summary>
    /// The optional Apple fields are passed through unchanged, including nulls.
    /// </summary>
    public async Task CompleteAppleTokenAsync(
        string idToken,
        string? authorizationCode = null,
        string? nonce = null,
        string? stateValue = null,
        string? firstName = null,
        string? lastName = null,
        string? email = null,
        CancellationToken cancellationToken = default)
    {
        await RunBusyAsync(async () =>
        {
            ErrorText = string.Empty;
            StatusText = T("SigningIn");

            var state = await _authService.SignInWithAppleTokenAsync(
                idToken,
                authorizationCode,
                nonce,
                stateValue,
                firstName,
                lastName,
                email,
                cancellationToken);
            await HydrateUserIfNeededAsync(state, cancellationToken);
            state = await _authService.GetCurrentStateAsync(cancellationToken);

            BrowserVisibility = Visibility.Collapsed;
            StatusText = state.IsAuthenticated ? FormatSuccessMessage(state, restoredSession: false) : T("SignInNotRestored");
            if (state.IsAuthenticated)
            {
                await LoadBillingAsync(cancellationToken);
            }
        });
    }

    public void ReportAppleUnavailable()
    {
        ReportLocalizedError("AppleUnavailable");
    }

    public void ReportMicrosoftUnavailable()
    {
        ReportLocalizedError("MicrosoftUnavailable");
    }

    /// <summary>
    /// Unlike the other sign-ins, a session that is not authenticated returns early and leaves the
    /// browser panel open; billing is loaded only after success.
    /// </summary>
    public async Task CompleteBrowserCookieBootstrapAsync(
        IReadOnlyCollection<AuthCookieSnapshot> cookies,
        CancellationToken cancellationToken = default)
    {
        await RunBusyAsync(async () =>
        {
            ErrorText = string.Empty;
            StatusText = T("RestoringSession");

            var state = await _authService.ImportBrowserCookiesAndRefreshAsync(cookies, cancellationToken);
            await HydrateUserIfNeededAsync(state, cancellationToken);
            state = await _authService.GetCurrentStateAsync(cancellationToken);

            if (!state.IsAuthenticated)
            {
                StatusText = T("SignInNotRestored");
                return;
            }

            BrowserVisibility = Visibility.Collapsed;
            StatusText = FormatSuccessMessage(state, restoredSession: false);
            await LoadBillingAsync(cancellationToken);
        });
    }

    /// <summary>
    /// Fetches the user only for an authenticated state that has none; the result is ignored, so
    /// callers reread the state afterward.
    /// </summary>
    private async Task HydrateUserIfNeededAsync(AuthState state, CancellationToken cancellationToken)
    {
        if (state.IsAuthenticated && state.User is null)
        {
            await _authService.GetCurrentUserAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Drops the call entirely when another busy action is running. UnauthorizedAccessException
    /// maps to the invalid-credentials text, and any other exception, including cancellation, shows
    /// its raw message. The finally block resets IsBusy after ReportError has already cleared it.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;

        try
        {
            await action();
        }
        catch (UnauthorizedAccessException)
        {
            ReportError(T("InvalidEmailOrPassword"));
        }
        catch (Exception ex)
        {
            ReportError(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// For a signed-in state, ApplyAuthState sets the restored-session status. For a signed-out
    /// state, billing, error, browser visibility and status are also reset to their signed-out
    /// values.
    /// </summary>
    private void OnAuthStateChanged(object? sender, AuthState state)
    {
        EnqueueOnUiThread(() =>
        {
            ApplyAuthState(state);
            if (!state.IsAuthenticated)
            {
                ClearBillingSummary();
                ErrorText = string.Empty;
                BrowserVisibility = Visibility.Collapsed;
                StatusText = T("SignedOutStatus");
            }
        });
    }

    /// <summary>
    /// Rebuilds the status in the new language and re-raises every localized property. The name
    /// falls back to the email; unlike FormatSuccessMessage, it has no localized fallback, so an
    /// empty name and email give an empty argument.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        EnqueueOnUiThread(() =>
        {
            StatusText = IsAuthenticated
                ? F("SignedInAs", string.IsNullOrWhiteSpace(CurrentUserDisplayName) ? CurrentUserEmail : CurrentUserDisplayName)
                : T("SignedOutStatus");
            NotifyLocalizedTextChanged();
        });
    }

    /// <summary>
    /// Applies the state reread after sign-out directly instead of waiting for the event, and
    /// clears billing only when that state reports signed out.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        await RunBusyAsync(async () =>
        {
            await _authService.SignOutAsync(cancellationToken);
            var state = await _authService.GetCurrentStateAsync(cancellationToken);
            ApplyAuthState(state);
            if (!state.IsAuthenticated)
            {
                ClearBillingSummary();
            }
        });
    }

    /// <summary>
    /// Copies the user's fields, using empty strings when there is no user.
    /// </summary>
    private void ApplyAuthState(AuthState state)
    {
        IsAuthenticated = state.IsAuthenticated;
        CurrentUserDisplayName = state.User?.DisplayName ?? string.Empty;
        CurrentUserEmail = state.User?.Email ?? string.Empty;
        CurrentUserAvatarUrl = state.User?.AvatarUrl ?? string.Empty;

        // Only the authenticated case sets the status here, to the restored-session message;
        // sign-in methods overwrite it afterward with their own message.
        if (state.IsAuthenticated)
        {
            StatusText = FormatSuccessMessage(state, restoredSession: true);
        }

        // Raised by hand because the Current* setters and the getters derived from them do not
        // notify on their own.
        OnPropertyChanged(nameof(CurrentUserDisplayName));
        OnPropertyChanged(nameof(CurrentUserEmail));
        OnPropertyChanged(nameof(CurrentUserAvatarSource));
        OnPropertyChanged(nameof(CurrentUserAvatarUrl));
        OnPropertyChanged(nameof(CurrentUserAvatarVisibility));
        OnPropertyChanged(nameof(CurrentUserMonogramVisibility));
        OnPropertyChanged(nameof(AccountMonogram));
        OnPropertyChanged(nameof(CanOpenSignIn));
        OnPropertyChanged(nameof(CanUseEmailPassword));
        OnPropertyChanged(nameof(CanUseGoogleDesktop));
        OnPropertyChanged(nameof(CanUseMicrosoft));
        OnPropertyChanged(nameof(CanUseApple));
        OnPropertyChanged(nameof(CurrentUserSubtitle));
        OnPropertyChanged(nameof(SignedInVisibility));
        OnPropertyChanged(nameof(SignedOutVisibility));
    }

    /// <summary>
    /// Any exception from the billing service, including cancellation, is swallowed and leaves the
    /// summary null, so the panel shows pending and unknown texts instead of an error.
    /// </summary>
    private async Task LoadBillingAsync(CancellationToken cancellationToken)
    {
        try
        {
            _billingSummary = await _billingService.GetSummaryAsync(cancellationToken);
        }
        catch
        {
            _billingSummary = null;
        }

        OnPropertyChanged(nameof(BillingPlanText));
        OnPropertyChanged(nameof(BillingStatusText));
        OnPropertyChanged(nameof(BillingStatusDateText));
        OnPropertyChanged(nameof(BillingStatusDateVisibility));
        OnPropertyChanged(nameof(BillingStatusBadgeBackground));
        OnPropertyChanged(nameof(BillingStatusBadgeForeground));
        OnPropertyChanged(nameof(AccountIssueBadgeVisibility));
        OnPropertyChanged(nameof(TranscriptionAccessText));
        OnPropertyChanged(nameof(RemainingMinutesText));
        OnPropertyChanged(nameof(UsageHeadlineText));
    }

    /// <summary>
    /// Raises the same property names as LoadBillingAsync so every billing-bound element returns to
    /// its null-summary text.
    /// </summary>
    private void ClearBillingSummary()
    {
        _billingSummary = null;
        OnPropertyChanged(nameof(BillingPlanText));
        OnPropertyChanged(nameof(BillingStatusText));
        OnPropertyChanged(nameof(BillingStatusDateText));
        OnPropertyChanged(nameof(BillingStatusDateVisibility));
        OnPropertyChanged(nameof(BillingStatusBadgeBackground));
        OnPropertyChanged(nameof(BillingStatusBadgeForeground));
        OnPropertyChanged(nameof(AccountIssueBadgeVisibility));
        OnPropertyChanged(nameof(TranscriptionAccessText));
        OnPropertyChanged(nameof(RemainingMinutesText));
        OnPropertyChanged(nameof(UsageHeadlineText));
    }

    /// <summary>
    /// Runs the action inline when there is no main window or dispatcher, or when already on the UI
    /// thread; otherwise it queues the action and returns before the action has run.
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
    /// The name falls back from display name to email, then to the localized CurrentUser text; for
    /// example, a whitespace display name with a non-empty email uses the email.
    /// </summary>
    private string FormatSuccessMessage(AuthState state, bool restoredSession)
    {
        var displayName = state.User?.DisplayName;
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = state.User?.Email;
        }

        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = T("CurrentUser");
        }

        return restoredSession
            ? F("SessionRestoredFor", displayName)
            : F("SignedInAs", displayName);
    }

    /// <summary>
    /// Maps statuses after normalization, so "Past-Due" is matched as "past_due". Any status not
    /// listed, such as "paused", shows active when transcription is allowed and unavailable
    /// otherwise.
    /// </summary>
    private string FormatBillingStatusText(BillingSummary? summary)
    {
        if (summary is null)
        {
            return T("Unknown");
        }

        return NormalizeBillingStatus(summary.SubscriptionStatus) switch
        {
            "active" or "trialing" => T("BillingActive"),
            "expired" => T("BillingExpired"),
            "canceled" or "cancelled" => T("BillingCanceled"),
            "unpaid" or "past_due" => T("BillingPaymentRequired"),
            _ => summary.CanUseTranscription ? T("BillingActive") : T("BillingUnavailable")
        };
    }

    /// <summary>
    /// Expired and canceled statuses prefer the expiry time and fall back to the period end; every
    /// other status uses the period end. A missing date yields an empty string, which collapses
    /// BillingStatusDateVisibility.
    /// </summary>
    private string FormatBillingStatusDateText(BillingSummary? summary)
    {
        if (summary is null)
        {
            return string.Empty;
        }

        var status = NormalizeBillingStatus(summary.SubscriptionStatus);
        var date = status switch
        {
            "active" => summary.SubscriptionPeriodEndUtc,
            "trialing" => summary.SubscriptionPeriodEndUtc,
            "expired" => summary.SubscriptionExpiredAtUtc ?? summary.SubscriptionPeriodEndUtc,
            "canceled" or "cancelled" => summary.SubscriptionExpiredAtUtc ?? summary.SubscriptionPeriodEndUtc,
            _ => summary.SubscriptionPeriodEndUtc
        };

        if (date is null)
        {
            return string.Empty;
        }

        // Converted to local time and formatted with the current culture's short date pattern "d"
        // before being placed into the status-specific template.
        var localDate = date.Value.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);
        return status switch
        {
            "active" => F("ActiveUntil", localDate),
            "trialing" => F("TrialUntil", localDate),
            "expired" => F("ExpiredOn", localDate),
            "canceled" or "cancelled" => F("CanceledOn", localDate),
            _ => F("ValidUntil", localDate)
        };
    }

    /// <summary>
    /// Picks a fixed opaque foreground and background pair for four groups. A null summary
    /// normalizes to "unknown", while expired, canceled and any unrecognized status share the
    /// default pair.
    /// </summary>
    private static Color ResolveBillingStatusColor(BillingSummary? summary, bool foreground)
    {
        return NormalizeBillingStatus(summary?.SubscriptionStatus) switch
        {
            "active" or "trialing" => foreground
                ? ColorHelper.FromArgb(255, 42, 154, 102)
                : ColorHelper.FromArgb(255, 223, 245, 234),
            "unknown" => foreground
                ? ColorHelper.FromArgb(255, 102, 119, 137)
                : ColorHelper.FromArgb(255, 240, 243, 247),
            "past_due" or "unpaid" => foreground
                ? ColorHelper.FromArgb(255, 164, 100, 20)
                : ColorHelper.FromArgb(255, 255, 243, 214),
            _ => foreground
                ? ColorHelper.FromArgb(255, 190, 63, 63)
                : ColorHelper.FromArgb(255, 255, 235, 235)
        };
    }

    /// <summary>
    /// Null or whitespace becomes "unknown"; otherwise the value is trimmed, hyphens become
    /// underscores and the result is lowercased, so " Past-Due " becomes "past_due".
    /// </summary>
    private static string NormalizeBillingStatus(string? status)
    {
        return string.IsNullOrWhiteSpace(status)
            ? "unknown"
            : status.Trim().Replace("-", "_", StringComparison.Ordinal).ToLowerInvariant();
    }

    /// <summary>
    /// A null summary shows no badge. Otherwise the badge appears when transcription is blocked,
    /// when remaining seconds are zero or negative, or when the status is expired, canceled or
    /// awaiting payment.
    /// </summary>
    private static bool HasAccountIssue(BillingSummary? summary)
    {
        if (summary is null)
        {
            return false;
        }

        var status = NormalizeBillingStatus(summary.SubscriptionStatus);
        return !summary.CanUseTranscription || summary.RemainingSeconds <= 0 || status is "expired" or "canceled" or "cancelled" or "past_due" or "unpaid";
    }

    /// <summary>
    /// Splits the display name, or the email when the name is blank, on spaces and on . - _ @, then
    /// uppercases the first letter of up to two tokens. For example, "red-fox studio" gives "RF",
    /// "alice" gives "A", and a source made only of separators gives the fixed fallback.
    /// </summary>
    private static string BuildMonogram(string displayName, string email)
    {
        var source = string.IsNullOrWhiteSpace(displayName) ? email : displayName;
        if (string.IsNullOrWhiteSpace(source))
        {
            return "S";
        }

        var parts = source
            .Split(new[] { ' ', '.', '-', '_', '@' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Take(2)
            .ToArray();

        if (parts.Length == 0)
        {
            return "S";
        }

        return string.Concat(parts.Select(part => char.ToUpperInvariant(part[0])));
    }

    /// <summary>
    /// Evaluated on every getter call, so the localized properties return the new language as soon
    /// as their PropertyChanged is raised.
    /// </summary>
    private string T(string key) => _settingsService.Text(key);

    private string F(string key, params object[] args) => _settingsService.Format(key, args);

    /// <summary>
    /// Re-raises the localized labels and the billing texts built from localized templates; the
    /// visibility and brush properties are not included.
    /// </summary>
    private void NotifyLocalizedTextChanged()
    {
        OnPropertyChanged(nameof(ProfileTitle));
        OnPropertyChanged(nameof(BrowserSummary));
        OnPropertyChanged(nameof(CurrentUserSubtitle));
        OnPropertyChanged(nameof(EmailText));
        OnPropertyChanged(nameof(PasswordText));
        OnPropertyChanged(nameof(SignInEmailText));
        OnPropertyChanged(nameof(ContinueAppleText));
        OnPropertyChanged(nameof(ContinueMicrosoftText));
        OnPropertyChanged(nameof(ContinueGoogleText));
        OnPropertyChanged(nameof(RestoreSessionText));
        OnPropertyChanged(nameof(CloseSignInText));
        OnPropertyChanged(nameof(AccountAccessText));
        OnPropertyChanged(nameof(AccountAccessSubtitleText));
        OnPropertyChanged(nameof(ProfileSignedInSubtitleText));
        OnPropertyChanged(nameof(AccountText));
        OnPropertyChanged(nameof(AccountSubtitleText));
        OnPropertyChanged(nameof(NameText));
        OnPropertyChanged(nameof(BillingText));
        OnPropertyChanged(nameof(BillingSubtitleText));
        OnPropertyChanged(nameof(CurrentPlanLabelText));
        OnPropertyChanged(nameof(SubscriptionStatusLabelText));
        OnPropertyChanged(nameof(TranscriptionAccessLabelText));
        OnPropertyChanged(nameof(UsageThisPeriodText));
        OnPropertyChanged(nameof(SignOutText));
        OnPropertyChanged(nameof(RefreshProfileText));
        OnPropertyChanged(nameof(BillingPlanText));
        OnPropertyChanged(nameof(BillingStatusText));
        OnPropertyChanged(nameof(BillingStatusDateText));
        OnPropertyChanged(nameof(TranscriptionAccessText));
        OnPropertyChanged(nameof(RemainingMinutesText));
        OnPropertyChanged(nameof(UsageHeadlineText));
    }

    /// <summary>
    /// Generated partial hooks from the ObservableProperty fields keep the derived properties in
    /// step with their sources.
    /// </summary>
    partial void OnBrowserVisibilityChanged(Visibility value)
    {
        OnPropertyChanged(nameof(IsBrowserVisible));
    }

    partial void OnErrorTextChanged(string value)
    {
        OnPropertyChanged(nameof(ErrorVisibility));
    }

    /// <summary>
    /// ApplyAuthState raises these two names again, but this hook also covers every other path that
    /// sets IsAuthenticated.
    /// </summary>
    partial void OnIsAuthenticatedChanged(bool value)
    {
        OnPropertyChanged(nameof(SignedInVisibility));
        OnPropertyChanged(nameof(SignedOutVisibility));
    }
}
