/*
 * Runs a sign-in page inside a WebView2 control and completes a single awaitable result in one of
 * three ways: a callback URI caught when a navigation or popup starts, a JSON web message carrying
 * a credential or an error, or auth cookies read back from the browser cookie store. Every path
 * reads and writes the shared _resultSource and checks whether it has already completed, so only
 * the first TrySet call takes effect. Cookie completion can be held back until a caller-supplied
 * predicate accepts a response URI. Once it is allowed, a 400 ms polling loop and
 * response-triggered reads look for cookies. ResetAfterRejectedCookiesAsync replaces the result
 * source, so callers must call WaitForResultAsync again after a reset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Lorrevex.App.Diagnostics;
using Lorrevex.App.Interop;
using Lorrevex.Domain.Models;
using Windows.Foundation;
using Windows.UI;

namespace Lorrevex.App.Auth;

public sealed partial class AuthWindow : Window
{
    private readonly Uri _apiOriginUri;
    /// <summary>
    /// Consulted only when a URI does not match the built-in callback scheme, host and path.
    /// </summary>
    private readonly Func<Uri, bool>? _callbackUriMatcher;
    private readonly bool _clearAuthCookiesOnStart;
    private readonly bool _completeOnCookies;
    /// <summary>
    /// Called with each response's request URI; cookies cannot complete sign-in until it returns
    /// true once.
    /// </summary>
    private readonly Func<string, bool>? _cookieCompletionSignal;
    /// <summary>
    /// Cookie store lookups are made per URL, so cookies scoped to a path only show up when a URL
    /// under that path is queried; hence the list of auth endpoints alongside the origins.
    /// </summary>
    private readonly Uri[] _cookieProbeUris;
    private readonly string? _inlineHtml;
    private readonly string? _startupScript;
    private readonly Uri _webAppOriginUri;
    private readonly Uri _webLoginUri;
    private WebView2? _browser;
    /// <summary>
    /// One-shot flags that keep clearing, the startup script and the monitor loop from running
    /// twice when Loaded or navigation events repeat.
    /// </summary>
    private bool _authCookiesCleared;
    private bool _browserReady;
    private bool _cookieCompletionUnlocked;
    private bool _loadStarted;
    private bool _monitorLoopStarted;
    private bool _startupScriptExecuted;
    private bool _windowClosed;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting the result does not run inline inside the
    /// WebView2 event handler that sets it. The field is not readonly because a reset swaps in a
    /// new instance.
    /// </summary>
    private TaskCompletionSource<AuthWindowResult?> _resultSource = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// True when cookie completion is enabled and either no signal predicate was given or it has
    /// already unlocked.
    /// </summary>
    private bool CanCompleteFromCookies =>
        _completeOnCookies && (_cookieCompletionSignal is null || _cookieCompletionUnlocked);

    public AuthWindow(
        Uri webLoginUri,
        Uri apiOriginUri,
        Func<Uri, bool>? callbackUriMatcher = null,
        string? inlineHtml = null,
        string? startupScript = null,
        bool completeOnCookies = true,
        Func<string, bool>? cookieCompletionSignal = null,
        bool clearAuthCookiesOnStart = false)
    {
        _webLoginUri = webLoginUri;
        _apiOriginUri = apiOriginUri;
        _callbackUriMatcher = callbackUriMatcher;
        _clearAuthCookiesOnStart = clearAuthCookiesOnStart;
        _completeOnCookies = completeOnCookies;
        _cookieCompletionSignal = cookieCompletionSignal;
        // With no signal predicate, cookie completion is unlocked at once. If completeOnCookies is
        // false, it can never unlock, because the response handler also checks that flag.
        _cookieCompletionUnlocked = completeOnCookies && cookieCompletionSignal is null;
        _inlineHtml = inlineHtml;
        _startupScript = startupScript;
        _webAppOriginUri = new Uri(_webLoginUri.GetLeftPart(UriPartial.Authority));
        _cookieProbeUris =
        [
            _webLoginUri,
            _webAppOriginUri,
            new Uri(_apiOriginUri, "/api/auth/refresh"),
            new Uri(_apiOriginUri, "/api/auth/google"),
            new Uri(_apiOriginUri, "/api/auth/me"),
            new Uri(_apiOriginUri, "/v1/auth/session/refresh"),
            new Uri(_apiOriginUri, "/v1/auth/me"),
            _apiOriginUri
        ];

        InitializeComponent();
        Title = "ТОЛКИС";
        // Closing the window resolves the result, with cookies if any are found and otherwise with
        // null.
        Closed += AuthWindow_Closed;
    }

    /// <summary>
    /// Returns the current task. After a reset, an earlier returned task stays completed and a new
    /// call is needed.
    /// </summary>
    public Task<AuthWindowResult?> WaitForResultAsync() => _resultSource.Task;

    public void CancelAuthentication()
    {
        // Close raises Closed, and AuthWindow_Closed decides the result.
        Close();
    }

    /// <summary>
    /// Resolves a pending result with null, detaches browser handlers and sets _windowClosed so the
    /// monitor loop exits, then hides the window instead of closing it. A failed hide is only
    /// logged.
    /// </summary>
    public void CloseAfterBootstrap()
    {
        StartupTrace.Write("AuthWindow CloseAfterBootstrap begin.");
        CleanupBrowserHandlers();
        _windowClosed = true;
        if (!_resultSource.Task.IsCompleted)
        {
            _resultSource.TrySetResult(null);
        }

        try
        {
            WindowModalInterop.HideWindow(this);
            StartupTrace.Write("AuthWindow hidden after bootstrap.");
        }
        catch (Exception ex)
        {
            StartupTrace.Write($"AuthWindow hide after bootstrap failed: {ex}");
        }
    }

    /// <summary>
    /// Loaded can fire more than once; _loadStarted makes browser setup run only on the first.
    /// </summary>
    private async void RootLayout_Loaded(object sender, RoutedEventArgs e)
    {
        StartupTrace.Write("AuthWindow loaded.");
        if (_loadStarted)
        {
            return;
        }

        _loadStarted = true;
        await EnsureBrowserReadyAsync();
    }

    /// <summary>
    /// Handlers are attached and stale cookies cleared before navigation starts, so the first page
    /// load is observed and old cookies cannot complete sign-in immediately. Initialization happens
    /// once, guarded by _browserReady.
    /// </summary>
    private async Task EnsureBrowserReadyAsync()
    {
        var browser = EnsureBrowserControl();
        if (!_browserReady)
        {
            await browser.EnsureCoreWebView2Async();
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.NavigationStarting += Browser_NavigationStarting;
            browser.CoreWebView2.NavigationCompleted += Browser_NavigationCompleted;
            browser.CoreWebView2.NewWindowRequested += Browser_NewWindowRequested;
            browser.CoreWebView2.WebMessageReceived += Browser_WebMessageReceived;
            browser.CoreWebView2.WebResourceResponseReceived += Browser_WebResourceResponseReceived;
            _browserReady = true;
        }

        if (_clearAuthCookiesOnStart && !_authCookiesCleared)
        {
            _authCookiesCleared = true;
            await DeleteAllLorrevexAuthCookiesAsync(browser.CoreWebView2);
            await DeleteGoogleAuthCookiesAsync(browser.CoreWebView2);
        }

        if (CanCompleteFromCookies && !_monitorLoopStarted)
        {
            _monitorLoopStarted = true;
            _ = MonitorForAuthCookiesAsync();
        }

        // A null or whitespace inline HTML falls back to loading the login URI.
        if (string.IsNullOrWhiteSpace(_inlineHtml))
        {
            browser.Source = _webLoginUri;
        }
        else
        {
            browser.NavigateToString(_inlineHtml);
        }
    }

    /// <summary>
    /// Creates the control lazily on first use and makes it the only child of BrowserHost.
    /// </summary>
    private WebView2 EnsureBrowserControl()
    {
        if (_browser is not null)
        {
            return _browser;
        }

        _browser = new WebView2();
        BrowserHost.Children.Clear();
        BrowserHost.Children.Add(_browser);
        return _browser;
    }

    /// <summary>
    /// Skips failed navigations and already-finished sign-ins. Otherwise it runs the one-time
    /// startup script, then checks cookies if cookie completion is allowed.
    /// </summary>
    private async void Browser_NavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        StartupTrace.Write($"AuthWindow navigation completed. Success={args.IsSuccess}. Source={sender.Source ?? "<null>"}.");
        if (!args.IsSuccess || _resultSource.Task.IsCompleted)
        {
            return;
        }

        await TryExecuteStartupScriptAsync(sender);

        if (CanCompleteFromCookies)
        {
            await TryCompleteFromBrowserCookiesAsync(sender);
        }
    }

    /// <summary>
    /// Runs the script only once. The flag is set before the 650 ms wait, so a navigation that
    /// completes during the wait does not start it again. Script errors are logged and do not fail
    /// sign-in.
    /// </summary>
    private async Task TryExecuteStartupScriptAsync(CoreWebView2 browser)
    {
        if (_startupScriptExecuted || string.IsNullOrWhiteSpace(_startupScript))
        {
            return;
        }

        _startupScriptExecuted = true;

        try
        {
            await Task.Delay(650);
            await browser.ExecuteScriptAsync(_startupScript);
            StartupTrace.Write("AuthWindow startup script executed.");
        }
        catch (Exception ex)
        {
            StartupTrace.Write("AuthWindow startup script failed: " + ex.Message);
        }
    }

    private void Browser_NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        StartupTrace.Write("AuthWindow navigation starting. Uri=" + StripQuery(args.Uri));
        // Cancelling stops the browser from loading the callback URI once its data has been
        // captured.
        if (TryCompleteFromCallbackUri(args.Uri))
        {
            args.Cancel = true;
        }
    }

    private void Browser_NewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        StartupTrace.Write("AuthWindow popup requested. Uri=" + StripQuery(args.Uri));
        // Setting Handled suppresses the popup when it carries the callback. Other popups keep the
        // default behaviour.
        if (TryCompleteFromCallbackUri(args.Uri))
        {
            args.Handled = true;
            return;
        }
    }

    /// <summary>
    /// A message whose type is neither of the two handled values is ignored. A message that is not
    /// a JSON object, such as a posted plain string, makes deserialization throw, and the exception
    /// becomes the result.
    /// </summary>
    private void Browser_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (_resultSource.Task.IsCompleted)
        {
            return;
        }

        try
        {
            var message = JsonSerializer.Deserialize<AppleWebMessage>(args.WebMessageAsJson);
            if (message is null)
            {
                return;
            }

            if (string.Equals(message.Type, "appleCredential", StringComparison.Ordinal))
            {
                if (string.IsNullOrWhiteSpace(message.IdToken))
                {
                    _resultSource.TrySetException(new InvalidOperationException("Apple sign-in did not return an id token."));
                    return;
                }

                // Only the third argument, the credential, is set. Missing optional fields stay
                // null.
                _resultSource.TrySetResult(new AuthWindowResult(
                    null,
                    null,
                    new AppleCredentialResult(
                        message.IdToken,
                        message.AuthorizationCode,
                        message.Nonce,
                        message.State,
                        message.FirstName,
                        message.LastName,
                        message.Email)));
                return;
            }

            if (string.Equals(message.Type, "appleError", StringComparison.Ordinal))
            {
                _resultSource.TrySetException(new InvalidOperationException(message.Message ?? "Apple sign-in failed."));
            }
        }
        catch (Exception ex)
        {
            _resultSource.TrySetException(ex);
        }
    }

    /// <summary>
    /// Every response, not only auth ones, is offered to the signal predicate while completion is
    /// still locked. Unlocking also starts the monitor loop if it is not already running.
    /// </summary>
    private async void Browser_WebResourceResponseReceived(
        CoreWebView2 sender,
        CoreWebView2WebResourceResponseReceivedEventArgs args)
    {
        if (_resultSource.Task.IsCompleted)
        {
            return;
        }

        if (_completeOnCookies && !_cookieCompletionUnlocked)
        {
            var unlock = _cookieCompletionSignal?.Invoke(args.Request.Uri) == true;
            if (unlock)
            {
                _cookieCompletionUnlocked = true;
                StartupTrace.Write("AuthWindow cookie completion unlocked by Uri=" + StripQuery(args.Request.Uri));
                if (!_monitorLoopStarted)
                {
                    _monitorLoopStarted = true;
                    _ = MonitorForAuthCookiesAsync();
                }
            }
        }

        // Only responses whose URI looks like an auth endpoint or the provider sign-in host
        // trigger a cookie read, after a 250 ms wait.
        if (!CanCompleteFromCookies || !ShouldInspectResponseUri(args.Request.Uri))
        {
            return;
        }

        // A missing response logs status 0; the status is only logged and does not affect
        // completion.
        var statusCode = args.Response?.StatusCode ?? 0;
        StartupTrace.Write($"AuthWindow observed auth response. Status={statusCode}. Uri={StripQuery(args.Request.Uri)}");
        await Task.Delay(250);
        await TryCompleteFromBrowserCookiesAsync(sender);
    }

    /// <summary>
    /// Polls every 400 ms until the window closes or a result is set. It rereads _browser each pass
    /// because the control may not be initialized yet.
    /// </summary>
    private async Task MonitorForAuthCookiesAsync()
    {
        while (!_windowClosed && !_resultSource.Task.IsCompleted)
        {
            var browser = _browser?.CoreWebView2;
            if (browser is not null)
            {
                await TryCompleteFromBrowserCookiesAsync(browser);
            }

            await Task.Delay(400);
        }
    }

    /// <summary>
    /// On close, a last cookie read can still turn the session into a successful result. Otherwise
    /// the awaiting caller receives null.
    /// </summary>
    private async void AuthWindow_Closed(object? sender, WindowEventArgs args)
    {
        _windowClosed = true;
        if (_resultSource.Task.IsCompleted)
        {
            return;
        }

        if (CanCompleteFromCookies)
        {
            var browser = _browser?.CoreWebView2;
            if (browser is not null)
            {
                var cookies = await ReadAuthCookiesAsync(browser);
                if (cookies.Count > 0)
                {
                    StartupTrace.Write($"AuthWindow closed with {cookies.Count} auth cookies still present.");
                    _resultSource.TrySetResult(new AuthWindowResult(cookies));
                    return;
                }
            }
        }

        _resultSource.TrySetResult(null);
    }

    /// <summary>
    /// Finding no cookies leaves the result pending. The log lists name, domain and path but never
    /// cookie values.
    /// </summary>
    private async Task TryCompleteFromBrowserCookiesAsync(CoreWebView2 browser)
    {
        if (_resultSource.Task.IsCompleted)
        {
            return;
        }

        var cookies = await ReadAuthCookiesAsync(browser);
        if (cookies.Count == 0)
        {
            return;
        }

        var cookieNames = string.Join(", ", cookies.Select(snapshot => snapshot.Name + "@" + snapshot.Domain + snapshot.Path));
        StartupTrace.Write($"AuthWindow detected {cookies.Count} auth cookies: {cookieNames}");
        _resultSource.TrySetResult(new AuthWindowResult(cookies));
    }

    /// <summary>
    /// If the browser was never created, only a fresh result source is needed. Otherwise the
    /// rejected cookies are deleted first so polling does not pick them up again, the monitor is
    /// restarted, and the browser returns to the login page unless Source already equals it,
    /// ignoring case.
    /// </summary>
    public async Task ResetAfterRejectedCookiesAsync(IReadOnlyCollection<AuthCookieSnapshot> rejectedCookies)
    {
        var browser = _browser?.CoreWebView2;
        if (browser is null)
        {
            _resultSource = new TaskCompletionSource<AuthWindowResult?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            return;
        }

        await DeleteCookiesAsync(browser, rejectedCookies);
        _resultSource = new TaskCompletionSource<AuthWindowResult?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _monitorLoopStarted = false;
        if (CanCompleteFromCookies && !_windowClosed)
        {
            _monitorLoopStarted = true;
            _ = MonitorForAuthCookiesAsync();
        }

        if (!string.Equals(browser.Source, _webLoginUri.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            browser.Navigate(_webLoginUri.ToString());
        }
    }

    /// <summary>
    /// Queries every probe URI plus the current page and its origin, with duplicates removed
    /// ignoring case. Cookies seen from several URIs collapse into one entry keyed by domain, path
    /// and name.
    /// </summary>
    private async Task<IReadOnlyCollection<AuthCookieSnapshot>> ReadAuthCookiesAsync(CoreWebView2 browser)
    {
        var cookiesByKey = new Dictionary<string, AuthCookieSnapshot>(StringComparer.Ordinal);
        var candidateUris = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var uri in _cookieProbeUris)
        {
            candidateUris.Add(uri.ToString());
        }

        if (Uri.TryCreate(browser.Source, UriKind.Absolute, out var currentUri))
        {
            candidateUris.Add(currentUri.ToString());
            candidateUris.Add(currentUri.GetLeftPart(UriPartial.Authority));
        }

        foreach (var candidateUri in candidateUris)
        {
            var cookies = await browser.CookieManager.GetCookiesAsync(candidateUri);
            foreach (var cookie in cookies)
            {
                if (string.IsNullOrWhiteSpace(cookie.Name))
                {
                    continue;
                }

                // Expires is seconds since the epoch as a double, floored; for example 1234.7
                // becomes 1234. Session cookies get a null expiry.
                var snapshot = new AuthCookieSnapshot
                {
                    Name = cookie.Name,
                    Value = cookie.Value,
                    Domain = cookie.Domain,
                    Path = cookie.Path,
                    ExpiresUtc = cookie.IsSession
                        ? null
                        : DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(cookie.Expires)),
                    Secure = cookie.IsSecure,
                    HttpOnly = cookie.IsHttpOnly
                };

                var key = $"{snapshot.Domain}|{snapshot.Path}|{snapshot.Name}";
                cookiesByKey[key] = snapshot;
            }
        }

        // Keeps cookies on the app's domain filter that have a value and either a name containing
        // "refresh" or a path containing the auth prefix. For example, "refresh_token" on path /
        // passes, while "session" on path / does not.
        return cookiesByKey.Values
            .Where(snapshot =>
                IsLorrevexCookie(snapshot)
                && !string.IsNullOrWhiteSpace(snapshot.Value)
                && (snapshot.Name.Contains("refresh", StringComparison.OrdinalIgnoreCase)
                    || snapshot.Path.Contains("/api/auth", StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    /// <summary>
    /// Plain substring checks on the raw string; the URI is not parsed.
    /// </summary>
    private static bool ShouldInspectResponseUri(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return false;
        }

        return uri.Contains("/api/auth/", StringComparison.OrdinalIgnoreCase)
               || uri.Contains("accounts.google.com", StringComparison.OrdinalIgnoreCase);
    }

    private static string StripQuery(string uri)
    {
        return Uri.TryCreate(uri, UriKind.Absolute, out var parsed) ? parsed.GetLeftPart(UriPartial.Path) : uri;
    }

    /// <summary>
    /// The built-in match needs the custom scheme, host "auth" and path "/callback", all compared
    /// ignoring case, so "Auth" and "/CALLBACK" also match. Anything else must pass the optional
    /// matcher.
    /// </summary>
    private bool TryCompleteFromCallbackUri(string uri)
    {
        if (_resultSource.Task.IsCompleted || string.IsNullOrWhiteSpace(uri) ||
            !Uri.TryCreate(uri, UriKind.Absolute, out var callbackUri))
        {
            return false;
        }

        if (!string.Equals(callbackUri.Scheme, "lorrevex", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(callbackUri.Host, "auth", StringComparison.OrdinalIgnoreCase)
            || !callbackUri.AbsolutePath.Equals("/callback", StringComparison.OrdinalIgnoreCase))
        {
            if (_callbackUriMatcher?.Invoke(callbackUri) != true)
            {
                return false;
            }
        }

        StartupTrace.Write($"AuthWindow captured callback Uri={callbackUri.GetLeftPart(UriPartial.Path)}");
        _resultSource.TrySetResult(new AuthWindowResult(null, callbackUri));
        return true;
    }

    /// <summary>
    /// Substring matching on the domain, so any domain containing either text counts, including
    /// subdomains.
    /// </summary>
    private static bool IsLorrevexCookie(AuthCookieSnapshot snapshot)
    {
        return snapshot.Domain.Contains("lorrevex.example", StringComparison.OrdinalIgnoreCase)
               || snapshot.Domain.Contains("localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For each rejected snapshot, it re-reads the probe URIs and deletes live cookies with the
    /// same name and path, compared exactly, and the same domain, ignoring case.
    /// </summary>
    private async Task DeleteCookiesAsync(CoreWebView2 browser, IReadOnlyCollection<AuthCookieSnapshot> rejectedCookies)
    {
        foreach (var snapshot in rejectedCookies)
        {
            var candidateUris = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var uri in _cookieProbeUris)
            {
                candidateUris.Add(uri.ToString());
            }

            foreach (var candidateUri in candidateUris)
            {
                var cookies = await browser.CookieManager.GetCookiesAsync(candidateUri);
                foreach (var cookie in cookies)
                {
                    if (string.Equals(cookie.Name, snapshot.Name, StringComparison.Ordinal)
                        && string.Equals(cookie.Domain, snapshot.Domain, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(cookie.Path, snapshot.Path, StringComparison.Ordinal))
                    {
                        browser.CookieManager.DeleteCookie(cookie);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses the same value, domain and name-or-path filter as ReadAuthCookiesAsync, and only logs a
    /// count of deletions.
    /// </summary>
    private async Task DeleteAllLorrevexAuthCookiesAsync(CoreWebView2 browser)
    {
        var deletedCount = 0;
        foreach (var candidateUri in _cookieProbeUris.Select(uri => uri.ToString()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var cookies = await browser.CookieManager.GetCookiesAsync(candidateUri);
            foreach (var cookie in cookies)
            {
                var snapshot = new AuthCookieSnapshot
                {
                    Name = cookie.Name,
                    Value = cookie.Value,
                    Domain = cookie.Domain,
                    Path = cookie.Path
                };

                if (!IsLorrevexCookie(snapshot) || string.IsNullOrWhiteSpace(snapshot.Value))
                {
                    continue;
                }

                if (snapshot.Name.Contains("refresh", StringComparison.OrdinalIgnoreCase)
                    || snapshot.Path.Contains("/api/auth", StringComparison.OrdinalIgnoreCase))
                {
                    browser.CookieManager.DeleteCookie(cookie);
                    deletedCount++;
                }
            }
        }

        StartupTrace.Write($"AuthWindow cleared {deletedCount} Lorrevex auth cookies before navigation.");
    }

    /// <summary>
    /// Reads cookies from a fixed set of provider hosts and deletes those whose domain passes
    /// IsGoogleAuthCookie, so the provider does not reuse a previous account.
    /// </summary>
    private static async Task DeleteGoogleAuthCookiesAsync(CoreWebView2 browser)
    {
        var deletedCount = 0;
        var candidateUris = new[]
        {
            "https://accounts.google.com/",
            "https://google.com/",
            "https://www.google.com/",
            "https://myaccount.google.com/"
        };

        foreach (var candidateUri in candidateUris)
        {
            var cookies = await browser.CookieManager.GetCookiesAsync(candidateUri);
            foreach (var cookie in cookies)
            {
                if (!IsGoogleAuthCookie(cookie))
                {
                    continue;
                }

                browser.CookieManager.DeleteCookie(cookie);
                deletedCount++;
            }
        }

        StartupTrace.Write($"AuthWindow cleared {deletedCount} Google auth cookies before navigation.");
    }

    private static bool IsGoogleAuthCookie(CoreWebView2Cookie cookie)
    {
        return cookie.Domain.Contains("google.com", StringComparison.OrdinalIgnoreCase)
               || cookie.Domain.Contains("googleusercontent.com", StringComparison.OrdinalIgnoreCase)
               || cookie.Domain.Contains("gstatic.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does nothing if the browser core was never initialized; otherwise it detaches the five
    /// handlers attached in EnsureBrowserReadyAsync.
    /// </summary>
    private void CleanupBrowserHandlers()
    {
        var browser = _browser?.CoreWebView2;
        if (browser is null)
        {
            return;
        }

        browser.NavigationStarting -= Browser_NavigationStarting;
        browser.NavigationCompleted -= Browser_NavigationCompleted;
        browser.NewWindowRequested -= Browser_NewWindowRequested;
        browser.WebMessageReceived -= Browser_WebMessageReceived;
        browser.WebResourceResponseReceived -= Browser_WebResourceResponseReceived;
    }

    /// <summary>
    /// Shape of messages posted by the page. The attributes map camelCase JSON names, and any
    /// missing field deserializes as null.
    /// </summary>
    private sealed class AppleWebMessage
    {
        [JsonPropertyName("type")]
        public string? Type { get; init; }

        [JsonPropertyName("message")]
        public string? Message { get; init; }

        [JsonPropertyName("idToken")]
        public string? IdToken { get; init; }

        [JsonPropertyName("authorizationCode")]
        public string? AuthorizationCode { get; init; }

        [JsonPropertyName("nonce")]
        public string? Nonce { get; init; }

        [JsonPropertyName("state")]
        public string? State { get; init; }

        [JsonPropertyName("firstName")]
        public string? FirstName { get; init; }

        [JsonPropertyName("lastName")]
        public string? LastName { get; init; }

        [JsonPropertyName("email")]
        public string? Email { get; init; }
    }
}
