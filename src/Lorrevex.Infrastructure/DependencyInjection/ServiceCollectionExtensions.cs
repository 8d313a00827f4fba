/*
 * Registers the client's infrastructure services with the dependency-injection container. The two
 * overloads differ only in where LorrevexEnvironmentOptions comes from: an instance the caller has
 * already built, which gets its defaults applied immediately, or a configuration section that is
 * bound when first read, with the given profile forced in. Both overloads register the same
 * singleton list, so a service added to one list is missing from the other setup unless it is
 * added there too. Concrete clients that also serve an interface are registered once, and the
 * interface forwards to that instance, so both lookups share one object.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Enums;
using Lorrevex.Infrastructure.Auth;
using Lorrevex.Infrastructure.Configuration;
using Lorrevex.Infrastructure.Persistence;
using Lorrevex.Infrastructure.Services;
using Lorrevex.Infrastructure.Transport;

namespace Lorrevex.Infrastructure.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Profile keeps whatever value the passed instance holds, because this overload does not set
    /// it.
    /// </summary>
    public static IServiceCollection AddLorrevexInfrastructure(this IServiceCollection services, LorrevexEnvironmentOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Defaults are applied before Options.Create wraps the instance, so consumers see filled
        // paths and URLs. The caller's own object is the one that gets mutated.
        options.ApplyDefaults();

        services.AddSingleton<IOptions<LorrevexEnvironmentOptions>>(Microsoft.Extensions.Options.Options.Create(options));
        // Lets services depend on LorrevexEnvironmentOptions directly. It resolves to the same
        // instance that IOptions holds.
        services.AddSingleton(sp => sp.GetRequiredService<IOptions<LorrevexEnvironmentOptions>>().Value);

        services.AddSingleton<IEnvironmentProfileResolver, EnvironmentProfileResolver>();
        services.AddSingleton<IDatabaseInitializer, SqliteDatabaseInitializer>();
        services.AddSingleton<PersistedCookieStore>();
        services.AddSingleton<PersistedAuthStateStore>();
        services.AddSingleton<NativeAuthService>();
        // This forwarding factory makes IAuthService resolve to the single NativeAuthService
        // singleton instead of creating a second instance.
        services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<NativeAuthService>());
        services.AddSingleton<LorrevexApiTransport>();
        services.AddSingleton<LorrevexGraphqlClient>();
        services.AddSingleton<AuthorizedWebSocketFactory>();
        services.AddSingleton<SttLiveSocketClient>();
        // The STT and translation socket clients use the same forwarding pattern, so each
        // interface shares the concrete client's state.
        services.AddSingleton<ISttStreamingService>(sp => sp.GetRequiredService<SttLiveSocketClient>());
        services.AddSingleton<TranslationLiveSocketClient>();
        services.AddSingleton<ITranslationStreamingService>(sp => sp.GetRequiredService<TranslationLiveSocketClient>());
        services.AddSingleton<IBillingService, ApiBillingService>();
        services.AddSingleton<IMeetingSessionService, ApiMeetingSessionService>();
        services.AddSingleton<IDraftPersistenceService, SqliteDraftPersistenceService>();
        services.AddSingleton<IAudioCaptureService, SilentAudioCaptureService>();
        services.AddSingleton<ILocalAudioRecordingService, WavLocalAudioRecordingService>();
        services.AddSingleton<ILocalRecordingCatalog, SqliteLocalRecordingCatalog>();
        services.AddSingleton<IAiDraftService, ApiAiDraftService>();
        services.AddSingleton<ISummaryGenerationService, SummaryGenerationService>();
        services.AddSingleton<ISessionOrchestrator, DesktopSessionOrchestrator>();

        return services;
    }

    /// <summary>
    /// Binding is lazy: PostConfigure runs when IOptions&lt;LorrevexEnvironmentOptions&gt;.Value is
    /// first read, after the section has been bound. The passed profile therefore overrides any
    /// Profile value in configuration.
    /// </summary>
    public static IServiceCollection AddLorrevexInfrastructure(this IServiceCollection services, IConfiguration configuration, AppEnvironment profile)
    {
        services.AddOptions<LorrevexEnvironmentOptions>()
            .Bind(configuration.GetSection(LorrevexEnvironmentOptions.SectionName))
            .PostConfigure(options =>
            {
                // Profile is assigned before ApplyDefaults because the default AppleRedirectUri
                // depends on the profile's web origin.
                options.Profile = profile;
                options.ApplyDefaults();
            });

        // Exposes the post-configured options as a plain singleton. It is the same object that
        // IOptions<LorrevexEnvironmentOptions>.Value returns.
        services.AddSingleton<LorrevexEnvironmentOptions>(sp => sp.GetRequiredService<IOptions<LorrevexEnvironmentOptions>>().Value);

        services.AddSingleton<IEnvironmentProfileResolver, EnvironmentProfileResolver>();
        services.AddSingleton<IDatabaseInitializer, SqliteDatabaseInitializer>();
        services.AddSingleton<PersistedCookieStore>();
        services.AddSingleton<PersistedAuthStateStore>();
        services.AddSingleton<NativeAuthService>();
        services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<NativeAuthService>());
        services.AddSingleton<LorrevexApiTransport>();
        services.AddSingleton<LorrevexGraphqlClient>();
        services.AddSingleton<AuthorizedWebSocketFactory>();
        services.AddSingleton<SttLiveSocketClient>();
        services.AddSingleton<ISttStreamingService>(sp => sp.GetRequiredService<SttLiveSocketClient>());
        services.AddSingleton<TranslationLiveSocketClient>();
        services.AddSingleton<ITranslationStreamingService>(sp => sp.GetRequiredService<TranslationLiveSocketClient>());
        services.AddSingleton<IBillingService, ApiBillingService>();
        services.AddSingleton<IMeetingSessionService, ApiMeetingSessionService>();
        services.AddSingleton<IDraftPersistenceService, SqliteDraftPersistenceService>();
        services.AddSingleton<IAudioCaptureService, SilentAudioCaptureService>();
        services.AddSingleton<ILocalAudioRecordingService, WavLocalAudioRecordingService>();
        services.AddSingleton<ILocalRecordingCatalog, SqliteLocalRecordingCatalog>();
        services.AddSingleton<IAiDraftService, ApiAiDraftService>();
        services.AddSingleton<ISummaryGenerationService, SummaryGenerationService>();
        services.AddSingleton<ISessionOrchestrator, DesktopSessionOrchestrator>();

        return services;
    }
}
