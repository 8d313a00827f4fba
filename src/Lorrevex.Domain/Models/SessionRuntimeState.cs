/*
 * Immutable records that hold a live session's status texts, counters and timing, plus the
 * settings it runs with. Every property is init-only, so a changed state is built with a with
 * expression that copies the record, and holders of an older snapshot keep their values.
 */
namespace Lorrevex.Domain.Models;

public sealed record SessionOrchestratorState
{
    public bool IsBusy { get; init; }
    public bool IsActive { get; init; }
    public string? WorkspaceId { get; init; } = "workspace-12";
    public string MicrophoneLabel { get; init; } = "Звук компьютера";
    public string StatusText { get; init; } = "Готово к прослушиванию.";
    public string? ErrorText { get; init; }
    public string TranscriptStatusText { get; init; } = "Распознавание речи ещё не подключено.";
    public bool IsSttConnected { get; init; }
    public string AudioStatusText { get; init; } = "Захват звука не запущен.";
    public bool IsEchoCancellationEnabled { get; init; }
    public string? EchoCancellationStatusText { get; init; }
    public string LocalRecordingStatusText { get; init; } = "Локальная запись отключена.";
    public string? LocalRecordingPath { get; init; }
    public int CapturedAudioChunkCount { get; init; }
    public int SentAudioChunkCount { get; init; }
    public string TranslationStatusText { get; init; } = "Онлайн-перевод ещё не подключён.";
    public bool IsTranslationConnected { get; init; }
    public TimeSpan Elapsed { get; init; }
    /// <summary>
    /// Elapsed is a stored value, not computed from this start time, so both must be set together.
    /// </summary>
    public DateTimeOffset? ActiveSinceUtc { get; init; }
    public BillingSummary? BillingSummary { get; init; }
    public MeetingSession? Session { get; init; }
    /// <summary>
    /// This default turns translation on, unlike SessionRuntimeConfig's own default of false.
    /// </summary>
    public SessionRuntimeConfig RuntimeConfig { get; init; } = new()
    {
        TranslationEnabled = true,
        TranslationLanguage = "ru"
    };
}

/// <summary>
/// A bare new() gives input "en", target "ru", translation off and microphone start on.
/// </summary>
public sealed record SessionRuntimeConfig
{
    public string InputLanguage { get; init; } = "en";
    public string TranslationLanguage { get; init; } = "ru";
    public bool TranslationEnabled { get; init; }
    public bool StartWithMicrophone { get; init; } = true;
    public string MicrophoneDeviceId { get; init; } = string.Empty;
    public string MicrophoneDeviceName { get; init; } = string.Empty;
    public bool FocusMode { get; init; }
    public string Source { get; init; } = "screenAudio";
    public string FontScale { get; init; } = "md";
    public string Client { get; init; } = "windows";
    public bool RecordingEnabled { get; init; }
}
