/*
 * Reports the app version two ways. DisplayVersion takes the informational version with any
 * "+metadata" suffix cut off, so "2.1.0+abc" gives "2.1.0". TechnicalVersion takes the first three
 * assembly version parts. Both fall back to a fixed constant.
 */
using System.Reflection;

namespace Lorrevex.App.Services;

public sealed class AppVersionService
{
    private const string FallbackDisplayVersion = "1.0.3";

    public string DisplayVersion =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
        is { } informationalVersion && !string.IsNullOrWhiteSpace(informationalVersion)
            ? informationalVersion.Split('+')[0]
            : FallbackDisplayVersion;

    public string TechnicalVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? FallbackDisplayVersion;
}
