/*
 * Identifies which of three meeting apps a process belongs to. It lowercases the process name,
 * executable path, product name and company name into one string and searches it for fixed
 * substrings. Checks run in the order Zoom, Webex, Teams, so a string containing both "zoom" and
 * "teams" yields Zoom. Any property read that throws or returns null becomes an empty string, so
 * the match uses whatever could be read.
 */
using System.Diagnostics;

namespace Lorrevex.App.Services.MeetingDetection;

internal static class MeetingAppMatcher
{
    public static bool TryMatch(Process process, out MeetingApp app, out string appName)
    {
        var processName = SafeRead(() => process.ProcessName) ?? string.Empty;
        var fileName = SafeRead(() => process.MainModule?.FileName) ?? string.Empty;
        var productName = SafeRead(() => process.MainModule?.FileVersionInfo.ProductName) ?? string.Empty;
        var companyName = SafeRead(() => process.MainModule?.FileVersionInfo.CompanyName) ?? string.Empty;
        var haystack = $"{processName} {fileName} {productName} {companyName}".ToLowerInvariant();
        if (haystack.Contains("zoom", StringComparison.Ordinal))
        {
            app = MeetingApp.Zoom;
            appName = "Zoom";
            return true;
        }
        if (haystack.Contains("webex", StringComparison.Ordinal) || haystack.Contains("cisco", StringComparison.Ordinal))
        {
            app = MeetingApp.Webex;
            appName = "Cisco Webex";
            return true;
        }
        if (haystack.Contains("teams", StringComparison.Ordinal) || haystack.Contains("msteams", StringComparison.Ordinal))
        {
            app = MeetingApp.Teams;
            appName = "Microsoft Teams";
            return true;
        }
        // On no match the method returns false with app set to Zoom and an empty name, so callers
        // must check the return value.
        app = MeetingApp.Zoom;
        appName = string.Empty;
        return false;
    }

    private static T? SafeRead<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return default;
        }
    }
}
