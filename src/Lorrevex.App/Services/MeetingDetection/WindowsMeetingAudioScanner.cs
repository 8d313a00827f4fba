/*
 * Lists the meeting apps that are playing sound on the default playback device. Scan walks each
 * audio session and keeps those whose peak reaches the threshold. It then asks
 * TryResolveMeetingProcess to map each kept session's process to a known meeting app. An exception
 * anywhere ends the walk, and the signals gathered up to that point are returned.
 */
using System.Collections.Generic;
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace Lorrevex.App.Services.MeetingDetection;

internal sealed class WindowsMeetingAudioScanner
{
    /// <summary>
    /// The peak is on a 0 to 1 scale, so a session peaking at 0.005 is treated as silent and
    /// skipped.
    /// </summary>
    private const float ActivePeakThreshold = 0.01f;

    public IReadOnlyList<MeetingAudioSignal> Scan()
    {
        var signals = new List<MeetingAudioSignal>();

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessions = device.AudioSessionManager.Sessions;
            for (var index = 0; index < sessions.Count; index++)
            {
                using var session = sessions[index];
                var peak = session.AudioMeterInformation.MasterPeakValue;
                if (peak < ActivePeakThreshold)
                {
                    continue;
                }

                // The checked cast throws on a value above int.MaxValue. The outer catch absorbs
                // that exception, which ends the scan.
                var processId = checked((int)session.GetProcessID);
                if (processId <= 0)
                {
                    continue;
                }

                if (TryResolveMeetingProcess(processId, out var process, out var app, out var appName))
                {
                    using (process)
                    {
                        signals.Add(new MeetingAudioSignal(app, appName, process.Id, peak));
                    }
                }
            }
        }
        catch
        {
            // Audio session enumeration can fail during endpoint changes or app shutdown.
        }

        return signals;
    }

    /// <summary>
    /// On success the caller owns the returned process and must dispose it. On failure the process
    /// has already been disposed, and the out values carry no meaning.
    /// </summary>
    private static bool TryResolveMeetingProcess(
        int processId,
        out Process? process,
        out MeetingApp app,
        out string appName)
    {
        process = null;
        try
        {
            process = Process.GetProcessById(processId);
            if (MeetingAppMatcher.TryMatch(process, out app, out appName))
            {
                return true;
            }

            process.Dispose();
        }
        catch
        {
            // The session process may have exited between enumeration and lookup.
            process?.Dispose();
        }

        process = null;
        app = MeetingApp.Zoom;
        appName = string.Empty;
        return false;
    }
}
