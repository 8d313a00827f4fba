/*
 * Keeps in-progress session drafts in the session_drafts SQLite table as JSON payloads, one row
 * per local session id. Saving upserts a row stamped with the current UTC time. Loading returns
 * the most recently saved draft across all sessions, and clearing removes every row. Each
 * operation opens and disposes its own connection, so the table must already exist, as created by
 * SqliteDatabaseInitializer.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Persistence;

internal sealed class SqliteDraftPersistenceService : IDraftPersistenceService
{
    /// <summary>
    /// Web defaults give camelCase property names. The same options are used to serialize and to
    /// deserialize, so payloads round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly LorrevexEnvironmentOptions _options;

    public SqliteDraftPersistenceService(LorrevexEnvironmentOptions options)
    {
        _options = options;
    }

    public async ValueTask<SessionDraft?> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        // Only the newest row is read. Ordering the text column is chronological because SaveAsync
        // writes every stamp in the same UTC round-trip format.
        command.CommandText = """
            SELECT payload_json
            FROM session_drafts
            ORDER BY updated_at_utc DESC
            LIMIT 1;
            """;

        // With no rows ExecuteScalar yields null, and the as cast also turns a non-string value
        // into null, so both cases return null below.
        var payload = await command
            .ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false) as string;

        return string.IsNullOrWhiteSpace(payload)
            ? null
            : JsonSerializer.Deserialize<SessionDraft>(payload, SerializerOptions);
    }

    public async ValueTask SaveAsync(
        SessionDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        // Upsert keyed by local_session_id: saving the same session again replaces its user,
        // payload and timestamp instead of adding a row.
        command.CommandText = """
            INSERT INTO session_drafts(local_session_id, auth_user_id, payload_json, updated_at_utc)
            VALUES ($localSessionId, $authUserId, $payloadJson, $updatedAtUtc)
            ON CONFLICT(local_session_id) DO UPDATE SET
                auth_user_id = excluded.auth_user_id,
                payload_json = excluded.payload_json,
                updated_at_utc = excluded.updated_at_utc;
            """;

        command.Parameters.AddWithValue("$localSessionId", draft.LocalSessionId);
        // A null user id is sent as DBNull so the column stores SQL NULL.
        command.Parameters.AddWithValue("$authUserId", (object?)draft.AuthUserId ?? DBNull.Value);
        command.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(draft, SerializerOptions));
        command.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O"));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask ClearAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        // Removes the drafts of all sessions, not only the one that LoadAsync returns.
        command.CommandText = "DELETE FROM session_drafts;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an already opened connection; the caller owns it and disposes it with await using.
    /// </summary>
    private async ValueTask<SqliteConnection> OpenConnectionAsync(
        CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection($"Data Source={_options.DatabasePath}");
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }
}
