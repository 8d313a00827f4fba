/*
 * Converts between the app's MeetingSession model and the GraphQL shapes used to start, update and
 * read back meeting sessions. Going out, CreateStartInput fills a typed input, while
 * CreateUpdateInput and CreateSummaryRecoveryInput fill dictionaries keyed by wire field names,
 * with transcript turns and translation revisions turned into lists of dictionaries. Coming back,
 * MapSession and MapPage rebuild sessions from payloads; they prefer the structured JSON arrays
 * and fall back to splitting plain text into lines when the arrays yield nothing. Blank values are
 * mostly replaced by fixed defaults, and the class holds no state, so its methods can be called in
 * any order.
 */
using System.Globalization;
using System.Text.Json;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;

namespace Lorrevex.Infrastructure.Services;

internal static class MeetingSessionGraphqlMapper
{
    /// <summary>
    /// Sent as the translation language whenever translation is disabled; when reading a response,
    /// NormalizeResponseTranslationLanguage treats this value, in any letter case, as meaning no
    /// language.
    /// </summary>
    private const string DisabledTranslationLanguage = "off";
    /// <summary>
    /// Used when a client name is blank. Summary recovery input always sends this value, whatever
    /// client the session was configured with.
    /// </summary>
    private const string DefaultClient = "windows";
    private const string DefaultSource = "screenAudio";
    private const string DefaultFontScale = "md";

    /// <summary>
    /// Throws on a blank workspace id, title or microphone label, and sends each of them trimmed.
    /// StartedAt comes from the local clock as an "O" round-trip string, not from the config. When
    /// translation is off, the language becomes "off" even if the config names one.
    /// </summary>
    public static GraphqlStartMeetingSessionInput CreateStartInput(string workspaceId, string title, string microphoneLabel, SessionRuntimeConfig runtimeConfig)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(microphoneLabel);
        ArgumentNullException.ThrowIfNull(runtimeConfig);

        return new GraphqlStartMeetingSessionInput
        {
            InputLanguage = NormalizeLanguage(runtimeConfig.InputLanguage, "en"),
            MicrophoneLabel = microphoneLabel.Trim(),
            ProcessedByApp = ResolveProcessedByApp(runtimeConfig.Client),
            RecordingEnabled = runtimeConfig.RecordingEnabled,
            SessionParams = CreateSessionParams(runtimeConfig),
            StartedAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            Title = title.Trim(),
            TranslationEnabled = runtimeConfig.TranslationEnabled,
            TranslationLanguage = BuildTranslationLanguage(runtimeConfig.TranslationEnabled, runtimeConfig.TranslationLanguage),
            WorkspaceId = workspaceId.Trim()
        };
    }

    /// <summary>
    /// Negative durations are clamped to 0, and a revision of 0 or less is sent as 1. For the
    /// translation language, the runtime config's value wins over the session's: config "" and
    /// session "de" sends "de" when translation is enabled, and "off" when it is disabled.
    /// </summary>
    public static Dictionary<string, object?> CreateUpdateInput(MeetingSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        var input = new Dictionary<string, object?>
        {
            ["durationSeconds"] = Math.Max(0, session.DurationSeconds),
            ["inputLanguage"] = NormalizeLanguage(session.InputLanguage, "en"),
            ["processedByApp"] = ResolveProcessedByApp(session.RuntimeConfig.Client),
            ["protocolText"] = NormalizeNullableText(session.ProtocolText),
            ["recordingEnabled"] = session.RuntimeConfig.RecordingEnabled,
            ["revision"] = session.Revision > 0 ? session.Revision : 1,
            ["sessionParams"] = CreateSessionParams(session.RuntimeConfig),
            ["status"] = FormatStatus(session.Status),
            ["suggestedAnswerText"] = NormalizeNullableText(session.SuggestedAnswerText),
            ["summaryText"] = NormalizeNullableText(session.SummaryText),
            ["transcriptJson"] = MapTranscriptTurns(session.Transcript),
            ["translationEnabled"] = session.TranslationEnabled,
            ["translationLanguage"] = BuildTranslationLanguage(session.TranslationEnabled, string.IsNullOrWhiteSpace(session.RuntimeConfig.TranslationLanguage) ? session.TranslationLanguage : session.RuntimeConfig.TranslationLanguage),
            ["translationJson"] = MapTranslationRevisions(session.Translations)
        };

        // endedAt is added only when known, so an unfinished session leaves the key out instead of
        // sending null.
        if (session.EndedAtUtc.HasValue)
        {
            input["endedAt"] = session.EndedAtUtc.Value.ToString("O", CultureInfo.InvariantCulture);
        }

        return input;
    }

    /// <summary>
    /// Throws on a blank summary. Unlike CreateUpdateInput, the revision is sent exactly as given.
    /// transcriptText is the turns joined in Sequence order, and previewText is its first 240
    /// characters. translationJson is null when there are no translations, while transcriptJson is
    /// always a list, which may be empty.
    /// </summary>
    public static Dictionary<string, object?> CreateSummaryRecoveryInput(MeetingSession session, string summaryText, int revision)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(summaryText);

        var transcriptText = JoinTranscriptText(session.Transcript);
        var translationText = JoinTranslationText(session.Translations);

        return new Dictionary<string, object?>
        {
            ["revision"] = revision,
            ["processedByApp"] = DefaultClient,
            ["contentSnapshot"] = true,
            ["previewText"] = CreatePreviewText(transcriptText),
            ["transcriptText"] = transcriptText,
            ["transcriptJson"] = MapTranscriptTurns(session.Transcript),
            ["translationText"] = NormalizeNullableText(translationText),
            ["translationJson"] = session.Translations.Count == 0 ? null : MapTranslationRevisions(session.Translations),
            ["summaryText"] = summaryText.Trim(),
            ["protocolText"] = NormalizeNullableText(session.ProtocolText),
            ["suggestedAnswerText"] = NormalizeNullableText(session.SuggestedAnswerText)
        };
    }

    /// <summary>
    /// Builds the runtime config first because InputLanguage falls back to it. Both read
    /// payload.InputLanguage, so the result is that value trimmed, or "en" when it is blank. A
    /// missing or unparseable start time becomes default(DateTimeOffset), and an unknown status
    /// becomes Draft.
    /// </summary>
    public static MeetingSession MapSession(GraphqlMeetingSessionPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        var updatedAtUtc = ParseDateTimeOffset(payload.UpdatedAt);
        var startedAtUtc = ParseDateTimeOffset(payload.StartedAt);
        // Turns and revisions that carry no updatedAt of their own take the payload's update time,
        // then its start time, then the current time.
        var transcript = MapTranscriptTurns(payload.TranscriptJson, payload.TranscriptText, updatedAtUtc ?? startedAtUtc);
        var translations = MapTranslationRevisions(payload.TranslationJson, payload.TranslationText, NormalizeLanguage(payload.TranslationLanguage, "ru"), updatedAtUtc ?? startedAtUtc);
        var runtimeConfig = MapRuntimeConfig(payload);

        return new MeetingSession
        {
            DurationSeconds = payload.DurationSeconds ?? 0,
            EndedAtUtc = ParseDateTimeOffset(payload.EndedAt),
            Id = string.IsNullOrWhiteSpace(payload.Id) ? string.Empty : payload.Id,
            InputLanguage = NormalizeLanguage(payload.InputLanguage, runtimeConfig.InputLanguage),
            HasProtocol = payload.HasProtocol,
            HasSuggestedAnswer = payload.HasSuggestedAnswer,
            HasSummary = payload.HasSummary,
            ProtocolText = NormalizeNullableText(payload.ProtocolText),
            PreviewText = NormalizeNullableText(payload.PreviewText),
            Revision = payload.Revision > 0 ? payload.Revision : 1,
            RuntimeConfig = runtimeConfig,
            StartedAtUtc = startedAtUtc ?? default,
            Status = ParseStatus(payload.Status),
            SuggestedAnswerText = NormalizeNullableText(payload.SuggestedAnswerText),
            SummaryText = NormalizeNullableText(payload.SummaryText),
            Title = string.IsNullOrWhiteSpace(payload.Title) ? "Untitled session" : payload.Title,
            Transcript = transcript,
            TranslationEnabled = payload.TranslationEnabled,
            TranslationLanguage = NormalizeResponseTranslationLanguage(payload.TranslationEnabled, payload.TranslationLanguage),
            Translations = translations,
            WordCount = payload.WordCount ?? 0
        };
    }

    /// <summary>
    /// A null payload yields a freshly constructed page. Null items become an empty list, and a
    /// blank cursor becomes null, so callers only need to test for null to detect the last page.
    /// </summary>
    public static CursorPage<MeetingSession> MapPage(GraphqlMeetingSessionConnectionPayload? payload)
    {
        if (payload is null)
        {
            return new CursorPage<MeetingSession>();
        }

        return new CursorPage<MeetingSession>
        {
            Items = (payload.Items ?? Array.Empty<GraphqlMeetingSessionPayload>()).Select(MapSession).ToArray(),
            NextCursor = string.IsNullOrWhiteSpace(payload.NextCursor) ? null : payload.NextCursor
        };
    }

    /// <summary>
    /// Shared by the start and update inputs. A blank font scale becomes "md", a blank source
    /// becomes "screenAudio", and LiveTranslation always mirrors TranslationEnabled.
    /// </summary>
    private static GraphqlSessionParamsInput CreateSessionParams(SessionRuntimeConfig runtimeConfig)
    {
        return new GraphqlSessionParamsInput
        {
            Client = ResolveProcessedByApp(runtimeConfig.Client),
            FocusMode = runtimeConfig.FocusMode,
            FontScale = string.IsNullOrWhiteSpace(runtimeConfig.FontScale) ? DefaultFontScale : runtimeConfig.FontScale,
            LiveTranslation = runtimeConfig.TranslationEnabled,
            Source = string.IsNullOrWhiteSpace(runtimeConfig.Source) ? DefaultSource : runtimeConfig.Source,
            StartWithMicrophone = runtimeConfig.StartWithMicrophone
        };
    }

    /// <summary>
    /// When sessionParams is not a JSON object, a default JsonElement is used instead. Its
    /// ValueKind is not Object, so every Read helper returns its fallback. A string value that is
    /// present, even an empty one, is taken as is, because ?? only replaces null.
    /// startWithMicrophone defaults to true and focusMode to false.
    /// </summary>
    private static SessionRuntimeConfig MapRuntimeConfig(GraphqlMeetingSessionPayload payload)
    {
        var sessionParams = payload.SessionParams.ValueKind == JsonValueKind.Object
            ? payload.SessionParams
            : default;
        var translationEnabled = payload.TranslationEnabled;
        var translationLanguage = BuildTranslationLanguage(translationEnabled, payload.TranslationLanguage);

        return new SessionRuntimeConfig
        {
            Client = ReadString(sessionParams, "client") ?? ResolveProcessedByApp(payload.ProcessedByApp),
            FocusMode = ReadBoolean(sessionParams, "focusMode"),
            FontScale = ReadString(sessionParams, "fontScale") ?? DefaultFontScale,
            InputLanguage = NormalizeLanguage(payload.InputLanguage, "en"),
            RecordingEnabled = payload.RecordingEnabled,
            Source = ReadString(sessionParams, "source") ?? DefaultSource,
            StartWithMicrophone = ReadBoolean(sessionParams, "startWithMicrophone", fallback: true),
            TranslationEnabled = translationEnabled,
            TranslationLanguage = translationLanguage
        };
    }

    /// <summary>
    /// Array items that are not objects, or that have blank text, are skipped. The text fallback
    /// runs only when the array produced no turns at all, so array and text turns are never mixed.
    /// </summary>
    private static IReadOnlyList<TranscriptTurn> MapTranscriptTurns(JsonElement transcriptJson, string? transcriptText, DateTimeOffset? fallbackUpdatedAtUtc)
    {
        var turns = new List<TranscriptTurn>();

        if (transcriptJson.ValueKind == JsonValueKind.Array)
        {
            var sequence = 0;

            foreach (var item in transcriptJson.EnumerateArray())
            {
                // The counter goes up before the skip checks, so the position-based sequence
                // matches the array index: for [5, {"text":"a"}], turn "a" gets Sequence 2 when it
                // has no "seq" or "sequence".
                sequence += 1;

                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var text = ReadString(item, "text");
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                turns.Add(new TranscriptTurn
                {
                    Confidence = ReadDouble(item, "confidence"),
                    DurationSeconds = ReadDouble(item, "durationSeconds") ?? 0,
                    IsFinal = ReadBoolean(item, "isFinal", fallback: true),
                    Sequence = ReadInt32(item, "seq") ?? ReadInt32(item, "sequence") ?? sequence,
                    StartSeconds = ReadDouble(item, "startSeconds") ?? ParseTimestampToSeconds(ReadString(item, "timestamp")) ?? 0,
                    Text = text,
                    UpdatedAtUtc = ParseDateTimeOffset(ReadString(item, "updatedAt")) ?? fallbackUpdatedAtUtc ?? DateTimeOffset.UtcNow
                });
            }
        }

        if (turns.Count > 0)
        {
            return turns;
        }

        // Each non-empty trimmed line becomes a final turn numbered from 1, with no timing or
        // confidence.
        return SplitTextLines(transcriptText)
            .Select((text, index) => new TranscriptTurn
            {
                IsFinal = true,
                Sequence = index + 1,
                Text = text,
                UpdatedAtUtc = fallbackUpdatedAtUtc ?? DateTimeOffset.UtcNow
            })
            .ToArray();
    }

    /// <summary>
    /// Works like the transcript mapping. Revision comes from "revision", then "seq", then the
    /// item's position; SourceSequence comes from "sourceSequence" or "sourceSeq" and is otherwise
    /// null. A blank per-item language takes defaultLanguage.
    /// </summary>
    private static IReadOnlyList<TranslationRevision> MapTranslationRevisions(JsonElement translationJson, string? translationText, string defaultLanguage, DateTimeOffset? fallbackUpdatedAtUtc)
    {
        var revisions = new List<TranslationRevision>();

        if (translationJson.ValueKind == JsonValueKind.Array)
        {
            var sequence = 0;

            foreach (var item in translationJson.EnumerateArray())
            {
                sequence += 1;

                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var text = ReadString(item, "text");
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                revisions.Add(new TranslationRevision
                {
                    Language = NormalizeLanguage(ReadString(item, "language"), defaultLanguage),
                    Revision = ReadInt32(item, "revision") ?? ReadInt32(item, "seq") ?? sequence,
                    SourceSequence = ReadInt32(item, "sourceSequence") ?? ReadInt32(item, "sourceSeq"),
                    Text = text,
                    UpdatedAtUtc = ParseDateTimeOffset(ReadString(item, "updatedAt")) ?? fallbackUpdatedAtUtc ?? DateTimeOffset.UtcNow
                });
            }
        }

        if (revisions.Count > 0)
        {
            return revisions;
        }

        return SplitTextLines(translationText)
            .Select((text, index) => new TranslationRevision
            {
                Language = NormalizeLanguage(defaultLanguage, "ru"),
                Revision = index + 1,
                Text = text,
                UpdatedAtUtc = fallbackUpdatedAtUtc ?? DateTimeOffset.UtcNow
            })
            .ToArray();
    }

    /// <summary>
    /// Uses the same keys the inbound parser reads first ("seq", "startSeconds", "updatedAt"), so
    /// turns survive a round trip. A default UpdatedAtUtc is sent as null.
    /// </summary>
    private static IReadOnlyList<object> MapTranscriptTurns(IReadOnlyList<TranscriptTurn> transcriptTurns)
    {
        return transcriptTurns
            .Select(turn => new Dictionary<string, object?>
            {
                ["confidence"] = turn.Confidence,
                ["durationSeconds"] = turn.DurationSeconds,
                ["isFinal"] = turn.IsFinal,
                ["seq"] = turn.Sequence,
                ["startSeconds"] = turn.StartSeconds,
                ["text"] = turn.Text,
                ["updatedAt"] = turn.UpdatedAtUtc == default ? null : turn.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture)
            })
            .ToArray();
    }

    /// <summary>
    /// Blank turns are dropped, and the rest are ordered by Sequence, trimmed and joined with
    /// Environment.NewLine. SplitTextLines accepts both "\r\n" and "\n", so the result can be split
    /// again.
    /// </summary>
    private static string JoinTranscriptText(IReadOnlyList<TranscriptTurn> transcriptTurns)
    {
        return string.Join(Environment.NewLine, transcriptTurns
            .Where(turn => !string.IsNullOrWhiteSpace(turn.Text))
            .OrderBy(turn => turn.Sequence)
            .Select(turn => turn.Text.Trim()));
    }

    /// <summary>
    /// Revisions without a SourceSequence sort last via int.MaxValue, with Revision as the
    /// tie-break. For example, (src 2, rev 1), (none, rev 1), (src 1, rev 3) orders as src 1, src
    /// 2, none.
    /// </summary>
    private static string JoinTranslationText(IReadOnlyList<TranslationRevision> translations)
    {
        return string.Join(Environment.NewLine, translations
            .Where(translation => !string.IsNullOrWhiteSpace(translation.Text))
            .OrderBy(translation => translation.SourceSequence ?? int.MaxValue)
            .ThenBy(translation => translation.Revision)
            .Select(translation => translation.Text.Trim()));
    }

    private static string CreatePreviewText(string transcriptText)
    {
        // Text that is longer than 240 characters is cut at 240 and has its trailing whitespace
        // trimmed, so the preview can be shorter than 240. Shorter text is returned untouched.
        return transcriptText.Length <= 240 ? transcriptText : transcriptText[..240].TrimEnd();
    }

    /// <summary>
    /// A blank language is sent as "ru", and a revision of 0 or less is sent as 1.
    /// </summary>
    private static IReadOnlyList<object> MapTranslationRevisions(IReadOnlyList<TranslationRevision> translations)
    {
        return translations
            .Select(translation => new Dictionary<string, object?>
            {
                ["language"] = NormalizeLanguage(translation.Language, "ru"),
                ["revision"] = translation.Revision > 0 ? translation.Revision : 1,
                ["sourceSequence"] = translation.SourceSequence,
                ["text"] = translation.Text,
                ["updatedAt"] = translation.UpdatedAtUtc == default ? null : translation.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture)
            })
            .ToArray();
    }

    private static string ResolveProcessedByApp(string? client)
    {
        return string.IsNullOrWhiteSpace(client) ? DefaultClient : client.Trim();
    }

    /// <summary>
    /// When enabled, returns the trimmed language, or "ru" if it is blank. When disabled, returns
    /// "off" whatever language was passed.
    /// </summary>
    private static string BuildTranslationLanguage(bool translationEnabled, string? translationLanguage)
    {
        return translationEnabled
            ? NormalizeLanguage(translationLanguage, "ru")
            : DisabledTranslationLanguage;
    }

    /// <summary>
    /// The inbound counterpart of BuildTranslationLanguage. A disabled flag, a blank language or
    /// "off" all give null; any other value is returned untrimmed.
    /// </summary>
    private static string? NormalizeResponseTranslationLanguage(bool translationEnabled, string? translationLanguage)
    {
        if (!translationEnabled)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(translationLanguage) ||
            string.Equals(translationLanguage, DisabledTranslationLanguage, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return translationLanguage;
    }

    private static string NormalizeLanguage(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static string? NormalizeNullableText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Known names are matched after trimming and lower-casing, and both spellings of "cancelled"
    /// are accepted. Any other value goes to Enum.TryParse, untrimmed and case-insensitive, which
    /// also accepts numeric text. Whatever fails there becomes Draft.
    /// </summary>
    private static MeetingSessionStatus ParseStatus(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return MeetingSessionStatus.Draft;
        }

        return value.Trim().ToLowerInvariant() switch
        {
            "draft" => MeetingSessionStatus.Draft,
            "active" => MeetingSessionStatus.Active,
            "completed" => MeetingSessionStatus.Completed,
            "failed" => MeetingSessionStatus.Failed,
            "cancelled" => MeetingSessionStatus.Cancelled,
            "canceled" => MeetingSessionStatus.Cancelled,
            _ => Enum.TryParse<MeetingSessionStatus>(value, ignoreCase: true, out var status)
                ? status
                : MeetingSessionStatus.Draft
        };
    }

    /// <summary>
    /// Draft, and any status without its own case, is sent as "draft".
    /// </summary>
    private static string FormatStatus(MeetingSessionStatus status)
    {
        return status switch
        {
            MeetingSessionStatus.Active => "active",
            MeetingSessionStatus.Completed => "completed",
            MeetingSessionStatus.Failed => "failed",
            MeetingSessionStatus.Cancelled => "cancelled",
            _ => "draft"
        };
    }

    /// <summary>
    /// A string without an offset is assumed to be UTC, and every result is shifted to UTC. Text
    /// that cannot be parsed gives null, so callers move on to their fallbacks.
    /// </summary>
    private static DateTimeOffset? ParseDateTimeOffset(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var result)
            ? result
            : null;
    }

    private static double? ParseTimestampToSeconds(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only two colon-separated parts are accepted, so "1:02:03" gives null. NumberStyles.None
        // rejects signs. Seconds are not range-checked, so "1:75" gives 135.
        var parts = value.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
        {
            return null;
        }

        return minutes * 60 + seconds;
    }

    /// <summary>
    /// Splits on "\r\n" or "\n", trims each line and drops empty ones. Null or blank text gives an
    /// empty sequence.
    /// </summary>
    private static IEnumerable<string> SplitTextLines(string? text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Only JSON strings are read; a number or boolean under the same name gives null.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        return TryGetProperty(element, propertyName, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// A number that does not fit in an Int32, such as 1.5 or 3000000000, gives null, so callers
    /// move on to their next alternative key.
    /// </summary>
    private static int? ReadInt32(JsonElement element, string propertyName)
    {
        return TryGetProperty(element, propertyName, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var value)
            ? value
            : null;
    }

    private static double? ReadDouble(JsonElement element, string propertyName)
    {
        return TryGetProperty(element, propertyName, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetDouble(out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Only the literals true and false count; a string such as "true" yields the fallback.
    /// </summary>
    private static bool ReadBoolean(JsonElement element, string propertyName, bool fallback = false)
    {
        return TryGetProperty(element, propertyName, out var property) && (property.ValueKind == JsonValueKind.True || property.ValueKind == JsonValueKind.False)
            ? property.GetBoolean()
            : fallback;
    }

    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement property)
    {
        // JsonElement.TryGetProperty throws when the element is not an object, as with the default
        // element MapRuntimeConfig passes in. This guard turns that case into a plain miss.
        if (element.ValueKind != JsonValueKind.Object)
        {
            property = default;
            return false;
        }

        return element.TryGetProperty(propertyName, out property);
    }
}
