/*
 * Meeting session lifecycle states; a default-initialized value is Draft, the zero member.
 */
namespace Lorrevex.Domain.Enums;

public enum MeetingSessionStatus
{
    Draft,
    Active,
    Completed,
    Failed,
    Cancelled
}
