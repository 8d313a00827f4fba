/*
 * Saves auth cookies to a JSON file and restores them either into a CookieContainer or as snapshot
 * objects. One Save overload gathers cookies from a container by querying a fixed set of paths on
 * the API origin. The other takes browser snapshots, drops entries with no name or domain, and
 * keeps one cookie per name, domain and path. Both write a temporary file and move it over the
 * target. Load and LoadSnapshots read that same file and delete it if anything throws, and Clear
 * deletes it outright.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Lorrevex.Domain.Models;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Auth;

internal sealed class PersistedCookieStore
{
    private readonly LorrevexEnvironmentOptions _options;
    private readonly ILogger<PersistedCookieStore> _logger;

    public PersistedCookieStore(
        LorrevexEnvironmentOptions options,
        ILogger<PersistedCookieStore> logger)
    {
        _options = options;
        _logger = logger;
    }

    public void Save(Uri apiOrigin, CookieContainer cookies)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_options.AuthCookiesPath)!);
        // Only cookies the container returns for the candidate paths in EnumerateAuthCookies are
        // saved.
        var persistedCookies = ExtractPersistedCookies(apiOrigin, cookies);

        var json = JsonSerializer.Serialize(persistedCookies);
        WriteAllTextAtomically(_options.AuthCookiesPath, json);
        _logger.LogDebug("Persisted {CookieCount} auth cookies to {CookiePath}.", persistedCookies.Length, _options.AuthCookiesPath);
    }

    public void Save(IReadOnlyCollection<AuthCookieSnapshot> cookies)
    {
        ArgumentNullException.ThrowIfNull(cookies);
        Directory.CreateDirectory(Path.GetDirectoryName(_options.AuthCookiesPath)!);
        // Snapshots lacking a name or domain are dropped, and a blank path becomes "/", so the
        // grouping key below is always complete.
        var persistedCookies = cookies
            .Where(cookie => !string.IsNullOrWhiteSpace(cookie.Name) && !string.IsNullOrWhiteSpace(cookie.Domain))
            .Select(cookie => new PersistedCookie
            {
                Domain = cookie.Domain,
                ExpiresUtc = cookie.ExpiresUtc,
                HttpOnly = cookie.HttpOnly,
                Name = cookie.Name,
                Path = string.IsNullOrWhiteSpace(cookie.Path) ? "/" : cookie.Path,
                Secure = cookie.Secure,
                Value = cookie.Value
            })
            .GroupBy(cookie => $"{cookie.Name}\n{cookie.Domain}\n{cookie.Path}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(cookie => cookie.ExpiresUtc).First())
            .ToArray();

        var json = JsonSerializer.Serialize(persistedCookies);
        WriteAllTextAtomically(_options.AuthCookiesPath, json);
        _logger.LogDebug("Persisted {CookieCount} auth cookies from browser snapshots to {CookiePath}.", persistedCookies.Length, _options.AuthCookiesPath);
    }

    public void Load(Uri apiOrigin, CookieContainer cookies)
    {
        if (!File.Exists(_options.AuthCookiesPath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(_options.AuthCookiesPath);
            var persistedCookies = JsonSerializer.Deserialize<PersistedCookie[]>(json) ?? [];
            foreach (var persistedCookie in persistedCookies)
            {
                // A missing path falls back to "/" and a missing domain to the API origin's host.
                // If the Cookie constructor or Add throws, cookies added before the failure stay
                // in the container even though the file is deleted.
                var cookie = new Cookie(persistedCookie.Name, persistedCookie.Value, persistedCookie.Path ?? "/", persistedCookie.Domain ?? apiOrigin.Host)
                {
                    HttpOnly = persistedCookie.HttpOnly,
                    Secure = persistedCookie.Secure
                };

                // With no stored expiry the cookie stays a session cookie in the container.
                if (persistedCookie.ExpiresUtc is { } expiresUtc)
                {
                    cookie.Expires = expiresUtc.UtcDateTime;
                }

                cookies.Add(cookie);
            }

            _logger.LogDebug("Loaded {CookieCount} persisted auth cookies from {CookiePath}.", persistedCookies.Length, _options.AuthCookiesPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load persisted auth cookies from {CookiePath}. Clearing cookie store.", _options.AuthCookiesPath);
            Clear();
        }
    }

    public IReadOnlyCollection<AuthCookieSnapshot> LoadSnapshots()
    {
        if (!File.Exists(_options.AuthCookiesPath))
        {
            return [];
        }

        try
        {
            var json = File.ReadAllText(_options.AuthCookiesPath);
            var persistedCookies = JsonSerializer.Deserialize<PersistedCookie[]>(json) ?? [];
            // Applies the same name and domain filter as the snapshot Save but does not remove
            // duplicates. The empty-string fallback for Domain only satisfies the non-null type,
            // since blank domains are already excluded.
            return persistedCookies
                .Where(cookie => !string.IsNullOrWhiteSpace(cookie.Name) && !string.IsNullOrWhiteSpace(cookie.Domain))
                .Select(cookie => new AuthCookieSnapshot
                {
                    Domain = cookie.Domain ?? string.Empty,
                    ExpiresUtc = cookie.ExpiresUtc,
                    HttpOnly = cookie.HttpOnly,
                    Name = cookie.Name,
                    Path = string.IsNullOrWhiteSpace(cookie.Path) ? "/" : cookie.Path,
                    Secure = cookie.Secure,
                    Value = cookie.Value
                })
                .ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load persisted auth cookie snapshots from {CookiePath}. Clearing cookie store.", _options.AuthCookiesPath);
            Clear();
            return [];
        }
    }

    public void Clear()
    {
        if (!File.Exists(_options.AuthCookiesPath))
        {
            return;
        }

        File.Delete(_options.AuthCookiesPath);
    }

    private static PersistedCookie[] ExtractPersistedCookies(Uri apiOrigin, CookieContainer cookies)
    {
        return EnumerateAuthCookies(apiOrigin, cookies).Select(cookie => new PersistedCookie
            {
                Domain = cookie.Domain,
                ExpiresUtc = cookie.Expires == DateTime.MinValue ? null : new DateTimeOffset(cookie.Expires.ToUniversalTime()),
                HttpOnly = cookie.HttpOnly,
                Name = cookie.Name,
                Path = cookie.Path,
                Secure = cookie.Secure,
                Value = cookie.Value
            })
            .ToArray();
    }

    internal static IReadOnlyCollection<Cookie> EnumerateAuthCookies(Uri apiOrigin, CookieContainer cookies)
    {
        // GetCookies returns only cookies whose path matches the request URI, so each path is
        // queried separately. A cookie scoped to /api/auth/refresh, for example, is not returned
        // for "/". Each path is absolute, so it replaces any path in apiOrigin.
        var candidatePaths = new[]
        {
            "/",
            "/api/auth/",
            "/api/auth/refresh",
            "/v1/auth/",
            "/v1/auth/session/refresh"
        };

        return candidatePaths
            .SelectMany(path => cookies.GetCookies(new Uri(apiOrigin, path)).Cast<Cookie>())
            .Where(cookie => !cookie.Expired && !string.IsNullOrWhiteSpace(cookie.Name))
            .GroupBy(cookie => $"{cookie.Name}\n{cookie.Domain}\n{cookie.Path}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
    }

    private static void WriteAllTextAtomically(string path, string content)
    {
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";

        try
        {
            File.WriteAllText(tempPath, content);
            // Overwriting by move replaces the whole file in one step, and an exception leaves the
            // previous file in place.
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// The on-disk form shared by both Save overloads and both loaders. Name and Value default to
    /// empty strings when absent from the JSON.
    /// </summary>
    private sealed record PersistedCookie
    {
        public string Name { get; init; } = string.Empty;
        public string Value { get; init; } = string.Empty;
        public string? Domain { get; init; }
        public string? Path { get; init; }
        public DateTimeOffset? ExpiresUtc { get; init; }
        public bool Secure { get; init; }
        public bool HttpOnly { get; init; }
    }
}
