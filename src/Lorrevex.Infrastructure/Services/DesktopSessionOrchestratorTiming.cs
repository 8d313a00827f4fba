/*
 * Holds a group of delays, intervals and timeouts as init-only TimeSpan values, so one object
 * carries them all and a with-expression can produce a copy that overrides only some of them.
 */
namespace Lorrevex.Infrastructure.Services;

internal sealed record DesktopSessionOrchestratorTiming
{
    /// <summary>
    /// One shared instance, built once, with every property left at its initializer.
    /// </summary>
    public static DesktopSessionOrchestratorTiming Default { get; } = new();

    public TimeSpan AutosaveActiveDelay { get; init; } = TimeSpan.FromMilliseconds(1800);
    public TimeSpan AutosaveIdleDelay { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan PeriodicAutosaveInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan BillingHeartbeatInterval { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan TranslationDraftFlushInterval { get; init; } = TimeSpan.FromMilliseconds(300);
    public TimeSpan StartupNetworkTimeout { get; init; } = TimeSpan.FromSeconds(12);
    public TimeSpan LiveSocketConnectTimeout { get; init; } = TimeSpan.FromSeconds(8);
    public TimeSpan TranslationPingInterval { get; init; } = TimeSpan.FromSeconds(20);
}
