/*
 * Produces an AI summary for a meeting and persists it. A meeting that already has summary text is
 * returned unchanged. Otherwise, for the History origin, the billing balance is checked first,
 * then the summary is generated and the usage is charged, and finally the summary is saved with
 * retries on revision conflicts. Other origins skip both billing steps.
 */
using Lorrevex.Application.Abstractions;
using Lorrevex.Application.Exceptions;
using Lorrevex.Application.Models;
using Lorrevex.Domain.Models;

namespace Lorrevex.Infrastructure.Services;

internal sealed class SummaryGenerationService : ISummaryGenerationService
{
    /// <summary>
    /// Total save attempts including the first, so there are at most two reloads after revision
    /// conflicts.
    /// </summary>
    private const int SaveAttempts = 3;

    private readonly IAiDraftService _aiDraftService;
    private readonly IBillingService _billingService;
    private readonly IMeetingSessionService _meetingSessionService;

    public SummaryGenerationService(
        IAiDraftService aiDraftService,
        IBillingService billingService,
        IMeetingSessionService meetingSessionService)
    {
        _aiDraftService = aiDraftService;
        _billingService = billingService;
        _meetingSessionService = meetingSessionService;
    }

    public async Task<MeetingSession> GenerateAndSaveSummaryAsync(
        MeetingSession meeting,
        SummaryGenerationContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(meeting);
        ArgumentNullException.ThrowIfNull(context);

        // Returning here means no AI call and no charge for a meeting that already has a summary.
        if (!string.IsNullOrWhiteSpace(meeting.SummaryText))
        {
            return meeting;
        }

        if (context.Origin == SummaryGenerationOrigin.History)
        {
            await EnsureHistoryBillingAccessAsync(meeting, cancellationToken);
        }

        var summary = await _aiDraftService.GenerateSummaryAsync(meeting, context, cancellationToken);

        // Charging comes after generation, so a failed generation is not billed. It also comes
        // before saving, so a failed save leaves the charge recorded.
        if (context.Origin == SummaryGenerationOrigin.History)
        {
            await ChargeHistoryGenerationAsync(meeting, cancellationToken);
        }

        // A read failure after saving is rethrown as SummaryPersistenceException carrying the
        // generated text, so the caller still has the summary.
        try
        {
            return await SaveWithOptimisticRetryAsync(meeting, summary, cancellationToken);
        }
        catch (InvalidOperationException exception)
            when (exception.Message.Contains("Saved meeting content could not be read", StringComparison.OrdinalIgnoreCase))
        {
            throw new SummaryPersistenceException(summary, exception);
        }
    }

    private async Task EnsureHistoryBillingAccessAsync(
        MeetingSession meeting,
        CancellationToken cancellationToken)
    {
        var billing = await _billingService.GetSummaryAsync(cancellationToken);
        var requiredSeconds = CalculateChargeSeconds(meeting);

        // Rejected when the subscription status is none or expired, or when the remaining seconds
        // are fewer than the charge for this meeting.
        if (billing.SubscriptionStatus is "none" or "expired" ||
            billing.RemainingSeconds < requiredSeconds)
        {
            throw new BillingUsageRejectedException(
                "Недостаточно доступного времени для создания саммари.");
        }
    }

    private async Task ChargeHistoryGenerationAsync(
        MeetingSession meeting,
        CancellationToken cancellationToken)
    {
        var chargeSeconds = CalculateChargeSeconds(meeting);
        var endedAt = DateTimeOffset.UtcNow;
        // The event id depends only on the meeting id, so repeating the charge for a meeting
        // resends the same id. The reported interval covers chargeSeconds ending now.
        var usageEvent = new BillingUsageEventInput
        {
            EventId = $"history:summary:{meeting.Id}",
            MeetingSessionId = meeting.Id,
            ClientSessionId = $"history-{meeting.Id}",
            SourceApp = "windows",
            UsageType = "live_listening",
            StartedAt = endedAt.AddSeconds(-chargeSeconds),
            EndedAt = endedAt,
            DurationSeconds = chargeSeconds
        };

        var result = await _billingService.RecordUsageEventsAsync([usageEvent], cancellationToken);
        var rejected = result.RejectedEvents.FirstOrDefault(item => item.EventId == usageEvent.EventId);

        if (rejected is not null)
        {
            throw new BillingUsageRejectedException(rejected.Reason);
        }

        // Exactly one event was sent, so the result must show it as either accepted or a
        // duplicate; any other total is treated as an error.
        if (result.AcceptedEvents + result.DuplicateEvents != 1)
        {
            throw new InvalidOperationException("Billing API returned an inconsistent usage result.");
        }
    }

    private async Task<MeetingSession> SaveWithOptimisticRetryAsync(
        MeetingSession meeting,
        string summary,
        CancellationToken cancellationToken)
    {
        var current = meeting;

        // If an update fails with an outdated revision, the meeting is reloaded and the update is
        // retried. If the reloaded copy already has a summary, that copy is returned instead of
        // being overwritten. On the third attempt the filter no longer matches, so the conflict
        // propagates.
        for (var attempt = 1; attempt <= SaveAttempts; attempt++)
        {
            try
            {
                return await _meetingSessionService.UpdateSummaryAsync(current, summary, cancellationToken);
            }
            catch (InvalidOperationException exception)
                when (attempt < SaveAttempts && exception.Message.Contains("outdated revision", StringComparison.OrdinalIgnoreCase))
            {
                current = await _meetingSessionService.GetAsync(meeting.Id, cancellationToken)
                    ?? throw new InvalidOperationException("Встреча больше недоступна для сохранения саммари.");

                if (!string.IsNullOrWhiteSpace(current.SummaryText))
                {
                    return current;
                }
            }
        }

        throw new InvalidOperationException("Не удалось сохранить саммари после обновления версии встречи.");
    }

    private static int CalculateChargeSeconds(MeetingSession meeting)
    {
        // A quarter of the meeting's duration rounded up, and at least 1: 600 s gives 150, 3 s
        // gives ceil(0.75) = 1, and 0 s gives 1.
        return Math.Max(1, (int)Math.Ceiling(meeting.DurationSeconds * 0.25));
    }
}
