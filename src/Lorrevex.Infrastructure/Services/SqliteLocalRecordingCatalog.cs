/*
 * Maps meeting session ids to the file paths of their local recordings in the local_recordings
 * SQLite table. Lookups, removals and upserts each open and dispose their own connection to the
 * configured database, which must already contain the table. One row is kept per session id, and
 * saving again replaces the path.
 */
using Microsoft.Data.Sqlite;
using Lorrevex.Application.Abstractions;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Services;

internal sealed class SqliteLocalRecordingCatalog : ILocalRecordingCatalog
{
    private readonly LorrevexEnvironmentOptions _options;

    public SqliteLocalRecordingCatalog(LorrevexEnvironmentOptions options)
    {
        _options = options;
    }

    public async ValueTask<string?> GetPathAsync(
        string meetingSessionId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText =
            "SELECT file_path FROM local_recordings WHERE meeting_session_id = $sessionId LIMIT 1;";
        command.Parameters.AddWithValue("$sessionId", meetingSessionId);

        var result = await command.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalar returns null when no row matches, so a session without a recording yields
        // null.
        return (string?)result;
    }

    public async ValueTask RemoveAsync(
        string meetingSessionId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText =
            "DELETE FROM local_recordings WHERE meeting_session_id = $sessionId;";
        command.Parameters.AddWithValue("$sessionId", meetingSessionId);
        // Deleting an id that has no row affects nothing and raises no error.
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async ValueTask SaveAsync(
        string meetingSessionId,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var command = connection.CreateCommand();
        // Upsert keyed by meeting_session_id: a second save for the same session overwrites its
        // path and timestamp.
        command.CommandText = """
            INSERT INTO local_recordings (meeting_session_id, file_path, updated_at_utc)
            VALUES ($sessionId, $filePath, $updatedAtUtc)
            ON CONFLICT(meeting_session_id) DO UPDATE SET
                file_path = excluded.file_path,
                updated_at_utc = excluded.updated_at_utc;
            """;
        command.Parameters.AddWithValue("$sessionId", meetingSessionId);
        // Stored as an absolute path; a relative path is resolved against the process's current
        // directory at save time.
        command.Parameters.AddWithValue("$filePath", Path.GetFullPath(filePath));
        command.Parameters.AddWithValue(
            "$updatedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The returned connection is already open, and the calling method disposes it with await
    /// using.
    /// </summary>
    private async ValueTask<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection($"Data Source={_options.DatabasePath}");
        await connection.OpenAsync(cancellationToken);
        return connection;
    }
}
