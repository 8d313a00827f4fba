/*
 * Signs the user in by several routes: email and password handed to the view model, a cookie-based
 * web login and a Microsoft authorization-code-plus-PKCE flow in an embedded auth window, and
 * Google and Apple flows in the system browser that return through a loopback listener. The Google
 * flow also accepts a custom-scheme protocol callback. Each browser route first asks the view
 * model to show the browser and returns if it refuses. The code-based routes generate a random
 * state and compare it with the returned one before passing a code or token to the view model. At
 * most one auth window is tracked at a time in _authWindow, and the owner window is disabled while
 * that auth window is open.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Lorrevex.App.Auth;
using Lorrevex.App.Diagnostics;
using Lorrevex.App.Interop;
using Lorrevex.App.ViewModels;
using Lorrevex.Domain.Models;
using WinRT.Interop;

namespace Lorrevex.App.Pages;

public sealed partial class LoginPage : Page
{
    /// <summary>
    /// Parsed once in the constructor from options.ApiOrigin and passed to every AuthWindow. A
    /// relative or malformed origin makes the constructor throw before InitializeComponent runs.
    /// </summary>
    private readonly Uri _apiOriginUri;
    /// <summary>
    /// Supplies the Google and Apple start URLs, the Microsoft client id and the redirect URI.
    /// These are read again during the token exchange, so they must match what the authorize
    /// request used.
    /// </summary>
    private readonly Infrastructure.Configuration.LorrevexEnvironmentOptions _options;
    /// <summary>
    /// The page that BeginInteractiveSignInAsync opens. It must also be absolute, or the
    /// constructor throws.
    /// </summary>
    private readonly Uri _webLoginUri;
    /// <summary>
    /// The auth window that is currently open, or null. ShowAuthWindowAsync brings it forward
    /// instead of opening a second one. The hide button and Unloaded cancel it. Only the flow that
    /// created it sets it back to null.
    /// </summary>
    private AuthWindow? _authWindow;
    /// <summary>
    /// Non-null only while a Google desktop sign-in is waiting. HandleProtocolCallbackAsync
    /// completes it, so the protocol callback races the loopback listener. When it is null,
    /// protocol callbacks are ignored.
    /// </summary>
    private TaskCompletionSource<Uri>? _googleProtocolCallbackSource;

    public LoginPage(LoginViewModel viewModel, Infrastructure.Configuration.LorrevexEnvironmentOptions options)
    {
        StartupTrace.Write("LoginPage constructor entered.");
        ViewModel = viewModel;
        _options = options;
        _apiOriginUri = new Uri(options.ApiOrigin, UriKind.Absolute);
        _webLoginUri = new Uri(options.GetWebLoginUrl(), UriKind.Absolute);
        InitializeComponent();
        foreach (var socialButton in new[] { GoogleSignInButton, MicrosoftSignInButton, AppleSignInButton })
        {
            // Passing true for handledEventsToo makes these handlers run even though Button marks
            // pointer press and release as handled itself. Without it, the pressed and released
            // visuals would never be applied.
            socialButton.AddHandler(PointerPressedEvent, new PointerEventHandler(SocialButton_PointerPressed), true);
            socialButton.AddHandler(PointerReleasedEvent, new PointerEventHandler(SocialButton_PointerReleased), true);
        }

        // View-model initialization waits for Loaded rather than running in the constructor.
        // Loaded can fire again if the page is re-added to the tree.
        Loaded += LoginPage_Loaded;
        Unloaded += LoginPage_Unloaded;
        StartupTrace.Write("LoginPage constructor completed.");
    }

    public LoginViewModel ViewModel { get; }

    private async void LoginPage_Loaded(object sender, RoutedEventArgs e)
    {
        StartupTrace.Write("LoginPage loaded.");
        await ViewModel.InitializeAsync();
    }

    private void LoginPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // Cancels any open auth window when the page leaves the tree.
        _authWindow?.CancelAuthentication();
    }

    private async void SignInWithEmailButton_Click(object sender, RoutedEventArgs e)
    {
        await SubmitEmailPasswordAsync();
    }

    private void EmailTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter in the email box moves focus to the password box instead of submitting. Setting
        // Handled stops further processing of the key.
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        e.Handled = true;
        PasswordBox.Focus(FocusState.Programmatic);
    }

    private async void PasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        // Enter in the password box submits exactly as the button does.
        e.Handled = true;
        await SubmitEmailPasswordAsync();
    }

    private async Task SubmitEmailPasswordAsync()
    {
        // Passes the raw text and password; any checking of them happens in the view model.
        await ViewModel.SignInWithEmailPasswordAsync(EmailTextBox.Text, PasswordBox.Password);
    }

    private void PasswordRevealButton_Checked(object sender, RoutedEventArgs e)
    {
        PasswordBox.PasswordRevealMode = PasswordRevealMode.Visible;
    }

    private void PasswordRevealButton_Unchecked(object sender, RoutedEventArgs e)
    {
        PasswordBox.PasswordRevealMode = PasswordRevealMode.Hidden;
    }

    private async void ContinueWithGoogleButton_Click(object sender, RoutedEventArgs e)
    {
        await BeginGoogleDesktopSignInAsync();
    }

    private async void ContinueWithAppleButton_Click(object sender, RoutedEventArgs e)
    {
        await BeginAppleSignInAsync();
    }

    private async void ContinueWithMicrosoftButton_Click(object sender, RoutedEventArgs e)
    {
        await BeginMicrosoftSignInAsync();
    }

    private void SocialButton_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The scale runs through four states: hover grows to 1.08, exit and cancel return to 1.0,
        // press shrinks to 0.92, and release goes back to the hover size.
        SetSocialButtonVisualState(sender as Button, "SocialButtonHoverBackground", "SocialButtonHoverBorder", 1.08);
    }

    private void SocialButton_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        SetSocialButtonVisualState(sender as Button, "SocialButtonNormalBackground", "SocialButtonNormalBorder", 1.0);
    }

    private void SocialButton_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // TryEnqueue defers the change until the dispatcher runs queued work, which is after
            // the current pointer event has finished routing.
            button.DispatcherQueue.TryEnqueue(() =>
                SetSocialButtonVisualState(button, "SocialButtonPressedBackground", "SocialButtonPressedBorder", 0.92));
        }
    }

    private void SocialButton_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Button button)
        {
            button.DispatcherQueue.TryEnqueue(() =>
                SetSocialButtonVisualState(button, "SocialButtonHoverBackground", "SocialButtonHoverBorder", 1.08));
        }
    }

    private void SocialButton_PointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        SetSocialButtonVisualState(sender as Button, "SocialButtonNormalBackground", "SocialButtonNormalBorder", 1.0);
    }

    private void SetSocialButtonVisualState(Button? button, string backgroundResourceKey, string borderResourceKey, double scale)
    {
        // A sender that is not a Button arrives here as null and is ignored.
        if (button is null)
        {
            return;
        }

        // Brushes are looked up in the page's own Resources, so a missing key throws.
        button.Background = (Brush)Resources[backgroundResourceKey];
        button.BorderBrush = (Brush)Resources[borderResourceKey];
        // The origin is relative to the button's size, so (0.5, 0.5) scales the button around its
        // centre.
        button.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        button.RenderTransform = new ScaleTransform
        {
            ScaleX = scale,
            ScaleY = scale
        };
    }

    private async void RestoreSessionButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.RestoreSessionAsync();
    }

    private void HideBrowserButton_Click(object sender, RoutedEventArgs e)
    {
        // If an auth window is open, cancelling it lets its own flow hide the browser. Only when
        // no window is open does the view model hide the browser directly.
        if (_authWindow is not null)
        {
            _authWindow.CancelAuthentication();
            return;
        }

        ViewModel.HideBrowser();
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.SignOutAsync();
    }

    public async Task BeginInteractiveSignInAsync()
    {
        // The same ShowBrowser guard starts every browser-based route; a false result means no
        // sign-in is started.
        if (!ViewModel.ShowBrowser())
        {
            return;
        }

        // No state is passed, and completeOnCookies is true, so this route is expected to finish
        // through the cookie branch of ShowAuthWindowAsync.
        await ShowAuthWindowAsync(_webLoginUri, completeOnCookies: true);
    }

    private async Task BeginGoogleDesktopSignInAsync()
    {
        if (!ViewModel.ShowBrowser())
        {
            return;
        }

        // Format "N" yields 32 hex digits without hyphens.
        var state = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously stops TrySetResult in HandleProtocolCallbackAsync from
        // running this method's continuation inline on the caller's stack.
        _googleProtocolCallbackSource = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        // await using disposes the listener when the method exits on any path.
        await using var callbackListener = LoopbackOAuthCallbackListener.Start();
        Uri startUri;
        // The listener's loopback redirect URI is sent with the start URL so the browser can
        // return there.
        startUri = new Uri(_options.GetGoogleDesktopStartUrl(state, callbackListener.RedirectUri.ToString()), UriKind.Absolute);
        try
        {
            // Both waits share this five-minute token. When it fires, the awaited task throws
            // OperationCanceledException, which is reported as a timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            OpenSystemAuthBrowser(startUri);
            var loopbackCallbackTask = callbackListener.WaitForCallbackAsync(timeout.Token);
            var protocolCallbackTask = _googleProtocolCallbackSource.Task.WaitAsync(timeout.Token);
            // WhenAny returns whichever wait finished first. The second await unwraps that wait's
            // Uri, or rethrows its exception.
            var callbackUri = await await Task.WhenAny(loopbackCallbackTask, protocolCallbackTask);
            // The callback must carry the same state generated above.
            await CompleteDesktopCallbackAsync(callbackUri, state);
            ViewModel.CloseBrowserWindow(true);
        }
        catch (OperationCanceledException)
        {
            ViewModel.ReportLocalizedError("GoogleSignInTimeout");
        }
        catch (Exception exception)
        {
            ViewModel.ReportLocalizedError("SignInFailed", exception.Message);
        }
        finally
        {
            // After this, HandleProtocolCallbackAsync finds null and ignores later protocol
            // callbacks.
            _googleProtocolCallbackSource = null;
        }
    }

    public async Task HandleProtocolCallbackAsync(Uri callbackUri)
    {
        if (!string.Equals(callbackUri.Scheme, "lorrevex", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(callbackUri.Host, "auth", StringComparison.OrdinalIgnoreCase) ||
            !callbackUri.AbsolutePath.Equals("/callback", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The field is read once so that the null check and TrySetResult act on the same source.
        var pendingCallbackSource = _googleProtocolCallbackSource;
        if (pendingCallbackSource is null)
        {
            // Only a sign-in started from this page carries the state that the
            // callback is checked against; anything else is ignored.
            await Task.CompletedTask;
            return;
        }

        // TrySetResult makes a second callback for the same sign-in a no-op instead of throwing.
        pendingCallbackSource.TrySetResult(callbackUri);
    }

    private async Task BeginMicrosoftSignInAsync()
    {
        // This is checked before ShowBrowser, so a missing client id reports the error without
        // opening a browser.
        var microsoftClientId = _options.GetEffectiveMicrosoftClientId();
        if (string.IsNullOrWhiteSpace(microsoftClientId))
        {
            ViewModel.ReportMicrosoftUnavailable();
            return;
        }

        if (!ViewModel.ShowBrowser())
        {
            return;
        }

        var state = Guid.NewGuid().ToString("N");
        // The verifier stays in memory. Only its SHA-256 challenge goes into the authorize URL;
        // the verifier itself is sent later in the token exchange.
        var codeVerifier = CreatePkceVerifier();
        var authorizeUri = BuildMicrosoftAuthorizeUri(microsoftClientId, _options.MicrosoftRedirectUri, state, codeVerifier);
        await ShowAuthWindowAsync(
            authorizeUri,
            expectedState: state,
            callbackUriMatcher: callbackUri => IsMicrosoftRedirectUri(callbackUri, _options.MicrosoftRedirectUri),
            microsoftCodeVerifier: codeVerifier,
            completeOnCookies: false);
    }

    private async Task BeginAppleSignInAsync()
    {
        if (!ViewModel.ShowBrowser())
        {
            return;
        }

        var state = Guid.NewGuid().ToString("N");
        // Apple waits only on the loopback listener; there is no protocol-callback path for it.
        await using var callbackListener = LoopbackOAuthCallbackListener.Start();
        Uri startUri;
        startUri = new Uri(_options.GetAppleDesktopStartUrl(state, callbackListener.RedirectUri.ToString()), UriKind.Absolute);
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            OpenSystemAuthBrowser(startUri);
            var callbackUri = await callbackListener.WaitForCallbackAsync(timeout.Token);
            await CompleteDesktopCallbackAsync(callbackUri, state);
            ViewModel.CloseBrowserWindow(true);
        }
        catch (OperationCanceledException)
        {
            ViewModel.ReportLocalizedError("AppleSignInTimeout");
        }
        catch (Exception exception)
        {
            ViewModel.ReportLocalizedError("SignInFailed", exception.Message);
        }
    }

    private static void OpenSystemAuthBrowser(Uri startUri)
    {
        // UseShellExecute set to true hands the URL to the shell, which opens it in the default
        // browser instead of treating it as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = startUri.ToString(),
            UseShellExecute = true,
        });
    }

    private async Task ShowAuthWindowAsync(
        Uri signInUri,
        string? expectedState = null,
        Func<Uri, bool>? callbackUriMatcher = null,
        string? microsoftCodeVerifier = null,
        string? inlineHtml = null,
        string? startupScript = null,
        bool completeOnCookies = true,
        Func<string, bool>? cookieCompletionSignal = null,
        bool clearAuthCookiesOnStart = false)
    {
        // Re-entry guard. If a window is already open, it is brought forward and this call returns
        // at once, so the new call's state and verifier go unused.
        if (_authWindow is not null)
        {
            _authWindow.Activate();
            return;
        }

        // Without the main window there is no owner to attach the dialog to, so the browser state
        // is reset and the method returns.
        var ownerWindow = App.MainWindowInstance;
        if (ownerWindow is null)
        {
            ViewModel.ReportLocalizedError("MainWindowUnavailable");
            ViewModel.HideBrowser();
            return;
        }

        var authWindow = new AuthWindow(
            signInUri,
            _apiOriginUri,
            callbackUriMatcher,
            inlineHtml,
            startupScript,
            completeOnCookies,
            cookieCompletionSignal,
            clearAuthCookiesOnStart);
        _authWindow = authWindow;
        WindowModalInterop.ConfigureDialogWindow(authWindow, ownerWindow, 980, 760);
        // Disabling the owner makes the auth window behave as modal. The finally block re-enables
        // the owner on every path past this point.
        WindowModalInterop.SetWindowEnabled(ownerWindow, false);

        try
        {
            authWindow.Activate();
            var authResult = await authWindow.WaitForResultAsync();
            // Results are checked in this order: callback URI, then Apple credential, then
            // cookies. authResult may itself be null.
            var callbackUri = authResult?.CallbackUri;
            if (callbackUri is not null)
            {
                // Whether a verifier is present decides between the Microsoft token exchange and
                // the generic code handoff.
                if (microsoftCodeVerifier is null)
                {
                    await CompleteDesktopCallbackAsync(callbackUri, expectedState);
                }
                else
                {
                    await CompleteMicrosoftCallbackAsync(callbackUri, expectedState, microsoftCodeVerifier);
                }
                ViewModel.CloseBrowserWindow(true);
                return;
            }

            if (authResult?.AppleCredential is { } appleCredential)
            {
                // Native Apple completion still uses the broker-bound state before
                // the server accepts the id_token.
                if (!string.IsNullOrWhiteSpace(expectedState) &&
                    !string.IsNullOrWhiteSpace(appleCredential.State) &&
                    !string.Equals(expectedState, appleCredential.State, StringComparison.Ordinal))
                {
                    ViewModel.ReportLocalizedError("CallbackStateMismatch");
                    return;
                }

                await ViewModel.CompleteAppleTokenAsync(
                    appleCredential.IdToken,
                    appleCredential.AuthorizationCode,
                    appleCredential.Nonce,
                    appleCredential.State,
                    appleCredential.FirstName,
                    appleCredential.LastName,
                    appleCredential.Email);
                // The Apple and cookie branches close the window via CloseAfterBootstrap. The
                // callback-URI branch does not.
                authWindow.CloseAfterBootstrap();
                ViewModel.CloseBrowserWindow(true);
                return;
            }

            var cookies = authResult?.Cookies;
            if (cookies is { Count: > 0 })
            {
                await ViewModel.CompleteBrowserCookieBootstrapAsync(cookies);
                authWindow.CloseAfterBootstrap();
                ViewModel.CloseBrowserWindow(true);
                return;
            }

            // No usable result, such as after a cancel: the browser is hidden if it is still
            // shown.
            if (ViewModel.IsBrowserVisible)
            {
                ViewModel.HideBrowser();
            }
        }
        catch (Exception exception)
        {
            // Any exception here, including one from the view-model completion calls, is reported
            // as OpenSignInFailed.
            ViewModel.ReportLocalizedError("OpenSignInFailed", exception.Message);
        }
        finally
        {
            // The field is cleared only if it still refers to this window.
            if (ReferenceEquals(_authWindow, authWindow))
            {
                _authWindow = null;
            }

            // The owner is re-enabled and reactivated even when the flow threw.
            WindowModalInterop.SetWindowEnabled(ownerWindow, true);
            ownerWindow.Activate();
        }
    }

    private async Task CompleteDesktopCallbackAsync(Uri callbackUri, string? expectedState)
    {
        // Example: "?code=abc&state=123" yields code "abc" and state "123". Both must be
        // non-blank.
        var parameters = ParseQuery(callbackUri.Query);
        parameters.TryGetValue("code", out var code);
        parameters.TryGetValue("state", out var state);

        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(state))
        {
            ViewModel.ReportLocalizedError("CallbackMissingData");
            return;
        }

        // A blank expectedState, as on the cookie route, skips the comparison. Otherwise the
        // comparison is ordinal, so "ABC" and "abc" differ.
        if (!string.IsNullOrWhiteSpace(expectedState) && !string.Equals(expectedState, state, StringComparison.Ordinal))
        {
            ViewModel.ReportLocalizedError("CallbackStateMismatch");
            return;
        }

        await ViewModel.CompleteDesktopAuthCodeAsync(code, state);
    }

    private async Task CompleteMicrosoftCallbackAsync(Uri callbackUri, string? expectedState, string codeVerifier)
    {
        // Microsoft native/mobile authorization-code + PKCE is exchanged by this desktop
        // client. The resulting id_token is still only valid once the server verifies it.
        var parameters = ParseQuery(callbackUri.Query);
        parameters.TryGetValue("code", out var code);
        parameters.TryGetValue("state", out var state);
        parameters.TryGetValue("error_description", out var errorDescription);
        parameters.TryGetValue("error", out var error);

        // A provider error wins over any code present. The message prefers error_description over
        // error.
        if (!string.IsNullOrWhiteSpace(error) || !string.IsNullOrWhiteSpace(errorDescription))
        {
            ViewModel.ReportLocalizedError("SignInFailed", errorDescription ?? error ?? string.Empty);
            return;
        }

        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(state))
        {
            ViewModel.ReportLocalizedError("CallbackMissingData");
            return;
        }

        if (!string.IsNullOrWhiteSpace(expectedState) && !string.Equals(expectedState, state, StringComparison.Ordinal))
        {
            ViewModel.ReportLocalizedError("CallbackStateMismatch");
            return;
        }

        try
        {
            var idToken = await ExchangeMicrosoftCodeForIdTokenAsync(code, codeVerifier);
            await ViewModel.CompleteMicrosoftIdTokenAsync(idToken);
        }
        catch (Exception exception)
        {
            // Unlike the other failures, this reports the raw exception message rather than a
            // localized key.
            ViewModel.ReportError(exception.Message);
        }
    }

    private static Uri BuildMicrosoftAuthorizeUri(string clientId, string redirectUri, string state, string codeVerifier)
    {
        // response_mode "query" puts code and state in the redirect's query string, which is what
        // ParseQuery reads. prompt=select_account shows the account picker.
        var parameters = new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["response_type"] = "code",
            ["redirect_uri"] = redirectUri,
            ["response_mode"] = "query",
            ["scope"] = "openid profile email",
            ["state"] = state,
            ["code_challenge"] = CreatePkceChallenge(codeVerifier),
            ["code_challenge_method"] = "S256",
            ["prompt"] = "select_account",
        };

        // The common endpoint accepts accounts from any tenant.
        return new Uri("https://login.microsoftonline.com/common/oauth2/v2.0/authorize?" + BuildQuery(parameters), UriKind.Absolute);
    }

    private async Task<string> ExchangeMicrosoftCodeForIdTokenAsync(string code, string codeVerifier)
    {
        // A fresh client is created for each exchange, with a 30-second limit, and disposed
        // afterwards.
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        // client_id, scope and redirect_uri repeat the authorize request's values. code_verifier
        // is the original whose challenge was sent there.
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = _options.GetEffectiveMicrosoftClientId(),
            ["scope"] = "openid profile email",
            ["code"] = code,
            ["redirect_uri"] = _options.MicrosoftRedirectUri,
            ["grant_type"] = "authorization_code",
            ["code_verifier"] = codeVerifier,
        });

        using var response = await httpClient.PostAsync("https://login.microsoftonline.com/common/oauth2/v2.0/token", content);
        // The body is parsed before the status is checked, so a non-JSON body throws a
        // JsonException. The caller catches and reports it.
        using var payload = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode)
        {
            var message = TryGetJsonString(payload.RootElement, "error_description") ??
                          TryGetJsonString(payload.RootElement, "error") ??
                          $"Microsoft token exchange failed with HTTP {(int)response.StatusCode}.";
            // An AADSTS90023 or Single-Page Application error is replaced with a registration
            // hint.
            if (message.Contains("AADSTS90023", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Single-Page Application", StringComparison.OrdinalIgnoreCase))
            {
                message = "Microsoft sign-in needs the redirect URI registered as a Native/Mobile desktop redirect in Entra: https://login.microsoftonline.com/common/oauth2/nativeclient";
            }
            throw new InvalidOperationException(message);
        }

        // A successful response without a string id_token still fails.
        return TryGetJsonString(payload.RootElement, "id_token") ??
               throw new InvalidOperationException("Microsoft token response did not include id_token.");
    }

    private static bool IsMicrosoftRedirectUri(Uri callbackUri, string redirectUri)
    {
        // If the configured redirect URI cannot be parsed, no navigation ever matches.
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var expectedRedirectUri))
        {
            return false;
        }

        // GetLeftPart(Path) drops the query and fragment. For example,
        // .../oauth2/nativeclient?code=x&state=y matches a configured .../oauth2/nativeclient.
        return string.Equals(callbackUri.GetLeftPart(UriPartial.Path), expectedRedirectUri.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase);
    }

    private static string CreatePkceVerifier()
    {
        // 32 random bytes encode to 44 base64 characters with one '=' of padding, which leaves 43
        // characters after trimming. That is the minimum PKCE verifier length.
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Base64UrlEncode(bytes);
    }

    private static string CreatePkceChallenge(string verifier)
    {
        // S256 method: the SHA-256 of the ASCII verifier, base64url-encoded. The 32-byte hash also
        // becomes 43 characters.
        return Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    }

    private static string Base64UrlEncode(ReadOnlySpan<byte> bytes)
    {
        // Converts standard base64 to unpadded base64url: padding is removed and '+' and '/'
        // become '-' and '_'.
        return Convert
            .ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static string BuildQuery(IReadOnlyDictionary<string, string> parameters)
    {
        // Keys and values are both percent-encoded and joined in the dictionary's enumeration
        // order.
        return string.Join("&", parameters.Select(parameter => $"{Uri.EscapeDataString(parameter.Key)}={Uri.EscapeDataString(parameter.Value)}"));
    }

    private static string? TryGetJsonString(JsonElement element, string propertyName)
    {
        // A missing property and a non-string property both return null.
        return element.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Keys are case-insensitive. When a key repeats, the last occurrence wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first '=' only keeps values that contain '='. For example, "a=b=c"
            // gives key "a" and value "b=c".
            var pair = part.Split('=', 2);
            // Pieces with an empty key, such as "=x", are skipped.
            if (pair.Length == 0 || string.IsNullOrWhiteSpace(pair[0]))
            {
                continue;
            }

            // '+' becomes a space before unescaping, following form encoding. A key with no '='
            // gets an empty value.
            var key = Uri.UnescapeDataString(pair[0].Replace('+', ' '));
            var value = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty;
            result[key] = value;
        }

        return result;
    }
}
