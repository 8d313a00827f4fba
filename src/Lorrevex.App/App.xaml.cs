/*
 * Starts the desktop client. The constructor resolves the environment profile and uses it to load
 * layered settings files into options, then builds a dependency-injection container from them.
 * OnLaunched initializes the database, then shows the main window, then starts the mini window,
 * protocol activation listener, tray icon and meeting detection. Activation URIs, whether given at
 * startup or received later, go through HandleActivationAsync. It queues work on the main window's
 * dispatcher to bring the window forward and pass any URI to the login page. That is why
 * MainWindowInstance must be set before the listener starts or the initial URI is handled.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.UI.Xaml;
using Lorrevex.App.Auth;
using Lorrevex.App.Diagnostics;
using Lorrevex.App.Pages;
using Lorrevex.App.Services;
using Lorrevex.App.Services.MeetingDetection;
using Lorrevex.App.ViewModels;
using Lorrevex.Application.Abstractions;
using Lorrevex.Application.DependencyInjection;
using Lorrevex.Domain.Enums;
using Lorrevex.Infrastructure.Configuration;
using Lorrevex.Infrastructure.DependencyInjection;

namespace Lorrevex.App;

public partial class App : Microsoft.UI.Xaml.Application
{
    /// <summary>
    /// Set once in the constructor; it chooses which profile-specific settings file CreateServices
    /// reads.
    /// </summary>
    private readonly AppEnvironment _profile;
    /// <summary>
    /// URI the app was started with, if any; it is handled only after the main window exists and
    /// the activation listener has started.
    /// </summary>
    private readonly Uri? _initialActivationUri;

    public App(Uri? initialActivationUri = null)
    {
        StartupTrace.Write("App constructor started.");
        InitializeComponent();
        _initialActivationUri = initialActivationUri;
        // The profile must be known before CreateServices, because loading options picks the
        // appsettings.{suffix}.json file from it.
        _profile = EnvironmentProfileResolver.ResolveCurrentProfile();
        StartupTrace.Write($"Resolved profile: {_profile}.");
        Services = CreateServices(_profile);
        StartupTrace.Write("Service provider built.");
    }

    public IServiceProvider Services { get; }

    /// <summary>
    /// Null until OnLaunched resolves the window; HandleActivationAsync reads it to find the UI
    /// dispatcher.
    /// </summary>
    public static Window? MainWindowInstance { get; private set; }

    /// <summary>
    /// Failures are traced and rethrown; because the method is async void, the exception is raised
    /// on the UI synchronization context rather than returned to a caller.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        StartupTrace.Write("OnLaunched entered.");
        try
        {
            StartupTrace.Write("Resolving logger/environment/database initializer.");
            var logger = Services.GetRequiredService<ILogger<App>>();
            var environment = Services.GetRequiredService<IOptions<LorrevexEnvironmentOptions>>().Value;
            var databaseInitializer = Services.GetRequiredService<IDatabaseInitializer>();
            StartupTrace.Write("Resolved logger/environment/database initializer.");
            logger.LogInformation(
                "Launching LORREVEX Windows Client with profile {Profile}, API origin {ApiOrigin}.",
                environment.Profile,
                environment.ApiOrigin);

            StartupTrace.Write("Database initializer begin.");
            // Awaited before the main window is resolved or shown, so startup stops here if
            // initialization fails.
            await databaseInitializer.InitializeAsync();
            StartupTrace.Write("Database initializer completed.");

            StartupTrace.Write("Resolving MainWindow.");
            // MainWindow is a singleton, so later lookups from the provider return this same
            // instance.
            MainWindowInstance = Services.GetRequiredService<MainWindow>();
            StartupTrace.Write("MainWindow resolved. Activating window.");
            MainWindowInstance.Activate();
            await Services.GetRequiredService<MiniWindowService>().InitializeAsync();
            // The listener is given HandleActivationAsync as its callback; by now
            // MainWindowInstance is set, so the dispatcher lookup inside it can succeed.
            Services.GetRequiredService<ProtocolActivationService>().Start(HandleActivationAsync);
            if (_initialActivationUri is not null)
            {
                // Uses the same path as later activations, so the startup URI also reaches the
                // login page on the UI thread.
                await HandleProtocolActivationAsync(_initialActivationUri);
            }
            // The result is discarded; resolving it only forces the singleton tray icon service to
            // be constructed.
            Services.GetRequiredService<NativeTrayIconService>();
            // Detection is started with the main window's dispatcher queue.
            Services.GetRequiredService<MeetingDetectionCoordinator>().Start(MainWindowInstance.DispatcherQueue);
            StartupTrace.Write("MainWindow activated.");
        }
        catch (Exception exception)
        {
            StartupTrace.Write($"OnLaunched failed: {exception}");
            throw;
        }
    }

    private Task HandleProtocolActivationAsync(Uri callbackUri)
    {
        return HandleActivationAsync(callbackUri);
    }

    /// <summary>
    /// Returns a task that completes only after the queued UI work finishes. It faults if that work
    /// throws, if there is no main window, or if the dispatcher refuses the work item. A null URI
    /// only brings the window forward.
    /// </summary>
    private Task HandleActivationAsync(Uri? callbackUri)
    {
        // RunContinuationsAsynchronously keeps code awaiting this task from running inline on the
        // UI thread when the result is set inside the dispatcher callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var dispatcherQueue = MainWindowInstance?.DispatcherQueue;
        if (dispatcherQueue is null ||
            !dispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    // A MainWindow is restored with ShowFromTray; any other Window type is only
                    // activated.
                    if (MainWindowInstance is MainWindow mainWindow)
                    {
                        mainWindow.ShowFromTray();
                    }
                    else
                    {
                        MainWindowInstance?.Activate();
                    }

                    if (callbackUri is not null)
                    {
                        // LoginPage is a singleton, so the callback reaches the same page instance
                        // the shell displays.
                        var loginPage = Services.GetRequiredService<LoginPage>();
                        await loginPage.HandleProtocolCallbackAsync(callbackUri);
                    }

                    completion.TrySetResult();
                }
                catch (Exception exception)
                {
                    StartupTrace.Write($"Protocol callback handling failed: {exception}");
                    completion.TrySetException(exception);
                }
            }))
        {
            // Reached when MainWindowInstance is null or TryEnqueue returns false; in both cases
            // no UI work runs.
            completion.TrySetException(new InvalidOperationException("The UI dispatcher is unavailable."));
        }

        return completion.Task;
    }

    private static IServiceProvider CreateServices(AppEnvironment profile)
    {
        StartupTrace.Write("CreateServices invoked.");
        StartupTrace.Write("LoadEnvironmentOptions begin.");
        var environmentOptions = LoadEnvironmentOptions(profile);
        StartupTrace.Write("LoadEnvironmentOptions completed. ApiOrigin=" + environmentOptions.ApiOrigin);
        StartupTrace.Write("ServiceCollection begin.");
        var services = new ServiceCollection();

        services.AddLogging(logging =>
        {
            // Only the debug output provider remains, so ILogger messages go to the attached
            // debugger's output.
            logging.ClearProviders();
            logging.AddDebug();
        });

        services.AddLorrevexApplication();
        // Infrastructure receives the already merged options object rather than reading
        // configuration itself.
        services.AddLorrevexInfrastructure(environmentOptions);
        services.AddSingleton<IAudioCaptureService, WindowsAudioCaptureService>();
        // Every window, service, view model and page is a singleton and lives as long as the
        // provider.
        services.AddSingleton<MainWindow>();
        services.AddSingleton<WindowsMeetingWindowScanner>();
        services.AddSingleton<WindowsMeetingAudioScanner>();
        services.AddSingleton<MeetingDetectionCoordinator>();
        services.AddSingleton<NativeTrayIconService>();
        services.AddSingleton<ForegroundWindowDetector>();
        services.AddSingleton<MicrophoneDeviceService>();
        services.AddSingleton<MiniWindowService>();
        services.AddSingleton<ProtocolActivationService>();
        services.AddSingleton<AppSettingsService>();
        services.AddSingleton<AppVersionService>();
        services.AddSingleton<AppUpdateService>();
        services.AddSingleton<FocusModeService>();
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<StartPage>();
        services.AddSingleton<DiagnosticsPage>();
        services.AddSingleton<LoginPage>();
        services.AddSingleton<SettingsPage>();
        services.AddSingleton<ShellPage>();

        StartupTrace.Write("ServiceCollection completed.");
        StartupTrace.Write("BuildServiceProvider begin.");
        var serviceProvider = services.BuildServiceProvider();
        StartupTrace.Write("BuildServiceProvider completed.");
        return serviceProvider;
    }

    /// <summary>
    /// Builds options in layers: the base appsettings.json, then the profile file, whose keys
    /// overwrite the base. For example, ApiOrigin in both files ends with the profile file's value.
    /// Profile is assigned afterwards so no file can override it, and ApplyDefaults runs last on
    /// the merged result.
    /// </summary>
    private static LorrevexEnvironmentOptions LoadEnvironmentOptions(AppEnvironment profile)
    {
        var options = new LorrevexEnvironmentOptions();

        ApplyEnvironmentSettings(
            Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            options);

        ApplyEnvironmentSettings(
            Path.Combine(
                AppContext.BaseDirectory,
                $"appsettings.{EnvironmentProfileResolver.ToFileSuffix(profile)}.json"),
            options);

        options.Profile = profile;
        options.ApplyDefaults();

        return options;
    }

    /// <summary>
    /// Returns without change if the file or its section is missing, and copies only the listed
    /// keys. Unknown keys are ignored, and a key that is absent or JSON null keeps the value
    /// already held. A non-string value makes GetString throw, and malformed JSON makes Parse
    /// throw; either failure stops service creation.
    /// </summary>
    private static void ApplyEnvironmentSettings(string path, LorrevexEnvironmentOptions options)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // The whole file is read into memory and parsed; using disposes the JsonDocument's pooled
        // buffers on return.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        if (!document.RootElement.TryGetProperty(LorrevexEnvironmentOptions.SectionName, out var environment))
        {
            return;
        }

        if (environment.TryGetProperty("ApplicationName", out var applicationName))
        {
            // If the base file sets ApplicationName and the profile file sets it to null, the base
            // value survives.
            options.ApplicationName = applicationName.GetString() ?? options.ApplicationName;
        }

        if (environment.TryGetProperty("ApiOrigin", out var apiOrigin))
        {
            options.ApiOrigin = apiOrigin.GetString() ?? options.ApiOrigin;
        }

        if (environment.TryGetProperty("DataRootPath", out var dataRootPath))
        {
            options.DataRootPath = dataRootPath.GetString() ?? options.DataRootPath;
        }

        if (environment.TryGetProperty("RecordingsDirectoryPath", out var recordingsDirectoryPath))
        {
            options.RecordingsDirectoryPath = recordingsDirectoryPath.GetString() ?? options.RecordingsDirectoryPath;
        }

        // Client ids are stored in a general form and per profile (Local, Dev, Prod); any choice
        // among them happens outside this file.
        if (environment.TryGetProperty("GoogleClientId", out var googleClientId))
        {
            options.GoogleClientId = googleClientId.GetString() ?? options.GoogleClientId;
        }

        if (environment.TryGetProperty("GoogleClientIdLocal", out var googleClientIdLocal))
        {
            options.GoogleClientIdLocal = googleClientIdLocal.GetString() ?? options.GoogleClientIdLocal;
        }

        if (environment.TryGetProperty("GoogleClientIdDev", out var googleClientIdDev))
        {
            options.GoogleClientIdDev = googleClientIdDev.GetString() ?? options.GoogleClientIdDev;
        }

        if (environment.TryGetProperty("GoogleClientIdProd", out var googleClientIdProd))
        {
            options.GoogleClientIdProd = googleClientIdProd.GetString() ?? options.GoogleClientIdProd;
        }

        if (environment.TryGetProperty("MicrosoftClientId", out var microsoftClientId))
        {
            options.MicrosoftClientId = microsoftClientId.GetString() ?? options.MicrosoftClientId;
        }

        if (environment.TryGetProperty("MicrosoftClientIdLocal", out var microsoftClientIdLocal))
        {
            options.MicrosoftClientIdLocal = microsoftClientIdLocal.GetString() ?? options.MicrosoftClientIdLocal;
        }

        if (environment.TryGetProperty("MicrosoftClientIdDev", out var microsoftClientIdDev))
        {
            options.MicrosoftClientIdDev = microsoftClientIdDev.GetString() ?? options.MicrosoftClientIdDev;
        }

        if (environment.TryGetProperty("MicrosoftClientIdProd", out var microsoftClientIdProd))
        {
            options.MicrosoftClientIdProd = microsoftClientIdProd.GetString() ?? options.MicrosoftClientIdProd;
        }

        // Redirect URIs are read like the other keys, with no check here that they are valid URIs.
        if (environment.TryGetProperty("MicrosoftRedirectUri", out var microsoftRedirectUri))
        {
            options.MicrosoftRedirectUri = microsoftRedirectUri.GetString() ?? options.MicrosoftRedirectUri;
        }

        if (environment.TryGetProperty("AppleClientId", out var appleClientId))
        {
            options.AppleClientId = appleClientId.GetString() ?? options.AppleClientId;
        }

        if (environment.TryGetProperty("AppleRedirectUri", out var appleRedirectUri))
        {
            options.AppleRedirectUri = appleRedirectUri.GetString() ?? options.AppleRedirectUri;
        }
    }
}
