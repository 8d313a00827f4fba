/*
 * Contract for producing AI-written text from a meeting session: a summary, which also takes a
 * generation context, a protocol and a suggested answer, each returned as a string.
 */
using Lorrevex.Application.Models;
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface IAiDraftService
{
    Task<string> GenerateSummaryAsync(
        MeetingSession session,
        SummaryGenerationContext context,
        CancellationToken cancellationToken = default);

    ValueTask<string> GenerateProtocolAsync(
        MeetingSession session,
        CancellationToken cancellationToken = default);

    ValueTask<string> GenerateSuggestedAnswerAsync(
        MeetingSession session,
        CancellationToken cancellationToken = default);
}
