/*
 * Names the stages an application update can be in, plus unavailable and failed outcomes.
 */
namespace Lorrevex.App.Services
{
    public enum AppUpdateStatus
    {
        Idle,
        Checking,
        NoUpdate,
        UpdateAvailable,
        Downloading,
        ReadyToRestart,
        Restarting,
        Unavailable,
        Failed
    }
}
