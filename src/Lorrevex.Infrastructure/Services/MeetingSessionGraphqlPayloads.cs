/*
 * Data shapes for a GraphQL meeting-session exchange: a full session record with text, language
 * settings, flags and raw JSON fields; a page of records with a cursor; slim revision and deletion
 * results; and inputs for starting a session, with defaults. Timestamps are kept as strings, and
 * JSON fields as JsonElement, so their inner structure is not tied to a type. Every property is
 * init-only, so values are fixed once construction or object initialization ends.
 */
using System.Text.Json;

namespace Lorrevex.Infrastructure.Services;

internal sealed class GraphqlMeetingSessionPayload
{
    public string Id { get; init; } = string.Empty;
    public int Revision { get; init; }
    /// <summary>
    /// default! only silences the nullable warning; if nothing sets this property it stays null
    /// despite the non-nullable type, unlike Id, which falls back to an empty string.
    /// </summary>
    public string Status { get; init; } = default!;
    public string Title { get; init; } = default!;
    public string PreviewText { get; init; } = default!;
    public string ProcessedByApp { get; init; } = default!;
    public string StartedAt { get; init; } = default!;
    public string? EndedAt { get; init; }
    public int? DurationSeconds { get; init; }
    public string InputLanguage { get; init; } = default!;
    public string TranslationLanguage { get; init; } = default!;
    public bool TranslationEnabled { get; init; }
    public bool RecordingEnabled { get; init; }
    public string MicrophoneLabel { get; init; } = default!;
    public string TranscriptText { get; init; } = default!;
    /// <summary>
    /// An unset JsonElement has ValueKind Undefined, and most of its accessors throw on that value,
    /// so check ValueKind before reading this or the other JsonElement fields.
    /// </summary>
    public JsonElement TranscriptJson { get; init; } = default!;
    public string TranslationText { get; init; } = default!;
    public JsonElement TranslationJson { get; init; } = default!;
    public string SummaryText { get; init; } = default!;
    public string ProtocolText { get; init; } = default!;
    public string SuggestedAnswerText { get; init; } = default!;
    public int? WordCount { get; init; }
    public int? LineCount { get; init; }
    public bool HasSummary { get; init; }
    public bool HasProtocol { get; init; }
    public bool HasSuggestedAnswer { get; init; }
    public JsonElement SessionParams { get; init; } = default!;
    public string UpdatedAt { get; init; } = default!;
    public string? DeletedAt { get; init; }
}

internal sealed class GraphqlMeetingSessionConnectionPayload
{
    /// <summary>
    /// Like the strings above, Items is null rather than empty when it is never set.
    /// </summary>
    public IReadOnlyList<GraphqlMeetingSessionPayload> Items { get; init; } = default!;
    public string? NextCursor { get; init; }
}

internal sealed class GraphqlMeetingSessionRevisionPayload
{
    public string Id { get; init; } = string.Empty;
    public int Revision { get; init; }
}

internal sealed class GraphqlMeetingSessionDeletionPayload
{
    public string Id { get; init; } = string.Empty;
    public string Status { get; init; } = default!;
    public string? DeletedAt { get; init; }
    public int Revision { get; init; }
}

internal sealed class GraphqlStartMeetingSessionInput
{
    public string WorkspaceId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string StartedAt { get; init; } = string.Empty;
    /// <summary>
    /// These defaults apply only when an object initializer leaves the property out.
    /// </summary>
    public string InputLanguage { get; init; } = "en";
    public string TranslationLanguage { get; init; } = "ru";
    public bool TranslationEnabled { get; init; } = false;
    public bool RecordingEnabled { get; init; } = false;
    public string MicrophoneLabel { get; init; } = string.Empty;
    public string ProcessedByApp { get; init; } = "windows";
    /// <summary>
    /// Starts as a fresh params object carrying its own defaults, so it is non-null unless an
    /// initializer replaces it.
    /// </summary>
    public GraphqlSessionParamsInput SessionParams { get; init; } = new();
}

internal sealed class GraphqlSessionParamsInput
{
    /// <summary>
    /// Set independently of ProcessedByApp; changing one default leaves the other as it is.
    /// </summary>
    public string Client { get; init; } = "windows";
    public string FontScale { get; init; } = "md";
    public string Source { get; init; } = "screenAudio";
    public bool StartWithMicrophone { get; init; } = true;
    public bool FocusMode { get; init; } = false;
    public bool LiveTranslation { get; init; } = false;
}
