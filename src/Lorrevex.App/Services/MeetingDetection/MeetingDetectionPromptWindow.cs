/*
 * Shows a small always-on-top prompt in the top-right corner of the primary work area that asks
 * whether to start or stop listening for a detected meeting. The constructor builds the content,
 * hooks Closed, then sizes and places the window. Every button goes through InvokeAndClose, which
 * sets _actionInvoked before it runs its callback and closes the window. A close that no button
 * caused runs the secondary callback once, unless CloseSilently set _suppressCloseAction first.
 * All labels come from the settings service's text lookup.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace Lorrevex.App.Services.MeetingDetection;

internal sealed class MeetingDetectionPromptWindow : Window
{
    /// <summary>
    /// Runs when the user chooses to start listening on the Start prompt, or to stop listening on
    /// the End prompt.
    /// </summary>
    private readonly Action _primaryAction;
    /// <summary>
    /// Runs when the prompt is declined: from the x button, from Keep listening on the End prompt,
    /// or from a close that no button caused.
    /// </summary>
    private readonly Action _secondaryAction;
    private readonly AppSettingsService _settingsService;
    /// <summary>
    /// Set by InvokeAndClose so that the Closed handler does not run a second callback after a
    /// button has already run one.
    /// </summary>
    private bool _actionInvoked;
    private bool _suppressCloseAction;

    /// <summary>
    /// Used only for the work-area query in GetPrimaryWorkArea, which fills rect.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, out NativeRect rect, uint flags);

    public MeetingDetectionPromptWindow(
        MeetingPromptKind kind,
        DetectedMeeting meeting,
        AppSettingsService settingsService,
        Action primaryAction,
        Action secondaryAction)
    {
        _primaryAction = primaryAction;
        _secondaryAction = secondaryAction;
        _settingsService = settingsService;

        Title = T(kind == MeetingPromptKind.Start ? "MeetingDetected" : "MeetingEnded");
        ExtendsContentIntoTitleBar = true;
        Content = BuildContent(kind, meeting);
        // Handles closes that did not come through a button. The secondary callback runs only when
        // both flags are still false.
        Closed += (_, _) =>
        {
            if (!_actionInvoked && !_suppressCloseAction)
            {
                _secondaryAction();
            }
        };
        // The End prompt, which holds one more button, gets 650 by 136 instead of 620 by 126.
        ConfigureWindow(kind == MeetingPromptKind.Start ? 620 : 650, kind == MeetingPromptKind.Start ? 126 : 136);
    }

    private UIElement BuildContent(MeetingPromptKind kind, DetectedMeeting meeting)
    {
        var root = new Grid
        {
            Padding = new Thickness(18, 14, 14, 14),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 218, 225, 233)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        // Column 0 takes the remaining width for the text, and column 1 sizes itself to the
        // buttons.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = T(kind == MeetingPromptKind.Start ? "MeetingDetected" : "MeetingEnded");
        // A Start prompt picks its body text by whether the meeting app is already producing
        // audio. An End prompt always uses the same message.
        var body = kind == MeetingPromptKind.Start
            ? T(meeting.IsAudioOutputActive ? "MeetingAudioActive" : "MeetingCanStart")
            : T("MeetingStillListening");

        var copy = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        copy.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 24, 35, 48))
        });
        copy.Children.Add(new TextBlock
        {
            Text = meeting.AppName,
            FontSize = 13,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 74, 86, 101))
        });
        copy.Children.Add(new TextBlock
        {
            Text = body,
            FontSize = 12,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 104, 116, 130))
        });
        Grid.SetColumn(copy, 0);
        root.Children.Add(copy);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0)
        };

        // Only the End prompt gets a separate Keep listening button. That button and the x button
        // both run the secondary callback, so on the Start prompt the x button is the only way to
        // decline.
        if (kind == MeetingPromptKind.End)
        {
            actions.Children.Add(BuildButton(T("KeepListening"), false, () => InvokeAndClose(_secondaryAction)));
        }

        // isPrimary is true only for Start, so Start listening is drawn as a filled, highlighted
        // button while Stop listening keeps the neutral style.
        actions.Children.Add(BuildButton(T(kind == MeetingPromptKind.Start ? "StartListening" : "StopListening"), kind == MeetingPromptKind.Start, () => InvokeAndClose(_primaryAction)));
        actions.Children.Add(BuildIconButton(() => InvokeAndClose(_secondaryAction)));
        Grid.SetColumn(actions, 1);
        root.Children.Add(actions);

        return root;
    }

    private static Button BuildButton(string text, bool isPrimary, Action click)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = isPrimary ? 126 : 112,
            Padding = new Thickness(12, 8, 12, 8),
            Background = new SolidColorBrush(isPrimary ? ColorHelper.FromArgb(255, 38, 181, 103) : ColorHelper.FromArgb(255, 241, 244, 247)),
            Foreground = new SolidColorBrush(isPrimary ? Microsoft.UI.Colors.White : ColorHelper.FromArgb(255, 44, 57, 72)),
            BorderThickness = new Thickness(0)
        };
        button.Click += (_, _) => click();
        return button;
    }

    private static Button BuildIconButton(Action click)
    {
        var button = new Button
        {
            Content = "x",
            Width = 34,
            Height = 34,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(ColorHelper.FromArgb(255, 241, 244, 247)),
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 74, 86, 101)),
            BorderThickness = new Thickness(0)
        };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The flag must be set before Close, because Close raises Closed and the handler reads the
    /// flag. Without it, the secondary callback would also run after a button click.
    /// </summary>
    private void InvokeAndClose(Action action)
    {
        _actionInvoked = true;
        action();
        Close();
    }

    /// <summary>
    /// Lets a caller take the prompt down itself without running either callback.
    /// </summary>
    public void CloseSilently()
    {
        _suppressCloseAction = true;
        Close();
    }

    private string T(string key) => _settingsService.Text(key);

    private void ConfigureWindow(int width, int height)
    {
        // The native handle is used to reach the AppWindow, which sets the size, the presenter
        // options and the position.
        var windowId = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
        var appWindow = AppWindow.GetFromWindowId(windowId);
        appWindow.Resize(new SizeInt32(width, height));

        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            presenter.IsResizable = false;
            // Removes the system border and title bar, so the rounded Grid is the only visible
            // frame. Because IsResizable is false, the size stays fixed.
            presenter.SetBorderAndTitleBar(false, false);
        }

        var workArea = GetPrimaryWorkArea();
        // Places the window 24 pixels left of the work area's right edge and 18 pixels below its
        // top. For a work area from 0,0 to 1920,1040 and a width of 620, the window lands at
        // 1276,18.
        appWindow.Move(new PointInt32(workArea.Right - width - 24, workArea.Top + 18));
    }

    private static WorkArea GetPrimaryWorkArea()
    {
        // Asks for the primary monitor's work area, which is the screen minus the taskbar.
        const uint spiGetWorkArea = 0x0030;
        if (SystemParametersInfo(spiGetWorkArea, 0, out var rect, 0))
        {
            return new WorkArea(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }

        // If the query fails, a fixed 1280 by 720 area is used, so the prompt still appears near
        // the top-right of that rectangle.
        return new WorkArea(0, 0, 1280, 720);
    }

    private sealed record WorkArea(int Left, int Top, int Right, int Bottom);

    /// <summary>
    /// The field order matches the native RECT layout that the call writes into, so reordering the
    /// fields would swap coordinates.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
