/*
 * Billing contract: fetch a summary, or submit a batch of usage events and get back one result for
 * the batch.
 */
using Lorrevex.Domain.Models;

namespace Lorrevex.Application.Abstractions;

public interface IBillingService
{
    ValueTask<BillingSummary> GetSummaryAsync(CancellationToken cancellationToken = default);

    Task<BillingUsageEventsResult> RecordUsageEventsAsync(
        IReadOnlyCollection<BillingUsageEventInput> events,
        CancellationToken cancellationToken = default);
}
