/*
 * Decides whether the mini window shows: every flag must allow it, and the main window must be
 * hidden or minimized. For example, a main window that is visible and minimized still lets it
 * show.
 */
namespace Lorrevex.Application.Services;

public static class MiniWindowVisibilityPolicy
{
    public static bool ShouldShow(
        bool enabled,
        bool sessionActive,
        bool hasSession,
        bool authenticated,
        bool userSuppressed,
        bool mainWindowVisible,
        bool mainWindowMinimized)
    {
        return enabled &&
               sessionActive &&
               hasSession &&
               authenticated &&
               !userSuppressed &&
               (!mainWindowVisible || mainWindowMinimized);
    }
}
