/*
 * Connects the application's billing abstraction to an HTTP billing API. Summaries are fetched
 * with an authorized GET and usage events are sent with an authorized POST, both through the
 * shared transport. Responses arrive as payload classes whose alias properties merge several JSON
 * key spellings into one property. Static mappers then turn these payloads into domain records and
 * fill absent values with "unknown", zero, false or empty. Summary mapping prefers fields nested
 * under subscription or usage and falls back to top-level fields. An empty usage batch is answered
 * without a request, while a null usage response throws.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Transport;

namespace Lorrevex.Infrastructure.Services;

/// <summary>
/// Holds no state besides the injected transport and logger, so each call builds its own request
/// and mapping.
/// </summary>
internal sealed class ApiBillingService : IBillingService
{
    private readonly LorrevexApiTransport _transport;
    private readonly ILogger<ApiBillingService> _logger;

    public ApiBillingService(LorrevexApiTransport transport, ILogger<ApiBillingService> logger)
    {
        _transport = transport;
        _logger = logger;
    }

    /// <summary>
    /// Sends a GET with no body and passes whatever payload comes back, null included, to
    /// BillingSummaryMapper, so an empty response yields a default BillingSummary instead of an
    /// exception.
    /// </summary>
    public async ValueTask<BillingSummary> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        var payload = await _transport.ReadAuthorizedJsonAsync<BillingSummaryTransportPayload>(
            HttpMethod.Get,
            "/api/billing/summary",
            cancellationToken: cancellationToken);

        return BillingSummaryMapper.Map(payload);
    }

    public async Task<BillingUsageEventsResult> RecordUsageEventsAsync(
        IReadOnlyCollection<BillingUsageEventInput> events,
        CancellationToken cancellationToken = default)
    {
        // A null collection throws ArgumentNullException before anything else, while an empty one
        // is answered locally below.
        ArgumentNullException.ThrowIfNull(events);
        if (events.Count == 0)
        {
            // For an empty batch no request is sent and nothing is logged; the caller gets zero
            // counts and the same "unknown" defaults the response mapper uses.
            return EmptyUsageEventsResult();
        }

        _logger.LogDebug("Recording {EventCount} usage events via billing API.", events.Count);

        // Each input is copied field by field into a private request shape, so the JSON key names
        // are fixed here and not by the domain type; ToArray materializes the projection before
        // the body is handed to the transport.
        var response = await _transport.ReadAuthorizedJsonAsync<UsageEventsResponse>(
            HttpMethod.Post,
            "/api/billing/usage-events",
            new UsageEventsRequest
            {
                Events = events.Select(@event => new UsageEventRequest
                {
                    ClientSessionId = @event.ClientSessionId,
                    DurationSeconds = @event.DurationSeconds,
                    EndedAt = @event.EndedAt,
                    EventId = @event.EventId,
                    MeetingSessionId = @event.MeetingSessionId,
                    SourceApp = @event.SourceApp,
                    StartedAt = @event.StartedAt,
                    UsageType = @event.UsageType
                }).ToArray()
            },
            cancellationToken);

        return MapUsageEventsResult(response);
    }

    private static BillingUsageEventsResult MapUsageEventsResult(UsageEventsResponse? response)
    {
        // Unlike the summary path, which maps null to defaults, a null response here throws
        // InvalidOperationException and no result reaches the caller.
        if (response is null)
        {
            throw new InvalidOperationException("Billing API returned no usage result.");
        }

        // A rejected event without a reason gets a generic message, while its EventId is passed on
        // as is, null included.
        var rejectedEvents = response.RejectedEvents
            .Select(item => new BillingRejectedUsageEvent(item.EventId, item.Reason ?? "Usage event was rejected."))
            .ToArray();
        // A missing subscription or usage object, or a null field inside one, becomes "unknown", 0
        // remaining seconds or no transcription access; unlike the summary mapper there is no
        // top-level fallback or isLimitReached check here.
        var subscription = new BillingSubscriptionSummary(
            response.Subscription?.Status ?? "unknown",
            response.Subscription?.PlanName ?? "unknown");
        var usage = new BillingUsageSummary(
            response.Usage?.RemainingSeconds ?? 0,
            response.Usage?.CanUseTranscription ?? false);

        return new BillingUsageEventsResult(
            response.AcceptedEvents,
            response.DuplicateEvents,
            rejectedEvents,
            response.ServerTime,
            subscription,
            usage);
    }

    private static BillingUsageEventsResult EmptyUsageEventsResult()
    {
        // ServerTime stays null because no server was contacted.
        return new BillingUsageEventsResult(
            0,
            0,
            Array.Empty<BillingRejectedUsageEvent>(),
            ServerTime: null,
            new BillingSubscriptionSummary("unknown", "unknown"),
            new BillingUsageSummary(0, false));
    }

    /// <summary>
    /// Resolves each summary value by trying nested fields before top-level ones, so a payload in
    /// either layout produces the same BillingSummary.
    /// </summary>
    internal static class BillingSummaryMapper
    {
        public static BillingSummary Map(BillingSummaryTransportPayload? payload)
        {
            if (payload is null)
            {
                // A null payload maps to BillingSummary's own defaults.
                return new BillingSummary();
            }

            var usage = payload.Usage;
            var subscription = payload.Subscription;
            // Explicit flags win, nested before top-level, and only when neither exists is the
            // limit flag consulted; the pattern is true only for an explicit isLimitReached of
            // false. Example: usage {isLimitReached:false} gives true, {isLimitReached:true} gives
            // false, and no usage object at all gives false.
            var canUseTranscription = usage?.CanUseTranscription
                ?? payload.CanUseTranscription
                ?? (usage?.IsLimitReached is false);
            // The ?? operator skips only null, not zero. Example: a nested remainingSeconds of 0
            // beats a top-level 600.
            var remainingSeconds = usage?.RemainingSeconds ?? payload.RemainingSeconds ?? 0;
            // Because ?? skips only null, a blank nested plan name is still chosen over a
            // top-level one and then becomes "unknown" below.
            var planName = subscription?.PlanName ?? payload.PlanName ?? "unknown";
            var subscriptionStatus = subscription?.Status ?? payload.SubscriptionStatus ?? "unknown";
            // Three nested date spellings are tried in order, then the same three at top level,
            // and the first non-null value wins. Example: with subscription.expiresAt and a
            // top-level currentPeriodEnd both set, the nested expiresAt is used.
            var periodEnd = subscription?.CurrentPeriodEndUtc
                ?? subscription?.PeriodEndUtc
                ?? subscription?.ExpiresAtUtc
                ?? payload.CurrentPeriodEndUtc
                ?? payload.PeriodEndUtc
                ?? payload.ExpiresAtUtc;
            // Expiry has its own chain of expired and ended dates, separate from the period end;
            // it stays null when none of these keys carries a value.
            var expiredAt = subscription?.ExpiredAtUtc
                ?? subscription?.EndedAtUtc
                ?? payload.ExpiredAtUtc
                ?? payload.EndedAtUtc;

            return new BillingSummary
            {
                CanUseTranscription = canUseTranscription,
                RemainingSeconds = remainingSeconds,
                PlanName = string.IsNullOrWhiteSpace(planName) ? "unknown" : planName,
                SubscriptionStatus = string.IsNullOrWhiteSpace(subscriptionStatus)
                    ? "unknown"
                    : subscriptionStatus,
                SubscriptionPeriodEndUtc = periodEnd,
                SubscriptionExpiredAtUtc = expiredAt,
                WorkspaceId = payload.WorkspaceId ?? string.Empty
            };
        }
    }

    /// <summary>
    /// Mirrors the summary JSON in both nesting layouts. Each Alternate or Snake property is
    /// write-only and only feeds its primary property.
    /// </summary>
    internal sealed class BillingSummaryTransportPayload
    {
        [JsonPropertyName("workspaceId")]
        public string? WorkspaceId { get; init; }

        [JsonPropertyName("subscription")]
        public BillingSubscriptionPayload? Subscription { get; init; }

        [JsonPropertyName("usage")]
        public BillingUsagePayload? Usage { get; init; }

        [JsonPropertyName("canUseTranscription")]
        public bool? CanUseTranscription { get; init; }

        [JsonPropertyName("canTranscribe")]
        public bool? AlternateCanUseTranscription
        {
            // Setting the alias fills CanUseTranscription only while it is still null, so a value
            // already assigned from canUseTranscription is kept; a later assignment of the primary
            // property still overwrites it.
            init => CanUseTranscription ??= value;
        }

        [JsonPropertyName("remainingSeconds")]
        public int? RemainingSeconds { get; init; }

        [JsonPropertyName("secondsRemaining")]
        public int? AlternateRemainingSeconds
        {
            init => RemainingSeconds ??= value;
        }

        [JsonPropertyName("planName")]
        public string? PlanName { get; init; }

        [JsonPropertyName("plan")]
        public string? AlternatePlanName
        {
            init => PlanName ??= value;
        }

        [JsonPropertyName("subscriptionStatus")]
        public string? SubscriptionStatus { get; init; }

        [JsonPropertyName("status")]
        public string? AlternateSubscriptionStatus
        {
            init => SubscriptionStatus ??= value;
        }

        [JsonPropertyName("currentPeriodEnd")]
        public DateTimeOffset? CurrentPeriodEndUtc { get; init; }

        [JsonPropertyName("current_period_end")]
        public DateTimeOffset? CurrentPeriodEndUtcSnake
        {
            // Same fill-if-null rule as the camelCase aliases: the snake_case key never replaces a
            // currentPeriodEnd value that is already set.
            init => CurrentPeriodEndUtc ??= value;
        }

        [JsonPropertyName("periodEnd")]
        public DateTimeOffset? PeriodEndUtc { get; init; }

        [JsonPropertyName("period_end")]
        public DateTimeOffset? PeriodEndUtcSnake
        {
            init => PeriodEndUtc ??= value;
        }

        [JsonPropertyName("expiresAt")]
        public DateTimeOffset? ExpiresAtUtc { get; init; }

        [JsonPropertyName("expires_at")]
        public DateTimeOffset? ExpiresAtUtcSnake
        {
            init => ExpiresAtUtc ??= value;
        }

        [JsonPropertyName("expiredAt")]
        public DateTimeOffset? ExpiredAtUtc { get; init; }

        [JsonPropertyName("expired_at")]
        public DateTimeOffset? ExpiredAtUtcSnake
        {
            init => ExpiredAtUtc ??= value;
        }

        [JsonPropertyName("endedAt")]
        public DateTimeOffset? EndedAtUtc { get; init; }

        [JsonPropertyName("ended_at")]
        public DateTimeOffset? EndedAtUtcSnake
        {
            init => EndedAtUtc ??= value;
        }
    }

    /// <summary>
    /// Subscription block used by both the summary payload and the usage-events response, with plan
    /// and subscriptionStatus as its alternate keys under the same fill-if-null rule.
    /// </summary>
    internal sealed class BillingSubscriptionPayload
    {
        [JsonPropertyName("planName")]
        public string? PlanName { get; init; }

        [JsonPropertyName("plan")]
        public string? AlternatePlanName
        {
            init => PlanName ??= value;
        }

        [JsonPropertyName("status")]
        public string? Status { get; init; }

        [JsonPropertyName("subscriptionStatus")]
        public string? AlternateStatus
        {
            init => Status ??= value;
        }

        [JsonPropertyName("currentPeriodEnd")]
        public DateTimeOffset? CurrentPeriodEndUtc { get; init; }

        [JsonPropertyName("current_period_end")]
        public DateTimeOffset? CurrentPeriodEndUtcSnake
        {
            init => CurrentPeriodEndUtc ??= value;
        }

        [JsonPropertyName("periodEnd")]
        public DateTimeOffset? PeriodEndUtc { get; init; }

        [JsonPropertyName("period_end")]
        public DateTimeOffset? PeriodEndUtcSnake
        {
            init => PeriodEndUtc ??= value;
        }

        [JsonPropertyName("expiresAt")]
        public DateTimeOffset? ExpiresAtUtc { get; init; }

        [JsonPropertyName("expires_at")]
        public DateTimeOffset? ExpiresAtUtcSnake
        {
            init => ExpiresAtUtc ??= value;
        }

        [JsonPropertyName("expiredAt")]
        public DateTimeOffset? ExpiredAtUtc { get; init; }

        [JsonPropertyName("expired_at")]
        public DateTimeOffset? ExpiredAtUtcSnake
        {
            init => ExpiredAtUtc ??= value;
        }

        [JsonPropertyName("endedAt")]
        public DateTimeOffset? EndedAtUtc { get; init; }

        [JsonPropertyName("ended_at")]
        public DateTimeOffset? EndedAtUtcSnake
        {
            init => EndedAtUtc ??= value;
        }
    }

    /// <summary>
    /// Usage block used by both responses; IsLimitReached has no alias and is read only by the
    /// summary mapper.
    /// </summary>
    internal sealed class BillingUsagePayload
    {
        [JsonPropertyName("canUseTranscription")]
        public bool? CanUseTranscription { get; init; }

        [JsonPropertyName("canTranscribe")]
        public bool? AlternateCanUseTranscription
        {
            init => CanUseTranscription ??= value;
        }

        [JsonPropertyName("remainingSeconds")]
        public int? RemainingSeconds { get; init; }

        [JsonPropertyName("secondsRemaining")]
        public int? AlternateRemainingSeconds
        {
            init => RemainingSeconds ??= value;
        }

        [JsonPropertyName("isLimitReached")]
        public bool? IsLimitReached { get; init; }
    }

    /// <summary>
    /// Request body for the POST; Events defaults to an empty array, so an instance built without
    /// it still holds a list rather than null.
    /// </summary>
    private sealed class UsageEventsRequest
    {
        [JsonPropertyName("events")]
        public IReadOnlyCollection<UsageEventRequest> Events { get; init; } = Array.Empty<UsageEventRequest>();
    }

    /// <summary>
    /// MeetingSessionId is the only nullable field; the string fields default to empty rather than
    /// null.
    /// </summary>
    private sealed class UsageEventRequest
    {
        [JsonPropertyName("meetingSessionId")]
        public string? MeetingSessionId { get; init; }

        [JsonPropertyName("startedAt")]
        public DateTimeOffset StartedAt { get; init; }

        [JsonPropertyName("endedAt")]
        public DateTimeOffset EndedAt { get; init; }

        [JsonPropertyName("durationSeconds")]
        public int DurationSeconds { get; init; }

        [JsonPropertyName("eventId")]
        public string EventId { get; init; } = string.Empty;

        [JsonPropertyName("clientSessionId")]
        public string ClientSessionId { get; init; } = string.Empty;

        [JsonPropertyName("usageType")]
        public string UsageType { get; init; } = string.Empty;

        [JsonPropertyName("sourceApp")]
        public string SourceApp { get; init; } = string.Empty;
    }

    /// <summary>
    /// The count fields read 0 when their keys are absent, because their int defaults are kept.
    /// </summary>
    private sealed class UsageEventsResponse
    {
        [JsonPropertyName("acceptedEvents")]
        public int AcceptedEvents { get; init; }

        [JsonPropertyName("duplicateEvents")]
        public int DuplicateEvents { get; init; }

        [JsonPropertyName("serverTime")]
        public DateTimeOffset? ServerTime { get; init; }

        [JsonPropertyName("subscription")]
        public BillingSubscriptionPayload? Subscription { get; init; }

        [JsonPropertyName("usage")]
        public BillingUsagePayload? Usage { get; init; }

        /// <summary>
        /// Defaults to an empty array so MapUsageEventsResult can call Select when the key is
        /// missing from the response.
        /// </summary>
        [JsonPropertyName("rejectedEvents")]
        public IReadOnlyList<RejectedUsageEventResponse> RejectedEvents { get; init; } =
            Array.Empty<RejectedUsageEventResponse>();
    }

    /// <summary>
    /// Both fields are nullable; the mapper supplies a default reason but leaves a null event id
    /// unchanged.
    /// </summary>
    private sealed class RejectedUsageEventResponse
    {
        [JsonPropertyName("eventId")]
        public string? EventId { get; init; }

        [JsonPropertyName("reason")]
        public string? Reason { get; init; }
    }
}
