/*
 * Maps meeting session IDs to local recording file paths: save a path, look it up as a nullable
 * string, or remove the entry.
 */
namespace Lorrevex.Application.Abstractions;

public interface ILocalRecordingCatalog
{
    ValueTask<string?> GetPathAsync(
        string meetingSessionId,
        CancellationToken cancellationToken = default);

    ValueTask RemoveAsync(
        string meetingSessionId,
        CancellationToken cancellationToken = default);

    ValueTask SaveAsync(
        string meetingSessionId,
        string filePath,
        CancellationToken cancellationToken = default);
}
