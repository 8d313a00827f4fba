/*
 * Wraps a Velopack UpdateManager pointed at a fixed feed and drives a small status machine: check,
 * then download, then restart to apply. Every step reports through SetStatus, which raises
 * StatusChanged only when the status actually changes. Download percentages are clamped to 0..100
 * and published through DownloadProgressChanged. Failures are caught and reported as Unavailable
 * or Failed rather than thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;

namespace Lorrevex.App.Services;

public sealed class AppUpdateService
{
    private const string UpdateSourceUrl = "https://updates.lorrevex.example/windows";

    private readonly UpdateManager _updateManager = new(UpdateSourceUrl);
    private UpdateInfo? _availableUpdate;
    private bool _hasChecked;

    public event EventHandler<AppUpdateStatus>? StatusChanged;

    public event Action<int>? DownloadProgressChanged;

    public AppUpdateStatus CurrentStatus { get; private set; }

    public bool HasChecked => _hasChecked;

    public int DownloadProgress { get; private set; }

    public string? AvailableVersion => _availableUpdate?.TargetFullRelease.Version.ToNormalizedString();

    public async Task<AppUpdateStatus> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // While a check, download or restart is under way, or once a download has finished, a call
        // returns the current status without starting anything.
        if (CurrentStatus is AppUpdateStatus.Checking or AppUpdateStatus.Downloading or AppUpdateStatus.ReadyToRestart or AppUpdateStatus.Restarting)
        {
            return CurrentStatus;
        }

        _hasChecked = true;
        SetStatus(AppUpdateStatus.Checking);

        try
        {
            // WaitAsync only stops the waiting: cancellation throws into the catch and reports
            // Unavailable. A null result means no newer release.
            _availableUpdate = await _updateManager.CheckForUpdatesAsync().WaitAsync(cancellationToken);
            return SetStatus(_availableUpdate == null ? AppUpdateStatus.NoUpdate : AppUpdateStatus.UpdateAvailable);
        }
        catch
        {
            _availableUpdate = null;
            return SetStatus(AppUpdateStatus.Unavailable);
        }
    }

    public async Task<AppUpdateStatus> DownloadUpdateAsync(CancellationToken cancellationToken = default)
    {
        var update = _availableUpdate;
        if (update == null)
        {
            // With nothing cached, a check runs first, and the download proceeds only if that
            // check finds an update.
            var status = await CheckForUpdatesAsync(cancellationToken);
            if (status != AppUpdateStatus.UpdateAvailable || _availableUpdate == null)
            {
                return status;
            }

            update = _availableUpdate;
        }

        try
        {
            // Reset before entering Downloading so listeners don't show a percentage left over
            // from an earlier attempt.
            SetDownloadProgress(0);
            SetStatus(AppUpdateStatus.Downloading);
            await _updateManager.DownloadUpdatesAsync(update, SetDownloadProgress, cancellationToken);
            SetDownloadProgress(100);
            return SetStatus(AppUpdateStatus.ReadyToRestart);
        }
        catch
        {
            return SetStatus(AppUpdateStatus.Failed);
        }
    }

    public AppUpdateStatus RestartToApplyUpdate()
    {
        // Proceeds only after a completed download; otherwise the status comes back unchanged.
        if (_availableUpdate == null || CurrentStatus != AppUpdateStatus.ReadyToRestart)
        {
            return CurrentStatus;
        }

        try
        {
            SetStatus(AppUpdateStatus.Restarting);
            _updateManager.ApplyUpdatesAndRestart(_availableUpdate.TargetFullRelease);
            return CurrentStatus;
        }
        catch
        {
            return SetStatus(AppUpdateStatus.Failed);
        }
    }

    private void SetDownloadProgress(int progress)
    {
        var normalized = Math.Clamp(progress, 0, 100);
        if (DownloadProgress == normalized)
        {
            return;
        }

        DownloadProgress = normalized;
        DownloadProgressChanged?.Invoke(normalized);
    }

    private AppUpdateStatus SetStatus(AppUpdateStatus status)
    {
        if (CurrentStatus == status)
        {
            return status;
        }

        CurrentStatus = status;
        StatusChanged?.Invoke(this, status);
        return status;
    }
}
