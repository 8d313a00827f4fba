/*
 * Contract for meeting session records within a workspace: start one with a title, microphone
 * label and runtime config, update it or only its summary, fetch or delete one by ID, and list
 * them page by page.
 */
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface IMeetingSessionService
{
    ValueTask<MeetingSession> StartAsync(
        string workspaceId,
        string title,
        string microphoneLabel,
        SessionRuntimeConfig runtimeConfig,
        CancellationToken cancellationToken = default);

    ValueTask<MeetingSession> UpdateAsync(
        MeetingSession session,
        CancellationToken cancellationToken = default);

    ValueTask<MeetingSession> UpdateSummaryAsync(
        MeetingSession session,
        string? summaryText,
        CancellationToken cancellationToken = default);

    ValueTask<MeetingSession> GetAsync(
        string sessionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pages hold 20 by default, and cursor and search are optional and start unset.
    /// </summary>
    ValueTask<CursorPage<MeetingSession>> ListAsync(
        string workspaceId,
        int limit = 20,
        string? cursor = null,
        string? search = null,
        CancellationToken cancellationToken = default);

    ValueTask DeleteAsync(
        string sessionId,
        CancellationToken cancellationToken = default);
}
