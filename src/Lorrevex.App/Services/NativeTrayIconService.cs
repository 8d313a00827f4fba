using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Lorrevex.App.Diagnostics;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;

namespace Lorrevex.App.Services;

/// <summary>
/// Provides status-rich tray interactions without losing the native tray icon behind a window wrapper.
/// </summary>
public sealed class NativeTrayIconService : IDisposable
{
    /// <summary>
    /// Message posted by the shell when tray icon events occur.
    /// </summary>
    private const int CallbackMessage = 0x8001;

    /// <summary>
    /// Null window message.
    /// </summary>
    private const int WindowMessageNull = 0x0000;

    /// <summary>
    /// Context-menu keyboard message.
    /// </summary>
    private const int WindowMessageContextMenu = 0x007b;

    /// <summary>
    /// Left-button double-click tray message.
    /// </summary>
    private const int WindowMessageLeftButtonDoubleClick = 0x0203;

    /// <summary>
    /// Right-button release tray message.
    /// </summary>
    private const int WindowMessageRightButtonUp = 0x0205;

    /// <summary>
    /// Keyboard activation message from the modern shell.
    /// </summary>
    private const int NotifyIconSelect = 0x0400;

    /// <summary>
    /// Secondary keyboard activation message from the shell.
    /// </summary>
    private const int NotifyIconKeySelect = 0x0401;

    /// <summary>
    /// Requests that popup menu selection is returned synchronously.
    /// </summary>
    private const uint TrackPopupMenuReturnCommand = 0x0100;

    /// <summary>
    /// Requests uses the right mouse button for menu tracking.
    /// </summary>
    private const uint TrackPopupMenuRightButton = 0x0002;

    /// <summary>
    /// Starts a normal menu item.
    /// </summary>
    private const uint MenuString = 0x0000;

    /// <summary>
    /// Starts a visual separator.
    /// </summary>
    private const uint MenuSeparator = 0x0800;

    /// <summary>
    /// Disables a menu item.
    /// </summary>
    private const uint MenuGrayed = 0x0001;

    /// <summary>
    /// Enables a normal menu item.
    /// </summary>
    private const uint MenuEnabled = 0x0000;

    /// <summary>
    /// Toggles listening.
    /// </summary>
    private const uint MenuStartStopCommand = 1001;

    /// <summary>
    /// Opens the main window.
    /// </summary>
    private const uint MenuOpenCommand = 1002;

    /// <summary>
    /// Quits the application.
    /// </summary>
    private const uint MenuQuitCommand = 1003;

    /// <summary>
    /// Uses the modern notification-area message contract.
    /// </summary>
    private const int NotifyIconVersion4 = 4;

    /// <summary>
    /// Adds the notification-area icon.
    /// </summary>
    private const uint NotifyIconAdd = 0;

    /// <summary>
    /// Updates tray icon metadata.
    /// </summary>
    private const uint NotifyIconModify = 1;

    /// <summary>
    /// Removes the notification-area icon.
    /// </summary>
    private const uint NotifyIconDelete = 2;

    /// <summary>
    /// Selects the notification icon message version.
    /// </summary>
    private const uint NotifyIconSetVersion = 4;

    /// <summary>
    /// Indicates that callback messages are populated.
    /// </summary>
    private const uint NotifyIconMessage = 0x00000001;

    /// <summary>
    /// Indicates that the icon is populated.
    /// </summary>
    private const uint NotifyIconIcon = 0x00000002;

    /// <summary>
    /// Indicates that the tooltip is populated.
    /// </summary>
    private const uint NotifyIconTip = 0x00000004;

    /// <summary>
    /// Indicates that balloon information is populated.
    /// </summary>
    private const uint NotifyIconInfo = 0x00000010;

    /// <summary>
    /// Uses the standard information icon for balloon notifications.
    /// </summary>
    private const uint NotifyIconInfoIcon = 0x00000001;

    /// <summary>
    /// Loads a standard icon image.
    /// </summary>
    private const int LoadImageIcon = 1;

    /// <summary>
    /// Loads an image from a file path.
    /// </summary>
    private const int LoadImageFromFile = 0x00000010;

    /// <summary>
    /// Requests platform-specified default dimensions.
    /// </summary>
    private const int LoadImageDefaultSize = 0x00000040;

    /// <summary>
    /// Provides session state and audio commands.
    /// </summary>
    private readonly ISessionOrchestrator _sessionOrchestrator;

    /// <summary>
    /// Provides localized menu text.
    /// </summary>
    private readonly AppSettingsService _settingsService;

    /// <summary>
    /// Keeps the native window-procedure delegate alive for the tray window lifetime.
    /// </summary>
    private readonly WindowProc _windowProc;

    /// <summary>
    /// Stores the registered window-class name.
    /// </summary>
    private readonly string _className;

    /// <summary>
    /// Stores the module instance handle.
    /// </summary>
    private readonly nint _instanceHandle;

    /// <summary>
    /// Stores the message-only window handle.
    /// </summary>
    private readonly nint _windowHandle;

    /// <summary>
    /// Stores the loaded tray icon handle.
    /// </summary>
    private readonly nint _iconHandle;

    /// <summary>
    /// Tracks whether the first-hide balloon was already shown for this process.
    /// </summary>
    private int _hiddenNotificationShown;

    /// <summary>
    /// Tracks whether this service has already released native resources.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Registers a native window class.
    /// </summary>
    /// <param name="windowClass"> Contains the managed window-class descriptor. </param>
    /// <returns> Returns the assigned class atom. </returns>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WindowClass windowClass);

    /// <summary>
    /// Creates a native window.
    /// </summary>
    /// <param name = "extendedStyle" > Contains the extended window style.</param>
    /// <param name = "className" > Contains the registered class name.</param>
    /// <param name = "windowName" > Contains the window title.</param>
    /// <param name = "style" > Contains the window style.</param>
    /// <param name = "x" > Contains the horizontal position.</param>
    /// <param name = "y" > Contains the vertical position.</param>
    /// <param name = "width" > Contains the window width.</param>
    /// <param name = "height" > Contains the window height.</param>
    /// <param name = "parentWindow" > Contains the parent handle.</param>
    /// <param name = "menu" > Contains the menu handle.</param>
    /// <param name = "instanceHandle" > Contains the module instance handle.</param>
    /// <param name = "parameter" > Contains the creation parameter.</param>
    /// <returns> Returns the created window handle. </returns>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(
        int extendedStyle,
        string className,
        string windowName,
        int style,
        int x,
        int y,
        int width,
        int height,
        nint parentWindow,
        nint menu,
        nint instanceHandle,
        nint parameter);

    /// <summary>
    /// Routes unhandled native window messages.
    /// </summary>
    /// <param name="windowHandle"> Contains the receiving window handle. </param>
    /// <param name="message"> Contains the Windows message identifier. </param>
    /// <param name="wParam"> Contains the message word parameter. </param>
    /// <param name="lParam"> Contains the message long parameter. </param>
    /// <returns> Returns the native message result. </returns>
    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint windowHandle, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Posts a native window message.
    /// </summary>
    /// <param name="windowHandle"> Contains the receiving window handle. </param>
    /// <param name="message"> Contains the Windows message identifier. </param>
    /// <param name="wParam"> Contains the message word parameter. </param>
    /// <param name="lParam"> Contains the message long parameter. </param>
    /// <returns> Returns whether the message was queued. </returns>
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint windowHandle, int message, nint wParam, nint lParam);

    /// <summary>
    /// Destroys the native helper window.
    /// </summary>
    /// <param name="windowHandle"> Contains the window handle to destroy. </param>
    /// <returns> Returns whether the window was destroyed. </returns>
    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint windowHandle);

    /// <summary>
    /// Loads the current module handle.
    /// </summary>
    /// <param name="moduleName"> Contains the module name, or null for this executable. </param>
    /// <returns> Returns the module instance handle. </returns>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    /// <summary>
    /// Loads a shared system icon.
    /// </summary>
    /// <param name="instanceHandle"> Contains the module instance handle. </param>
    /// <param name="iconName"> Contains the integer icon identifier. </param>
    /// <returns> Returns the icon handle. </returns>
    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint instanceHandle, nint iconName);

    /// <summary>
    /// Loads an icon resource or file image.
    /// </summary>
    /// <param name="instanceHandle"> Contains the module instance handle. </param>
    /// <param name="imageName"> Contains the image identifier or path. </param>
    /// <param name="type"> Contains the requested image type. </param>
    /// <param name="desiredWidth"> Contains the desired image width. </param>
    /// <param name="desiredHeight"> Contains the desired image height. </param>
    /// <param name="load"> Contains image loader flags. </param>
    /// <returns> Returns the image handle. </returns>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadImage(
        nint instanceHandle,
        string imageName,
        int type,
        int desiredWidth,
        int desiredHeight,
        int load);

    /// <summary>
    /// Destroys an icon handle.
    /// </summary>
    /// <param name="iconHandle"> Contains the icon handle to destroy. </param>
    /// <returns> Returns whether the icon was destroyed. </returns>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint iconHandle);

    /// <summary>
    /// Creates a native popup menu.
    /// </summary>
    /// <returns> Returns the popup menu handle. </returns>
    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    /// <summary>
    /// Adds an item to a native menu.
    /// </summary>
    /// <param name="menuHandle"> Contains the menu handle. </param>
    /// <param name="flags"> Contains menu item flags. </param>
    /// <param name="itemId"> Contains the command identifier. </param>
    /// <param name="itemText"> Contains the item text. </param>
    /// <returns> Returns whether the item was added. </returns>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menuHandle, uint flags, uint itemId, string itemText);

    /// <summary>
    /// Destroys a native menu.
    /// </summary>
    /// <param name="menuHandle"> Contains the menu handle. </param>
    /// <returns> Returns whether the menu was destroyed. </returns>
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menuHandle);

    /// <summary>
    /// Gets the current mouse cursor position.
    /// </summary>
    /// <param name="point"> Receives the cursor position. </param>
    /// <returns> Returns whether the position was read. </returns>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    /// <summary>
    /// Activates a native window.
    /// </summary>
    /// <param name="windowHandle"> Contains the window to activate. </param>
    /// <returns> Returns whether activation changed. </returns>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint windowHandle);

    /// <summary>
    /// Displays a popup menu.
    /// </summary>
    /// <param name="menuHandle"> Contains the menu handle. </param>
    /// <param name="flags"> Contains tracking flags. </param>
    /// <param name="x"> Contains the menu horizontal position. </param>
    /// <param name="y"> Contains the menu vertical position. </param>
    /// <param name="reserved"> Contains the reserved rectangle pointer. </param>
    /// <param name="windowHandle"> Contains the owner window. </param>
    /// <param name="rect"> Contains the optional exclusion rectangle. </param>
    /// <returns> Returns the selected command identifier. </returns>
    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenu(
        nint menuHandle,
        uint flags,
        int x,
        int y,
        int reserved,
        nint windowHandle,
        nint rect);

    /// <summary>
    /// Adds, updates, or removes a notification-area icon.
    /// </summary>
    /// <param name="message"> Contains the shell operation. </param>
    /// <param name="data"> Contains the notification-area descriptor. </param>
    /// <returns> Returns whether the shell call succeeded. </returns>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

    /// <summary>
    /// Creates the native tray icon service.
    /// </summary>
    /// <param name="sessionOrchestrator"> Contains the authoritative session service. </param>
    /// <param name="settingsService"> Contains locale-aware settings metadata. </param>
    public NativeTrayIconService(ISessionOrchestrator sessionOrchestrator, AppSettingsService settingsService)
    {
        // The window procedure is stored in a field before the class is registered, so the
        // marshaled callback stays reachable for as long as the window can receive messages.
        _sessionOrchestrator = sessionOrchestrator;
        _settingsService = settingsService;
        // Subscribing before the icon exists means early state changes reach ModifyIcon. The tray
        // icon is only created at the end of this constructor.
        _sessionOrchestrator.StateChanged += OnSessionStateChanged;
        _windowProc = HandleWindowMessage;
        _instanceHandle = GetModuleHandle(null);
        _className = RegisterMessageWindowClass(_windowProc, _instanceHandle);
        _windowHandle = CreateWindowEx(
            0,
            _className,
            "LorrevexTrayIcon",
            0,
            0,
            0,
            0,
            0,
            nint.Zero,
            nint.Zero,
            _instanceHandle,
            nint.Zero);
        _iconHandle = LoadTrayIcon();
        // Must run last, because the shell descriptor needs both the window handle and the icon
        // handle.
        AddIcon(_sessionOrchestrator.CurrentState);
    }

    /// <summary>
    /// Releases the native icon and helper window.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that a ModifyIcon queued on the dispatcher, or a later
        // ShowHiddenNotification, returns early instead of touching a deleted icon.
        _disposed = true;
        _sessionOrchestrator.StateChanged -= OnSessionStateChanged;
        // Delete identifies the icon only by window handle plus Id. The tooltip passed here has no
        // effect.
        var data = CreateNotifyIconData("ТОЛКИС");
        // Removes the icon before its owner window is destroyed. A tray icon whose process has
        // exited can linger in the notification area until the pointer passes over it.
        Shell_NotifyIcon(NotifyIconDelete, ref data);

        if (_iconHandle != nint.Zero)
        {
            DestroyIcon(_iconHandle);
        }

        if (_windowHandle != nint.Zero)
        {
            DestroyWindow(_windowHandle);
        }
    }

    /// <summary>
    /// Shows a one-time shell balloon after the window is hidden to the tray.
    /// </summary>
    public void ShowHiddenNotification()
    {
        // The exchange makes the balloon appear at most once per instance, even if two threads
        // call this together. The second caller sees 1 and returns.
        if (_disposed || Interlocked.Exchange(ref _hiddenNotificationShown, 1) != 0)
        {
            return;
        }

        var data = CreateNotifyIconData(BuildTooltip(_sessionOrchestrator.CurrentState));
        // Only the info flag is set, so the tooltip, icon and callback registered earlier stay
        // unchanged.
        data.Flags = NotifyIconInfo;
        data.InfoTitle = T("TrayHiddenTitle");
        data.Info = T("TrayHiddenMessage");
        // The same field holds either a timeout or a version. Here it holds a balloon timeout in
        // milliseconds, 5000 = 5 s.
        data.VersionOrTimeout = 5000;
        data.InfoFlags = NotifyIconInfoIcon;
        Shell_NotifyIcon(NotifyIconModify, ref data);
    }

    /// <summary>
    /// Adds the initial tray icon.
    /// </summary>
    /// <param name="state"> Contains the current session state. </param>
    private void AddIcon(SessionOrchestratorState state)
    {
        var data = CreateNotifyIconData(BuildTooltip(state));
        // Modify uses the same flag set as add. Clearing any of these bits would leave that part
        // of the icon untouched.
        data.Flags = NotifyIconMessage | NotifyIconIcon | NotifyIconTip;
        data.CallbackMessage = CallbackMessage;
        data.IconHandle = _iconHandle;
        Shell_NotifyIcon(NotifyIconAdd, ref data);
        // The version can only be set on an icon that already exists. Version 4 changes the
        // callback lParam layout that HandleWindowMessage decodes.
        data.VersionOrTimeout = NotifyIconVersion4;
        Shell_NotifyIcon(NotifyIconSetVersion, ref data);
    }

    /// <summary>
    /// Refreshes tray tooltip text from the latest session state.
    /// </summary>
    /// <param name="sender"> Contains the event source. </param>
    /// <param name="state"> Contains the latest session state. </param>
    private void OnSessionStateChanged(object? sender, SessionOrchestratorState state)
    {
        // With no main window there is no dispatcher, so the update runs on whatever thread raised
        // the event.
        var queue = App.MainWindowInstance?.DispatcherQueue;
        if (queue is not null && !queue.HasThreadAccess)
        {
            queue.TryEnqueue(() => ModifyIcon(state));
            return;
        }

        ModifyIcon(state);
    }

    /// <summary>
    /// Updates the existing tray icon tooltip.
    /// </summary>
    /// <param name="state"> Contains the latest session state. </param>
    private void ModifyIcon(SessionOrchestratorState state)
    {
        // Guards updates that were queued before Dispose ran.
        if (_disposed)
        {
            return;
        }

        var data = CreateNotifyIconData(BuildTooltip(state));
        data.Flags = NotifyIconMessage | NotifyIconIcon | NotifyIconTip;
        data.CallbackMessage = CallbackMessage;
        data.IconHandle = _iconHandle;
        Shell_NotifyIcon(NotifyIconModify, ref data);
    }

    /// <summary>
    /// Routes native window messages for the tray icon helper window.
    /// </summary>
    /// <param name="windowHandle"> Contains the receiving window handle. </param>
    /// <param name="message"> Contains the Windows message identifier. </param>
    /// <param name="wParam"> Contains the message word parameter. </param>
    /// <param name="lParam"> Contains the message long parameter. </param>
    /// <returns> Returns the native message result. </returns>
    private nint HandleWindowMessage(nint windowHandle, uint message, nint wParam, nint lParam)
    {
        if (message == CallbackMessage)
        {
            // Under version 4 the low word of lParam is the event and the high word is the icon
            // Id. For example, 0x00010205 masks to 0x0205, a right-button release.
            var trayMessage = lParam.ToInt32() & 0xffff;
            // Double-click, mouse select and keyboard select all open the window. Single clicks
            // and mouse moves fall through to DefWindowProc.
            if (trayMessage is WindowMessageLeftButtonDoubleClick or NotifyIconSelect or NotifyIconKeySelect)
            {
                ShowMainWindow();
                return nint.Zero;
            }

            if (trayMessage is WindowMessageContextMenu or WindowMessageRightButtonUp)
            {
                ShowContextMenu();
                return nint.Zero;
            }
        }

        // Every unhandled message, including unhandled tray events, gets default processing.
        return DefWindowProc(windowHandle, message, wParam, lParam);
    }

    /// <summary>
    /// Creates notification-area descriptor state.
    /// </summary>
    /// <param name="tooltip"> Contains the hover tooltip text. </param>
    /// <returns> Returns the initialized descriptor. </returns>
    private NotifyIconData CreateNotifyIconData(string tooltip)
    {
        return new NotifyIconData
        {
            Size = Marshal.SizeOf<NotifyIconData>(),
            WindowHandle = _windowHandle,
            Id = 1,
            Tip = tooltip
        };
    }

    /// <summary>
    /// Builds localized tray hover text.
    /// </summary>
    /// <param name="state"> Contains the current session state. </param>
    /// <returns> Returns the tooltip text. </returns>
    private string BuildTooltip(SessionOrchestratorState state)
    {
        // Busy takes priority over active, so a session that is starting or stopping shows the
        // preparing text.
        return state.IsBusy
            ? T("TrayPreparing")
            : T(state.IsActive ? "TrayListening" : "TrayReady");
    }

    /// <summary>
    /// Shows the native context menu at the current mouse position.
    /// </summary>
    private void ShowContextMenu()
    {
        var menuHandle = CreatePopupMenu();
        if (menuHandle == nint.Zero)
        {
            return;
        }

        try
        {
            var state = _sessionOrchestrator.CurrentState;
            AppendMenu(menuHandle, MenuString, MenuOpenCommand, T("TrayOpen"));
            AppendMenu(
                menuHandle,
                state.IsBusy ? MenuGrayed : MenuEnabled,
                MenuStartStopCommand,
                T(state.IsActive ? "StopListening" : "StartListening"));
            // A separator uses command id 0. TrackPopupMenu also returns 0 when the menu is
            // dismissed, and the switch has no case for 0.
            AppendMenu(menuHandle, MenuSeparator, MenuString, string.Empty);
            AppendMenu(menuHandle, MenuString, MenuQuitCommand, T("TrayQuit"));

            if (!GetCursorPos(out var point))
            {
                // If the cursor cannot be read, the menu opens at the top-left of the screen.
                point = new NativePoint(0, 0);
            }

            // The owner window must be in the foreground before tracking. Otherwise the menu does
            // not close when the user clicks elsewhere.
            SetForegroundWindow(_windowHandle);
            // Blocks until the menu closes. With return-command, the chosen id is returned instead
            // of being sent as WM_COMMAND.
            var command = TrackPopupMenu(
                menuHandle,
                TrackPopupMenuReturnCommand | TrackPopupMenuRightButton,
                point.X,
                point.Y,
                0,
                _windowHandle,
                nint.Zero);
            // Posting an empty message to the owner lets the menu dismiss properly if the tray is
            // clicked again.
            PostMessage(_windowHandle, WindowMessageNull, nint.Zero, nint.Zero);

            switch (command)
            {
                case MenuOpenCommand:
                    ShowMainWindow();
                    break;
                case MenuStartStopCommand:
                    _ = ToggleListeningAsync();
                    break;
                case MenuQuitCommand:
                    QuitApplication();
                    break;
            }
        }
        finally
        {
            // Runs even if a command handler throws, including after QuitApplication has already
            // disposed the service.
            DestroyMenu(menuHandle);
        }
    }

    /// <summary>
    /// Starts or stops listening from the tray context menu.
    /// </summary>
    private async Task ToggleListeningAsync()
    {
        var state = _sessionOrchestrator.CurrentState;
        // The state is read again because the menu may have been shown before a transition
        // started.
        if (state.IsBusy)
        {
            return;
        }

        if (state.IsActive)
        {
            StartupTrace.Write("NativeTrayIconService invoking StopAsync from tray menu.");
            await _sessionOrchestrator.StopAsync();
            return;
        }

        // The window is shown before starting, so it is visible while the start is still in
        // progress.
        ShowMainWindow();
        await _sessionOrchestrator.StartAsync(
            _settingsService.Format(
                "DesktopSessionTitle",
                DateTimeOffset.Now.ToString("MMM dd HH:mm", CultureInfo.CurrentCulture)),
            T("AudioSystemMicrophone"),
            CreateDefaultRuntimeConfig(),
            false);
    }

    /// <summary>
    /// Closes the host and releases tray resources.
    /// </summary>
    private void QuitApplication()
    {
        if (App.MainWindowInstance is MainWindow mainWindow)
        {
            // Called before Exit so the window is already allowed to close when shutdown reaches
            // it.
            mainWindow.AllowClose();
        }

        // Removes the tray icon before the process exits so it does not linger.
        Dispose();
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    /// <summary>
    /// Returns a localized value for the active locale.
    /// </summary>
    /// <param name="key"> Contains the localization key. </param>
    /// <returns> Returns the localized value. </returns>
    private string T(string key)
    {
        return _settingsService.Text(key);
    }

    /// <summary>
    /// Activates the main window.
    /// </summary>
    private static void ShowMainWindow()
    {
        if (App.MainWindowInstance is MainWindow mainWindow)
        {
            mainWindow.ShowFromTray();
            return;
        }

        // Fallback for a main window of another type. Does nothing if there is no main window.
        App.MainWindowInstance?.Activate();
    }

    /// <summary>
    /// Creates default screen-audio plus microphone runtime configuration.
    /// </summary>
    /// <returns> Returns the default runtime configuration. </returns>
    private static SessionRuntimeConfig CreateDefaultRuntimeConfig()
    {
        return new SessionRuntimeConfig
        {
            Client = "windows",
            InputLanguage = "en",
            Source = "screenAudio",
            StartWithMicrophone = true,
            RecordingEnabled = false,
            TranslationEnabled = true,
            TranslationLanguage = "ru"
        };
    }

    /// <summary>
    /// Registers the native helper window class.
    /// </summary>
    /// <param name="windowProc"> Contains the window-procedure delegate. </param>
    /// <param name="instanceHandle"> Contains the module instance handle. </param>
    /// <returns> Returns the registered class name. </returns>
    private static string RegisterMessageWindowClass(WindowProc windowProc, nint instanceHandle)
    {
        // The process id is appended to the name. For example, process 4242 registers
        // LorrevexTrayIconWindow4242.
        var className = $"LorrevexTrayIconWindow{Environment.ProcessId}";
        var windowClass = new WindowClass
        {
            Size = (uint)Marshal.SizeOf<WindowClass>(),
            WindowProc = windowProc,
            InstanceHandle = instanceHandle,
            ClassName = className
        };
        RegisterClassEx(ref windowClass);
        return className;
    }

    /// <summary>
    /// Loads the bundled tray icon, falling back to the default application icon.
    /// </summary>
    /// <returns> Returns the icon handle. </returns>
    private static nint LoadTrayIcon()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "tray-lorrevex.ico");
        if (!File.Exists(iconPath))
        {
            // Used when the bundled file is absent: a shared system icon from the stock
            // application icon identifier.
            return LoadIcon(nint.Zero, new nint(32512));
        }

        // Width and height of 0 with the default-size flag make the loader use the system icon
        // size rather than the image's own size.
        return LoadImage(
            nint.Zero,
            iconPath,
            LoadImageIcon,
            0,
            0,
            LoadImageFromFile | LoadImageDefaultSize);
    }

    /// <summary>
    /// Identifies a native window procedure.
    /// </summary>
    /// <param name="windowHandle"> Contains the receiving window handle. </param>
    /// <param name="message"> Contains the Windows message identifier. </param>
    /// <param name="wParam"> Contains the message word parameter. </param>
    /// <param name="lParam"> Contains the message long parameter. </param>
    /// <returns> Returns the native message result. </returns>
    private delegate nint WindowProc(nint windowHandle, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Contains popup coordinates from Win32.
    /// </summary>
    private struct NativePoint
    {
        /// <summary>
        /// Initializes a popup point.
        /// </summary>
        /// <param name="x"> Contains the horizontal point. </param>
        /// <param name="y"> Contains the vertical point. </param>
        public NativePoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Stores the horizontal point.
        /// </summary>
        public int X;

        /// <summary>
        /// Stores the vertical point.
        /// </summary>
        public int Y;
    }

    /// <summary>
    /// Contains the native notification-area descriptor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        /// <summary>
        /// Stores the native structure size in bytes.
        /// </summary>
        public int Size;

        /// <summary>
        /// Stores the hidden helper window handle.
        /// </summary>
        public nint WindowHandle;

        /// <summary>
        /// Stores the icon identifier.
        /// </summary>
        public uint Id;

        /// <summary>
        /// Stores descriptor field flags.
        /// </summary>
        public uint Flags;

        /// <summary>
        /// Stores the callback window message.
        /// </summary>
        public uint CallbackMessage;

        /// <summary>
        /// Stores the tray icon handle.
        /// </summary>
        public nint IconHandle;

        /// <summary>
        /// Stores tray hover text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;

        /// <summary>
        /// Stores icon state flags.
        /// </summary>
        public uint State;

        /// <summary>
        /// Stores state mask flags.
        /// </summary>
        public uint StateMask;

        /// <summary>
        /// Stores balloon notification body text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;

        /// <summary>
        /// Stores the balloon timeout or modern contract version.
        /// </summary>
        public uint VersionOrTimeout;

        /// <summary>
        /// Stores balloon notification title text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string InfoTitle;

        /// <summary>
        /// Stores balloon notification flags.
        /// </summary>
        public uint InfoFlags;

        /// <summary>
        /// Stores notification-area item GUID.
        /// </summary>
        public Guid ItemGuid;

        /// <summary>
        /// Stores an app-provided balloon icon handle.
        /// </summary>
        public nint BalloonIconHandle;
    }

    /// <summary>
    /// Contains the native window-class descriptor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        /// <summary>
        /// Stores the native structure size in bytes.
        /// </summary>
        public uint Size;

        /// <summary>
        /// Stores window-class style flags.
        /// </summary>
        public uint Style;

        /// <summary>
        /// Stores the native window-procedure delegate.
        /// </summary>
        public WindowProc WindowProc;

        /// <summary>
        /// Stores reserved class bytes.
        /// </summary>
        public int ClassExtra;

        /// <summary>
        /// Stores reserved per-window bytes.
        /// </summary>
        public int WindowExtra;

        /// <summary>
        /// Stores the module instance handle.
        /// </summary>
        public nint InstanceHandle;

        /// <summary>
        /// Stores the class icon handle.
        /// </summary>
        public nint IconHandle;

        /// <summary>
        /// Stores the class cursor handle.
        /// </summary>
        public nint CursorHandle;

        /// <summary>
        /// Stores the class background brush handle.
        /// </summary>
        public nint BackgroundBrushHandle;

        /// <summary>
        /// Stores the class menu name.
        /// </summary>
        public string MenuName;

        /// <summary>
        /// Stores the native class name.
        /// </summary>
        public string ClassName;

        /// <summary>
        /// Stores the small class icon handle.
        /// </summary>
        public nint SmallIconHandle;
    }
}
