/*
 * Gates echo cancellation on both the Windows version and the availability of the effect.
 */
namespace Lorrevex.Application.Services;

public static class WindowsEchoCancellationPolicy
{
    /// <summary>
    /// Windows 10 builds from 22540 pass, and any major version above 10 passes regardless of
    /// build; for example, 10.0.19045 fails.
    /// </summary>
    public const int MinimumWindowsBuild = 22_540;

    public static bool IsSupportedWindowsVersion(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);

        return version.Major > 10 ||
               version.Major == 10 && version.Build >= MinimumWindowsBuild;
    }

    public static bool ShouldEnable(Version version, bool effectAvailable)
    {
        return IsSupportedWindowsVersion(version) && effectAvailable;
    }
}
