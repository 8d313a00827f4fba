/*
 * Contract that generates a meeting summary and returns the meeting session after saving it.
 */
using Lorrevex.Application.Models;
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface ISummaryGenerationService
{
    Task<MeetingSession> GenerateAndSaveSummaryAsync(
        MeetingSession meeting,
        SummaryGenerationContext context,
        CancellationToken cancellationToken = default);
}
