namespace Lorrevex.Application.Models;

/// <summary>
/// Explicit values keep each member's number stable if members are reordered.
/// </summary>
public enum SummaryGenerationOrigin
{
    LiveSession = 0,
    History = 1
}

/// <param name="Origin">
/// Identifies whether summary generation originated from the current live
/// session or from saved history.
/// </param>
public sealed record SummaryGenerationContext(SummaryGenerationOrigin Origin);
