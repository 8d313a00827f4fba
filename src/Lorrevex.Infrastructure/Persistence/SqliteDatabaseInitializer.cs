/*
 * Prepares local storage on startup. It creates the data, logs and recordings directories, then
 * opens the SQLite database at the configured path and creates the metadata, draft and recording
 * tables that the draft and recording stores use. Running it again leaves existing tables and rows
 * untouched because every statement uses IF NOT EXISTS.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Lorrevex.Application.Abstractions;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Persistence;

public sealed class SqliteDatabaseInitializer : IDatabaseInitializer
{
    private readonly LorrevexEnvironmentOptions _options;
    private readonly ILogger<SqliteDatabaseInitializer> _logger;

    public SqliteDatabaseInitializer(
        LorrevexEnvironmentOptions options,
        ILogger<SqliteDatabaseInitializer> logger)
    {
        _options = options;
        _logger = logger;
    }

    public async ValueTask InitializeAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_options.DataRootPath);
        Directory.CreateDirectory(_options.LogsDirectoryPath);
        Directory.CreateDirectory(_options.RecordingsDirectoryPath);

        // Opening the connection creates the database file if it is missing, which is why the data
        // directory is created first.
        await using var connection = new SqliteConnection($"Data Source={_options.DatabasePath}");
        await connection.OpenAsync(cancellationToken);

        var command = connection.CreateCommand();
        // The three statements run as one command. Timestamps are TEXT columns, which the stores
        // fill with ISO 8601 round-trip strings.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS app_metadata (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS session_drafts (
                local_session_id TEXT PRIMARY KEY,
                auth_user_id TEXT NULL,
                payload_json TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS local_recordings (
                meeting_session_id TEXT PRIMARY KEY,
                file_path TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL
            );
            """;

        await command.ExecuteNonQueryAsync(cancellationToken);

        _logger.LogInformation(
            "SQLite database initialized at {DatabasePath}.",
            _options.DatabasePath);
    }
}
