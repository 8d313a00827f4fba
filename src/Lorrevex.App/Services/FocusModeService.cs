/*
 * Holds the focus-mode layout state and raises StateChanged after each change. Entering or leaving
 * focus mode collapses both the side rail and the top bar. The rail and bar toggles work only
 * while focus mode is on and are ignored otherwise.
 */
using System;

namespace Lorrevex.App.Services;

public sealed class FocusModeService
{
    public event EventHandler? StateChanged;

    public bool IsFocusMode
    {
        get;
        private set;
    }

    public bool IsSideRailExpanded
    {
        get;
        private set;
    }

    public bool IsTopBarExpanded
    {
        get;
        private set;
    }

    /// <summary>
    /// Asking for the mode already in effect does nothing, so any expanded panels stay open.
    /// </summary>
    public void SetFocusMode(bool enabled)
    {
        if (IsFocusMode == enabled)
        {
            return;
        }

        IsFocusMode = enabled;
        IsSideRailExpanded = false;
        IsTopBarExpanded = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleFocusMode()
    {
        SetFocusMode(!IsFocusMode);
    }

    public void ToggleSideRail()
    {
        if (!IsFocusMode)
        {
            return;
        }

        IsSideRailExpanded = !IsSideRailExpanded;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ToggleTopBar()
    {
        if (!IsFocusMode)
        {
            return;
        }

        IsTopBarExpanded = !IsTopBarExpanded;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
