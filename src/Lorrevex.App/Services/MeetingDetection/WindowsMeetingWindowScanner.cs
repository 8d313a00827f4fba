/*
 * Finds visible top-level windows whose process is a known meeting app and whose title looks like
 * a meeting. Scan enumerates every top-level window, and IsCandidateWindow filters each one by
 * visibility, ownership, size and title. For a window that passes, the process is matched to an
 * app and IsMeetingTitle checks the title against that app's phrases. A failure on one window
 * skips only that window, and enumeration continues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Lorrevex.App.Services.MeetingDetection;

internal sealed class WindowsMeetingWindowScanner
{
    /// <summary>
    /// A window smaller than 360 by 220 is rejected, so a 400 by 200 window fails on its height.
    /// </summary>
    private const int MinimumWidth = 360;
    private const int MinimumHeight = 220;

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr windowHandle);

    [DllImport("user32.dll", EntryPoint = "GetWindow")]
    private static extern IntPtr GetWindow(IntPtr windowHandle, GetWindowCommand command);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLength")]
    private static extern int GetWindowTextLength(IntPtr windowHandle);

    [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr windowHandle, StringBuilder text, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr windowHandle, out Rect rect);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out uint processId);

    public IReadOnlyList<MeetingWindowSignal> Scan()
    {
        var results = new List<MeetingWindowSignal>();
        // The callback returns true on every path, which tells EnumWindows to continue. Returning
        // false would stop the enumeration at that window.
        EnumWindows((windowHandle, _) =>
        {
            if (!IsCandidateWindow(windowHandle, out var processId, out var title))
            {
                return true;
            }

            try
            {
                // The process is disposed after each window, so a signal keeps only the process
                // id.
                using var process = Process.GetProcessById((int)processId);
                if (MeetingAppMatcher.TryMatch(process, out var app, out var appName) && IsMeetingTitle(app, title))
                {
                    results.Add(new MeetingWindowSignal(app, appName, process.Id, title));
                }
            }
            catch
            {
                // Process metadata can disappear while Windows is enumerating visible windows.
            }

            return true;
        }, IntPtr.Zero);

        return results;
    }

    private static bool IsCandidateWindow(IntPtr windowHandle, out uint processId, out string title)
    {
        processId = 0;
        title = string.Empty;

        // Owned windows, such as dialogs, are skipped so that only unowned top-level windows
        // count.
        if (!IsWindowVisible(windowHandle) ||
            GetWindow(windowHandle, GetWindowCommand.Owner) != IntPtr.Zero)
        {
            return false;
        }

        if (!GetWindowRect(windowHandle, out var rect) ||
            rect.Right - rect.Left < MinimumWidth ||
            rect.Bottom - rect.Top < MinimumHeight)
        {
            return false;
        }

        var length = GetWindowTextLength(windowHandle);
        if (length <= 0)
        {
            return false;
        }

        // The capacity leaves room for the terminating null, which GetWindowText counts within
        // maxCount. For example, a 12-character title needs a capacity of 13.
        var builder = new StringBuilder(length + 1);
        _ = GetWindowText(windowHandle, builder, builder.Capacity);
        title = builder.ToString().Trim();
        if (string.IsNullOrWhiteSpace(title) || IsIgnoredTitle(title))
        {
            return false;
        }

        _ = GetWindowThreadProcessId(windowHandle, out processId);
        // A process id of zero means the lookup failed, so the window is dropped.
        return processId != 0;
    }

    private static bool IsMeetingTitle(MeetingApp app, string title)
    {
        // The title is lowercased once so that the ordinal Contains checks match any casing. Zoom
        // and Webex also accept the word meeting when it stands alone as a word. Teams accepts
        // meeting or call anywhere as a substring.
        var value = title.ToLowerInvariant();
        return app switch
        {
            MeetingApp.Zoom =>
                value.Contains("zoom meeting", StringComparison.Ordinal) ||
                value.Contains("zoom webinar", StringComparison.Ordinal) ||
                value.Contains("webinar", StringComparison.Ordinal) ||
                value.Contains("waiting room", StringComparison.Ordinal) ||
                value.Contains("meeting id", StringComparison.Ordinal) ||
                ContainsWord(value, "meeting"),
            MeetingApp.Webex =>
                value.Contains("webex meeting", StringComparison.Ordinal) ||
                value.Contains("meeting information", StringComparison.Ordinal) ||
                value.Contains("meeting details", StringComparison.Ordinal) ||
                value.Contains("personal room", StringComparison.Ordinal) ||
                value.Contains("webex call", StringComparison.Ordinal) ||
                ContainsWord(value, "meeting"),
            MeetingApp.Teams =>
                value.Contains("microsoft teams meeting", StringComparison.Ordinal) ||
                value.Contains("teams meeting", StringComparison.Ordinal) ||
                value.Contains("meeting", StringComparison.Ordinal) ||
                value.Contains("call", StringComparison.Ordinal),
            _ => false
        };
    }

    private static bool IsIgnoredTitle(string title)
    {
        var value = title.Trim().ToLowerInvariant();
        // A title is rejected when, after lowercasing, it equals one of these names exactly, such
        // as Zoom Workplace. The final phrase is rejected wherever it appears in the title.
        return value is
            "webex" or
            "cisco webex" or
            "zoom" or
            "zoom workplace" or
            "set a status" or
            "messaging" or
            "meetings" ||
            value.Contains("search, meet and call", StringComparison.Ordinal);
    }

    /// <summary>
    /// Splits on spaces and punctuation and compares whole tokens. So "Meeting - Zoom" matches
    /// meeting, but "Meetings" does not.
    /// </summary>
    private static bool ContainsWord(string text, string word) =>
        text
            .Split(new[] { ' ', '\t', '\r', '\n', '-', '|', ':', ';', ',', '.', '(', ')', '[', ']' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(part => string.Equals(part, word, StringComparison.OrdinalIgnoreCase));

    private delegate bool EnumWindowsProc(IntPtr windowHandle, IntPtr lParam);

    private enum GetWindowCommand : uint
    {
        Owner = 4
    }

    /// <summary>
    /// The field order matches the native RECT that GetWindowRect fills.
    /// </summary>
    private readonly struct Rect
    {
        public readonly int Left;
        public readonly int Top;
        public readonly int Right;
        public readonly int Bottom;
    }
}
