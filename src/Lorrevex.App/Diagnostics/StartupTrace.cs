using System.Diagnostics;
using System.Globalization;

namespace Lorrevex.App.Diagnostics;

/// <summary>
/// Appends timestamped start-up and UI flow lines to a trace file beside the app's logs, so a start that
/// fails before logging is configured can still be followed.
/// </summary>
internal static class StartupTrace
{
    private static readonly object Gate = new();
    private static readonly string TracePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lorrevex",
        "WindowsClient",
        "logs",
        "startup-trace.log");

    public static void Write(string message)
    {
        // Invariant culture with offset and managed thread id, so lines from different threads and
        // machines read the same way.
        var line = $"{DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)} [{Environment.CurrentManagedThreadId}] {message}";
        Debug.WriteLine(line);
        try
        {
            // The lock keeps concurrent writers in this process from interleaving lines. IO and
            // access errors are dropped so tracing never stops start-up.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TracePath)!);
                File.AppendAllText(TracePath, line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
