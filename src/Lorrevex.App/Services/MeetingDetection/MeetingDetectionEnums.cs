namespace Lorrevex.App.Services.MeetingDetection;

/// <summary>
/// Which conferencing application a meeting belongs to.
/// </summary>
internal enum MeetingApp
{
    /// <summary>
    /// Numbers are set explicitly, so reordering members keeps each existing value unchanged.
    /// </summary>
    Zoom = 0,
    Webex = 1,
    Teams = 2
}


/// <summary>How a meeting's start or end was learned.</summary>
internal enum MeetingDetectionSource
{
    /// <summary>A meeting window appeared/disappeared.</summary>
    WindowSignal = 0,

    /// <summary>Remote audio output started/stopped.</summary>
    AudioOutput = 1
}


/// <summary>Which meeting prompt to show.</summary>
internal enum MeetingPromptKind
{
    /// <summary>
    /// Start is zero, the enum's default.
    /// </summary>
    Start = 0,
    End = 1
}
