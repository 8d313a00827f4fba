/*
 * Immutable records for reporting usage events to billing and for the result that comes back:
 * counts of accepted and duplicate events, rejected events with a reason each, the server time,
 * and optional subscription and usage summaries.
 */
namespace Lorrevex.Domain.Models;

public sealed record BillingUsageEventsResult(
    int AcceptedEvents,
    int DuplicateEvents,
    IReadOnlyList<BillingRejectedUsageEvent> RejectedEvents,
    DateTimeOffset? ServerTime,
    BillingSubscriptionSummary? Subscription,
    BillingUsageSummary? Usage);

public sealed record BillingRejectedUsageEvent(
    string? EventId,
    string Reason);

public sealed record BillingSubscriptionSummary(
    string? Status,
    string? PlanName);

public sealed record BillingUsageSummary(
    int RemainingSeconds,
    bool CanUseTranscription);

public sealed record BillingUsageEventInput
{
    public string EventId { get; init; } = string.Empty;

    public string ClientSessionId { get; init; } = string.Empty;

    public string? MeetingSessionId { get; init; }

    /// <summary>
    /// UsageType defaults to live_listening and SourceApp to windows when an initializer leaves
    /// them out.
    /// </summary>
    public string UsageType { get; init; } = "live_listening";

    public string SourceApp { get; init; } = "windows";

    public DateTimeOffset StartedAt { get; init; }

    public DateTimeOffset EndedAt { get; init; }

    /// <summary>
    /// Set on its own, apart from StartedAt and EndedAt; nothing here derives it from them or
    /// checks that they agree.
    /// </summary>
    public int DurationSeconds { get; init; }
}
