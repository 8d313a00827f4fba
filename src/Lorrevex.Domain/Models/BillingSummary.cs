/*
 * Immutable billing view of one workspace: transcription permission, remaining seconds, plan, and
 * subscription status and dates.
 */
namespace Lorrevex.Domain.Models;

public sealed record BillingSummary
{
    public string WorkspaceId { get; init; } = string.Empty;

    public bool CanUseTranscription { get; init; }

    public int RemainingSeconds { get; init; }

    /// <summary>
    /// Plan and status default to "unknown" rather than empty.
    /// </summary>
    public string PlanName { get; init; } = "unknown";

    public string SubscriptionStatus { get; init; } = "unknown";

    public DateTimeOffset? SubscriptionPeriodEndUtc { get; init; }

    public DateTimeOffset? SubscriptionExpiredAtUtc { get; init; }
}
