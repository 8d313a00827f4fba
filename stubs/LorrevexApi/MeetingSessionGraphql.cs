// Stand-in for the Lorrevex API server: the meeting-session GraphQL endpoint. It dispatches on
// operationName and keeps each user's sessions in memory, shaped as the client's queries select them.
using System.Text.Json.Nodes;

namespace Lorrevex.StandIn;

internal static class MeetingSessionGraphql
{
    private static readonly string[] InputFields =
    [
        "title", "startedAt", "endedAt", "durationSeconds", "inputLanguage", "translationLanguage",
        "translationEnabled", "recordingEnabled", "microphoneLabel", "processedByApp", "sessionParams", "status",
        "transcriptJson", "translationJson", "transcriptText", "translationText", "previewText",
        "summaryText", "protocolText", "suggestedAnswerText"
    ];

    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<StandInStore>();

        app.MapPost("/graphql", (HttpContext context, JsonObject request) =>
        {
            if (AuthEndpoints.ResolveUser(context, store) is not { } user)
            {
                return AuthEndpoints.Unauthorized();
            }

            var variables = request["variables"] as JsonObject ?? [];
            lock (store.Gate)
            {
                try
                {
                    return Results.Json(new JsonObject
                    {
                        ["data"] = Execute(store, user, request["operationName"]?.GetValue<string>(), variables)
                    });
                }
                catch (GraphqlError error)
                {
                    return Results.Json(new JsonObject
                    {
                        ["errors"] = new JsonArray(new JsonObject
                        {
                            ["message"] = error.Message,
                            ["extensions"] = new JsonObject { ["code"] = error.Code }
                        })
                    });
                }
            }
        });
    }

    private static JsonObject Execute(StandInStore store, StandInUser user, string? operationName, JsonObject variables)
    {
        var id = variables["id"]?.GetValue<string>();
        switch (operationName)
        {
            case "StartMeetingSession":
            {
                var now = DateTimeOffset.UtcNow.ToString("O");
                var session = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N"),
                    ["ownerId"] = user.Id,
                    ["workspaceId"] = variables["input"]?["workspaceId"]?.GetValue<string>(),
                    ["revision"] = 1,
                    ["startedAt"] = now,
                    ["updatedAt"] = now
                };
                Apply(session, variables["input"] as JsonObject ?? []);
                session["status"] = "active";
                store.MeetingSessions.Add(session);
                return new JsonObject { ["startMeetingSession"] = session.DeepClone() };
            }
            case "UpdateMeetingSession":
            case "UpdateMeetingSessionSummary":
            {
                var session = Find(store, user, id);
                var input = variables["input"] as JsonObject ?? [];
                var revision = input["revision"]?.GetValue<int>();
                if (revision != session["revision"]!.GetValue<int>())
                {
                    throw new GraphqlError(
                        $"Cannot update meeting session {id}: outdated revision {revision}.",
                        "REVISION_CONFLICT");
                }

                Apply(session, input);
                session["revision"] = revision + 1;
                session["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
                return new JsonObject { ["updateMeetingSession"] = session.DeepClone() };
            }
            case "MeetingSession":
                return new JsonObject { ["meetingSession"] = Find(store, user, id).DeepClone() };
            case "MeetingSessionRevision":
            {
                var session = Find(store, user, id);
                return new JsonObject
                {
                    ["meetingSessionRevision"] = new JsonObject { ["id"] = id, ["revision"] = session["revision"]!.GetValue<int>() }
                };
            }
            case "DeleteMeetingSession":
            {
                var session = Find(store, user, id);
                session["status"] = "deleted";
                session["deletedAt"] = DateTimeOffset.UtcNow.ToString("O");
                session["revision"] = session["revision"]!.GetValue<int>() + 1;
                return new JsonObject { ["deleteMeetingSession"] = session.DeepClone() };
            }
            case "MeetingSessions":
                return new JsonObject { ["meetingSessions"] = List(store, user, variables) };
            default:
                throw new GraphqlError($"Unknown operation '{operationName}'.", "BAD_REQUEST");
        }
    }

    private static JsonObject List(StandInStore store, StandInUser user, JsonObject variables)
    {
        var workspaceId = variables["workspaceId"]?.GetValue<string>();
        var search = variables["search"]?.GetValue<string>();
        var limit = Math.Clamp(variables["limit"]?.GetValue<int>() ?? 20, 1, 100);
        var offset = int.TryParse(variables["cursor"]?.GetValue<string>(), out var cursor) ? cursor : 0;

        var matches = store.MeetingSessions
            .Select((session, index) => (session, index))
            .Where(item => Text(item.session, "ownerId") == user.Id &&
                Text(item.session, "workspaceId") == workspaceId &&
                item.session["deletedAt"] is null &&
                (string.IsNullOrWhiteSpace(search) ||
                    new[] { "title", "transcriptText", "translationText", "summaryText" }.Any(field =>
                        Text(item.session, field).Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(item => Text(item.session, "startedAt"), StringComparer.Ordinal)
            .ThenByDescending(item => item.index)
            .Select(item => item.session)
            .ToList();

        return new JsonObject
        {
            ["items"] = new JsonArray(matches.Skip(offset).Take(limit).Select(session => (JsonNode)session.DeepClone()).ToArray()),
            ["nextCursor"] = offset + limit < matches.Count ? (offset + limit).ToString() : null
        };
    }

    private static JsonObject Find(StandInStore store, StandInUser user, string? id)
        => store.MeetingSessions.FirstOrDefault(session =>
               Text(session, "id") == id && Text(session, "ownerId") == user.Id && session["deletedAt"] is null)
           ?? throw new GraphqlError($"Meeting session {id} was not found.", "NOT_FOUND");

    private static void Apply(JsonObject session, JsonObject input)
    {
        foreach (var field in InputFields.Where(input.ContainsKey))
        {
            session[field] = input[field]?.DeepClone();
        }

        if (input["transcriptJson"] is JsonArray transcript)
        {
            session["transcriptText"] = JoinTexts(transcript.OrderBy(turn => turn?["seq"]?.GetValue<int>() ?? 0));
        }

        if (input["translationJson"] is JsonArray translation)
        {
            session["translationText"] = JoinTexts(translation.OrderBy(item => item?["sourceSequence"]?.GetValue<int?>() ?? int.MaxValue));
        }

        var transcriptText = Text(session, "transcriptText");
        session["previewText"] = transcriptText.Length <= 240 ? transcriptText : transcriptText[..240];
        session["wordCount"] = transcriptText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        session["lineCount"] = transcriptText.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
        session["hasSummary"] = Text(session, "summaryText").Length > 0;
        session["hasProtocol"] = Text(session, "protocolText").Length > 0;
        session["hasSuggestedAnswer"] = Text(session, "suggestedAnswerText").Length > 0;
    }

    private static string JoinTexts(IEnumerable<JsonNode?> items)
        => string.Join('\n', items.Select(item => item?["text"]?.GetValue<string>()?.Trim()).Where(text => !string.IsNullOrEmpty(text)));

    private static string Text(JsonObject session, string field)
        => session[field] is JsonValue value && value.TryGetValue<string>(out var text) ? text : string.Empty;

    private sealed class GraphqlError(string message, string code) : Exception(message)
    {
        public string Code { get; } = code;
    }
}
