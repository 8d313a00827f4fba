/*
 * Records carrying window and audio signals from the scanners and the meeting the coordinator
 * builds from them.
 */
namespace Lorrevex.App.Services.MeetingDetection;

internal sealed record DetectedMeeting(
    MeetingApp MeetingApp,
    string AppName,
    int ProcessId,
    string WindowTitle,
    bool IsAudioOutputActive,
    MeetingDetectionSource DetectionSource)
{
    /// <summary>
    /// Identifies a meeting by app and process, e.g. "Zoom:4120"; cooldowns and prompt matching are
    /// keyed on it.
    /// </summary>
    public string Key => $"{MeetingApp}:{ProcessId}";
}

internal sealed record MeetingWindowSignal(
    MeetingApp MeetingApp,
    string AppName,
    int ProcessId,
    string WindowTitle);

internal sealed record MeetingAudioSignal(
    MeetingApp MeetingApp,
    string AppName,
    int ProcessId,
    float PeakValue);
