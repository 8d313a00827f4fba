using System.Runtime.InteropServices;

namespace Lorrevex.App.Services;

/// <summary>Tells whether another application fills the screen in the foreground (a full-screen meeting or presentation).</summary>
public sealed class ForegroundWindowDetector
{
    private const uint MonitorDefaultToNearest = 2;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    [DllImport("user32.dll")]
    private static extern nint GetDesktopWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint windowHandle, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint windowHandle, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint windowHandle, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitorHandle, ref MonitorInfo info);

    public bool IsFullScreenAppInForeground()
    {
        var windowHandle = GetForegroundWindow();
        if (windowHandle == 0 || windowHandle == GetShellWindow() || windowHandle == GetDesktopWindow())
        {
            return false;
        }

        GetWindowThreadProcessId(windowHandle, out var processId);
        if (processId == Environment.ProcessId || !GetWindowRect(windowHandle, out var windowRect))
        {
            return false;
        }

        var monitorInfo = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (!GetMonitorInfo(MonitorFromWindow(windowHandle, MonitorDefaultToNearest), ref monitorInfo))
        {
            return false;
        }

        var monitor = monitorInfo.Monitor;
        return windowRect.Left <= monitor.Left &&
               windowRect.Top <= monitor.Top &&
               windowRect.Right >= monitor.Right &&
               windowRect.Bottom >= monitor.Bottom;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect WorkArea;
        public uint Flags;
    }
}
