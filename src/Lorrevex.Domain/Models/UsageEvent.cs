/*
 * Immutable usage span with identifiers, source app and start and end times; DurationSeconds is
 * set independently, not computed from StartedAt and EndedAt.
 */
namespace Lorrevex.Domain.Models;

public sealed record UsageEvent
{
    public string EventId { get; init; } = string.Empty;
    public string ClientSessionId { get; init; } = string.Empty;
    public string MeetingSessionId { get; init; }
    public string UsageType { get; init; } = "live_listening";
    public string SourceApp { get; init; } = "windows";
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset EndedAt { get; init; }
    public int DurationSeconds { get; init; }
}
