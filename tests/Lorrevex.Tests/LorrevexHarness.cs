using Lorrevex.Application.Abstractions;
using Lorrevex.Application.DependencyInjection;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;
using Lorrevex.Infrastructure.DependencyInjection;
using Lorrevex.Infrastructure.Services;
using Lorrevex.StandIn;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrevex.Tests;

/// <summary>The stand-in server plus the services joined as App.xaml.cs CreateServices joins them.</summary>
internal sealed class LorrevexHarness : IAsyncDisposable
{
    public const string DemoEmail = "demo@lorrevex.local";
    public const string DemoPassword = "demo-password";
    public const string DesktopEmail = "desktop@lorrevex.local";

    private readonly List<ServiceProvider> _providers = [];

    private LorrevexHarness(LorrevexApiStandIn server)
    {
        Server = server;
    }

    public LorrevexApiStandIn Server { get; }

    public string DataRoot { get; } = Directory.CreateTempSubdirectory("lorrevex-tests-").FullName;

    public static async Task<LorrevexHarness> StartAsync() => new(await LorrevexApiStandIn.StartAsync());

    public async Task<ServiceProvider> CreateProviderAsync(DesktopSessionOrchestratorTiming? timing = null)
    {
        var options = new LorrevexEnvironmentOptions
        {
            Profile = AppEnvironment.Local,
            ApiOrigin = Server.BaseAddress.ToString(),
            DataRootPath = DataRoot
        };
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddLorrevexApplication();
        services.AddLorrevexInfrastructure(options);
        if (timing is not null)
        {
            services.AddSingleton(timing);
        }

        var provider = services.BuildServiceProvider();
        _providers.Add(provider);
        await provider.GetRequiredService<IDatabaseInitializer>().InitializeAsync();
        return provider;
    }

    public async Task<ServiceProvider> SignedInProviderAsync(DesktopSessionOrchestratorTiming? timing = null)
    {
        var provider = await CreateProviderAsync(timing);
        await provider.GetRequiredService<IAuthService>().SignInWithEmailPasswordAsync(DemoEmail, DemoPassword);
        return provider;
    }

    public static SessionRuntimeConfig RuntimeConfig(bool translation = true, bool recording = false) => new()
    {
        InputLanguage = "en",
        TranslationLanguage = "ru",
        TranslationEnabled = translation,
        RecordingEnabled = recording
    };

    public static async Task WaitUntilAsync(Func<bool> condition, int timeoutSeconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The awaited condition did not hold in time.");
            }

            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var provider in _providers)
        {
            await provider.DisposeAsync();
        }

        await Server.DisposeAsync();
        Directory.Delete(DataRoot, recursive: true);
    }
}
