using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using WinRT.Interop;

namespace Lorrevex.App.Interop;

/// <summary>Makes a window behave as a modal dialog over its owner.</summary>
internal static class WindowModalInterop
{
    /// <summary>
    /// For a top-level window, GWLP_HWNDPARENT sets the owner rather than a parent. The dialog
    /// stays above the owner and is not a child window.
    /// </summary>
    private const int GwlpHwndParent = -8;
    private const int SwHide = 0;

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint windowHandle, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool EnableWindow(nint windowHandle, bool enable);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint windowHandle, int command);

    public static void ConfigureDialogWindow(Window dialog, Window owner, int width, int height)
    {
        var ownerHandle = WindowNative.GetWindowHandle(owner);
        SetWindowLongPtr(WindowNative.GetWindowHandle(dialog), GwlpHwndParent, ownerHandle);

        var dialogWindow = GetAppWindow(dialog);
        if (dialogWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMinimizable = false;
            presenter.IsMaximizable = false;
        }

        var ownerWindow = GetAppWindow(owner);
        dialogWindow.Resize(new SizeInt32(width, height));
        // Centred over the owner. Math.Max keeps a dialog larger than its owner from starting left
        // of or above it. For an owner of 800x600 at (100,50) and a 400x300 dialog, the dialog
        // goes to (300,200).
        dialogWindow.Move(new PointInt32(
            ownerWindow.Position.X + Math.Max(0, (ownerWindow.Size.Width - width) / 2),
            ownerWindow.Position.Y + Math.Max(0, (ownerWindow.Size.Height - height) / 2)));
    }

    /// <summary>
    /// Disabling the owner blocks its input while the dialog is open. The caller must enable it
    /// again or the owner stays unusable.
    /// </summary>
    public static void SetWindowEnabled(Window window, bool enabled)
    {
        EnableWindow(WindowNative.GetWindowHandle(window), enabled);
    }

    public static void HideWindow(Window window)
    {
        ShowWindow(WindowNative.GetWindowHandle(window), SwHide);
    }

    private static AppWindow GetAppWindow(Window window)
        => AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(window)));
}
