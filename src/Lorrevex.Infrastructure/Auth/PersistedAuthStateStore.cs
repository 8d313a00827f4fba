/*
 * Saves an AuthState to a JSON file at the configured path and reads it back. Save copies the
 * state into a private record, serializes it and writes a temporary file that is then moved over
 * the target. Load returns null when the file is missing, holds no usable tokens, or cannot be
 * read or parsed; in that last case it also deletes the file. Clear deletes the file, and all
 * three methods work only through the configured path.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Auth;

internal sealed class PersistedAuthStateStore
{
    /// <summary>
    /// Property names are matched without regard to case when reading; the same options are used
    /// for writing, so both directions stay consistent.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly LorrevexEnvironmentOptions _options;
    private readonly ILogger<PersistedAuthStateStore> _logger;

    public PersistedAuthStateStore(
        LorrevexEnvironmentOptions options,
        ILogger<PersistedAuthStateStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    public void Save(AuthState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Creates the parent directory first so the temporary file beside the target can be
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(_options.AuthStatePath)!);
        var persistedState = new PersistedAuthState
        {
            AccessToken = state.AccessToken,
            RefreshToken = state.RefreshToken,
            ExpiresAtUtc = state.ExpiresAtUtc,
            IsAuthenticated = state.IsAuthenticated,
            User = state.User
        };

        var json = JsonSerializer.Serialize(persistedState, SerializerOptions);
        WriteAllBytesAtomically(_options.AuthStatePath, Encoding.UTF8.GetBytes(json));
        _logger.LogDebug(
            "Persisted auth state to {AuthStatePath}. ExpiresAtUtc={ExpiresAtUtc}.",
            _options.AuthStatePath,
            state.ExpiresAtUtc);
    }

    public AuthState? Load()
    {
        if (!File.Exists(_options.AuthStatePath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllBytes(_options.AuthStatePath);
            var persistedState = JsonSerializer.Deserialize<PersistedAuthState>(json, SerializerOptions);
            // Only a state marked authenticated with at least one non-blank token is returned. For
            // example, a blank access token with a refresh token still loads.
            if (persistedState is null ||
                !persistedState.IsAuthenticated ||
                (string.IsNullOrWhiteSpace(persistedState.AccessToken) &&
                string.IsNullOrWhiteSpace(persistedState.RefreshToken)))
            {
                return null;
            }

            return new AuthState
            {
                AccessToken = persistedState.AccessToken,
                RefreshToken = persistedState.RefreshToken,
                ExpiresAtUtc = persistedState.ExpiresAtUtc,
                IsAuthenticated = persistedState.IsAuthenticated,
                User = persistedState.User
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load persisted auth state from {AuthStatePath}. Clearing auth state store.", _options.AuthStatePath);
            // Deleting the file after any read or parse failure means later loads see no file and
            // return null at once.
            Clear();
            return null;
        }
    }

    public void Clear()
    {
        if (!File.Exists(_options.AuthStatePath))
        {
            return;
        }

        File.Delete(_options.AuthStatePath);
    }

    private static void WriteAllBytesAtomically(string path, byte[] content)
    {
        // A GUID suffix gives each write its own temporary file, and keeping it beside the target
        // keeps the move inside one directory.
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";

        try
        {
            File.WriteAllBytes(tempPath, content);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this delete only
            // runs when the write or the move threw.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// The shape written to disk, kept separate from AuthState so Save and Load copy exactly these
    /// five fields.
    /// </summary>
    private sealed record PersistedAuthState
    {
        public bool IsAuthenticated { get; init; }
        public string? AccessToken { get; init; }
        public string? RefreshToken { get; init; }
        public DateTimeOffset? ExpiresAtUtc { get; init; }
        public CurrentUser? User { get; init; }
    }
}
