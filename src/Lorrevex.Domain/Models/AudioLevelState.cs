/*
 * Immutable pair of current system and microphone audio levels.
 */
namespace Lorrevex.Domain.Models;

public sealed record AudioLevelState
{
    public double SystemLevel { get; init; }

    public double MicrophoneLevel { get; init; }
}
