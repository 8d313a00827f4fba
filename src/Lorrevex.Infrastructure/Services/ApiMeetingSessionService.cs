/*
 * Turns meeting-session create, read, list, update and delete calls into GraphQL requests sent
 * through one injected client, and maps the responses to domain models with
 * MeetingSessionGraphqlMapper. Each public method checks its arguments, sends a fixed document
 * with its operation name, and unwraps a small result class. Mutations throw
 * InvalidOperationException when the payload is missing, while GetAsync returns null.
 * UpdateSummaryAsync sends only the revision and trimmed text. If the server answers with
 * MEETING_CONTENT_UNAVAILABLE, it reads the current revision and resends once, using an input the
 * mapper builds from the whole session.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Enums;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Transport;

namespace Lorrevex.Infrastructure.Services;

internal sealed class ApiMeetingSessionService : IMeetingSessionService
{
    /// <summary>
    /// Each operation name goes with its document, and under the GraphQL spec it must match the
    /// operation name declared in that document's text, e.g. "StartMeetingSession" for the mutation
    /// below.
    /// </summary>
    private const string StartMeetingSessionOperationName = "StartMeetingSession";
    private const string UpdateMeetingSessionOperationName = "UpdateMeetingSession";
    private const string UpdateMeetingSessionSummaryOperationName = "UpdateMeetingSessionSummary";
    private const string DeleteMeetingSessionOperationName = "DeleteMeetingSession";
    private const string MeetingSessionOperationName = "MeetingSession";
    private const string MeetingSessionRevisionOperationName = "MeetingSessionRevision";
    private const string MeetingSessionsOperationName = "MeetingSessions";

    /// <summary>
    /// Selects only the fields that exist when a session starts; endedAt, transcript, summary and
    /// count fields are not requested, so the payload handed to MapSession carries no values for
    /// them.
    /// </summary>
    private const string StartMeetingSessionMutation = """
        mutation StartMeetingSession($input: StartMeetingSessionInput!) {
          startMeetingSession(input: $input) {
            id
            revision
            status
            title
            processedByApp
            startedAt
            inputLanguage
            translationLanguage
            translationEnabled
            recordingEnabled
            sessionParams
          }
        }
        """;

    private const string UpdateMeetingSessionMutation = """
        mutation UpdateMeetingSession($id: ID!, $input: UpdateMeetingSessionInput!) {
          updateMeetingSession(id: $id, input: $input) {
            id
            revision
            status
            title
            previewText
            processedByApp
            startedAt
            endedAt
            durationSeconds
            inputLanguage
            translationLanguage
            translationEnabled
            recordingEnabled
            microphoneLabel
            transcriptText
            transcriptJson
            translationText
            translationJson
            summaryText
            protocolText
            suggestedAnswerText
            wordCount
            lineCount
            hasSummary
            hasProtocol
            hasSuggestedAnswer
            sessionParams
            updatedAt
            deletedAt
          }
        }
        """;

    /// <summary>
    /// Uses the same updateMeetingSession field and input type as the full update but selects only
    /// revision, status and summary fields, which is why UpdateSummaryAsync merges the response
    /// into the caller's session instead of mapping it.
    /// </summary>
    private const string UpdateMeetingSessionSummaryMutation = """
        mutation UpdateMeetingSessionSummary($id: ID!, $input: UpdateMeetingSessionInput!) {
          updateMeetingSession(id: $id, input: $input) {
            id
            revision
            status
            summaryText
            hasSummary
            updatedAt
          }
        }
        """;

    /// <summary>
    /// DeleteAsync only checks that this payload is present; the selected fields are never read.
    /// </summary>
    private const string DeleteMeetingSessionMutation = """
        mutation DeleteMeetingSession($id: ID!) {
          deleteMeetingSession(id: $id) {
            id
            status
            deletedAt
            revision
          }
        }
        """;

    private const string MeetingSessionQuery = """
        query MeetingSession($id: ID!) {
          meetingSession(id: $id) {
            id
            revision
            status
            title
            previewText
            processedByApp
            startedAt
            endedAt
            durationSeconds
            inputLanguage
            translationLanguage
            translationEnabled
            recordingEnabled
            microphoneLabel
            transcriptText
            transcriptJson
            translationText
            translationJson
            summaryText
            protocolText
            suggestedAnswerText
            wordCount
            lineCount
            hasSummary
            hasProtocol
            hasSuggestedAnswer
            sessionParams
            updatedAt
            deletedAt
          }
        }
        """;
    /// <summary>
    /// Reads just id and revision; only the summary recovery path uses it, to get a fresh revision
    /// without pulling the session's content.
    /// </summary>
    private const string MeetingSessionRevisionQuery = """
        query MeetingSessionRevision($id: ID!) {
          meetingSessionRevision(id: $id) {
            id
            revision
          }
        }
        """;

    /// <summary>
    /// List items select a summary subset with no transcript or summary bodies; nextCursor is the
    /// token for requesting the following page.
    /// </summary>
    private const string MeetingSessionsQuery = """
        query MeetingSessions($workspaceId: ID!, $limit: Int, $cursor: String, $search: String) {
          meetingSessions(workspaceId: $workspaceId, limit: $limit, cursor: $cursor, search: $search) {
            nextCursor
            items {
              id
              title
              status
              startedAt
              updatedAt
              durationSeconds
              processedByApp
              previewText
              inputLanguage
              translationLanguage
              translationEnabled
              recordingEnabled
              wordCount
              lineCount
              hasSummary
              hasProtocol
              hasSuggestedAnswer
            }
          }
        }
        """;

    /// <summary>
    /// The only state the service holds; every request goes through this client.
    /// </summary>
    private readonly LorrevexGraphqlClient _graphqlClient;

    public ApiMeetingSessionService(LorrevexGraphqlClient graphqlClient)
    {
        _graphqlClient = graphqlClient;
    }

    public async ValueTask<MeetingSession> StartAsync(
        string workspaceId,
        string title,
        string microphoneLabel,
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only strings are rejected like null, and all checks run before any request is
        // sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(microphoneLabel);
        ArgumentNullException.ThrowIfNull(runtimeConfig);

        // The anonymous object supplies the variables; its property name input matches $input in
        // the mutation.
        var result = await _graphqlClient.ExecuteAsync<StartMeetingSessionResult>(
            StartMeetingSessionMutation,
            new
            {
                input = MeetingSessionGraphqlMapper.CreateStartInput(workspaceId, title, microphoneLabel, runtimeConfig)
            },
            StartMeetingSessionOperationName,
            cancellationToken);

        // A null result and a null root field are treated the same way, as a failed start.
        if (result?.StartMeetingSession is null)
        {
            throw new InvalidOperationException("GraphQL mutation startMeetingSession returned no session payload.");
        }

        return MeetingSessionGraphqlMapper.MapSession(result.StartMeetingSession);
    }

    public async ValueTask<MeetingSession> UpdateAsync(MeetingSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The session id becomes the $id variable, so it must be present before the request.
        ArgumentException.ThrowIfNullOrWhiteSpace(session.Id);

        // The whole session is sent through CreateUpdateInput, and the returned server copy
        // replaces the caller's object.
        var result = await _graphqlClient.ExecuteAsync<UpdateMeetingSessionResult>(
            UpdateMeetingSessionMutation,
            new
            {
                id = session.Id,
                input = MeetingSessionGraphqlMapper.CreateUpdateInput(session)
            },
            UpdateMeetingSessionOperationName,
            cancellationToken);

        if (result?.UpdateMeetingSession is null)
        {
            throw new InvalidOperationException("GraphQL mutation updateMeetingSession returned no session payload.");
        }

        return MeetingSessionGraphqlMapper.MapSession(result.UpdateMeetingSession);
    }

    public async ValueTask<MeetingSession> UpdateSummaryAsync(MeetingSession session, string summaryText, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(session.Id);
        // A blank summary is rejected; the text is trimmed wherever it is used below.
        ArgumentException.ThrowIfNullOrWhiteSpace(summaryText);

        UpdateMeetingSessionResult? result;
        try
        {
            // Sends the revision from the caller's copy of the session; clientUpdatedFrom is
            // always "windows" here.
            result = await ExecuteSummaryUpdateAsync(
                session.Id,
                new
                {
                    revision = session.Revision,
                    summaryText = summaryText.Trim(),
                    clientUpdatedFrom = "windows"
                },
                cancellationToken);
        }
        catch (GraphqlRequestException exception) when (exception.HasCode("MEETING_CONTENT_UNAVAILABLE"))
        {
            // An exception from the recovery attempt is not caught here, so there is one retry at
            // most.
            result = await RecoverSummaryWithContentSnapshotAsync(session, summaryText.Trim(), cancellationToken);
        }

        var payload = result?.UpdateMeetingSession;
        if (payload is null)
        {
            throw new InvalidOperationException("GraphQL summary update returned no session payload.");
        }

        // Copies the caller's session and changes only Revision and SummaryText, dropping status,
        // hasSummary and updatedAt from the response. Example: the server returns revision 8 and
        // an empty summaryText, so the result has revision 8 and the locally trimmed text.
        return session with
        {
            Revision = payload.Revision,
            SummaryText = string.IsNullOrWhiteSpace(payload.SummaryText) ? summaryText.Trim() : payload.SummaryText
        };
    }

    /// <summary>
    /// Shared by the first attempt and the recovery so both send the same document and operation
    /// name; input is typed object so it can be either the anonymous shape or the mapper's recovery
    /// input.
    /// </summary>
    private ValueTask<UpdateMeetingSessionResult?> ExecuteSummaryUpdateAsync(
        string sessionId,
        object input,
        CancellationToken cancellationToken)
    {
        return _graphqlClient.ExecuteAsync<UpdateMeetingSessionResult>(
            UpdateMeetingSessionSummaryMutation,
            new
            {
                id = sessionId,
                input
            },
            UpdateMeetingSessionSummaryOperationName,
            cancellationToken);
    }

    private async ValueTask<UpdateMeetingSessionResult?> RecoverSummaryWithContentSnapshotAsync(
        MeetingSession session,
        string summaryText,
        CancellationToken cancellationToken)
    {
        // A second round trip, used to read the revision the server currently holds instead of the
        // possibly stale one in the caller's session.
        var revisionResult = await _graphqlClient.ExecuteAsync<GetMeetingSessionRevisionResult>(
            MeetingSessionRevisionQuery,
            new { id = session.Id },
            MeetingSessionRevisionOperationName,
            cancellationToken);

        // A missing result, a missing field or a null revision all become null here and end the
        // recovery with an exception.
        var revision = revisionResult?.MeetingSessionRevision?.Revision;
        if (revision is null)
        {
            throw new InvalidOperationException("GraphQL meetingSessionRevision returned no revision.");
        }

        // Resends through the same summary mutation with the fresh revision; the mapper decides
        // which session fields go along with the summary.
        return await ExecuteSummaryUpdateAsync(
            session.Id,
            MeetingSessionGraphqlMapper.CreateSummaryRecoveryInput(session, summaryText, revision.Value),
            cancellationToken);
    }

    public async ValueTask<MeetingSession?> GetAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var result = await _graphqlClient.ExecuteAsync<GetMeetingSessionResult>(
            MeetingSessionQuery,
            new { id = sessionId },
            MeetingSessionOperationName,
            cancellationToken);

        // Unlike the mutations, a missing session is reported as null rather than as an exception.
        return result?.MeetingSession is null
            ? null
            : MeetingSessionGraphqlMapper.MapSession(result.MeetingSession);
    }

    public async ValueTask<CursorPage<MeetingSession>> ListAsync(
        string workspaceId,
        int limit = 20,
        string? cursor = null,
        string? search = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceId);

        var result = await _graphqlClient.ExecuteAsync<ListMeetingSessionsResult>(
            MeetingSessionsQuery,
            new
            {
                workspaceId,
                limit,
                cursor,
                search = string.IsNullOrWhiteSpace(search) ? null : search.Trim()
            },
            MeetingSessionsOperationName,
            cancellationToken);

        // The connection may be null here, and MapPage receives it as is.
        return MeetingSessionGraphqlMapper.MapPage(result?.MeetingSessions);
    }

    public async ValueTask DeleteAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        var result = await _graphqlClient.ExecuteAsync<DeleteMeetingSessionResult>(
            DeleteMeetingSessionMutation,
            new { id = sessionId },
            DeleteMeetingSessionOperationName,
            cancellationToken);

        // The deletion payload's contents are discarded; only its absence counts as failure.
        if (result?.DeleteMeetingSession is null)
        {
            throw new InvalidOperationException("GraphQL mutation deleteMeetingSession returned no deletion payload.");
        }
    }

    /// <summary>
    /// Each wrapper's single property mirrors the root field its document selects, e.g.
    /// StartMeetingSession for startMeetingSession, so renaming either side breaks deserialization.
    /// </summary>
    private sealed class StartMeetingSessionResult
    {
        public GraphqlMeetingSessionPayload? StartMeetingSession { get; init; }
    }

    private sealed class UpdateMeetingSessionResult
    {
        public GraphqlMeetingSessionPayload? UpdateMeetingSession { get; init; }
    }

    private sealed class GetMeetingSessionResult
    {
        public GraphqlMeetingSessionPayload? MeetingSession { get; init; }
    }

    private sealed class GetMeetingSessionRevisionResult
    {
        public GraphqlMeetingSessionRevisionPayload? MeetingSessionRevision { get; init; }
    }

    private sealed class ListMeetingSessionsResult
    {
        public GraphqlMeetingSessionConnectionPayload? MeetingSessions { get; init; }
    }

    private sealed class DeleteMeetingSessionResult
    {
        public GraphqlMeetingSessionDeletionPayload? DeleteMeetingSession { get; init; }
    }
}
