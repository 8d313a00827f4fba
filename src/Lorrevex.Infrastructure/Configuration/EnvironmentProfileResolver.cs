/*
 * Decides whether the process runs as Local, Dev or Prod. It takes the first non-null of four
 * environment variables, checked in a fixed priority order, and maps that text through Parse.
 * ResolveCurrentProcess and the static ResolveCurrentProfile do the same thing. Resolve receives
 * the variable lookup as a delegate, so a caller can supply values that do not come from the real
 * environment.
 */
using System.Diagnostics;
using Lorrevex.Application.Abstractions;
using Lorrevex.Domain.Enums;

namespace Lorrevex.Infrastructure.Configuration;

public sealed class EnvironmentProfileResolver : IEnvironmentProfileResolver
{
    public AppEnvironment ResolveCurrentProcess()
    {
        return Resolve(Environment.GetEnvironmentVariable, Debugger.IsAttached);
    }

    public static AppEnvironment ResolveCurrentProfile()
    {
        return Resolve(Environment.GetEnvironmentVariable, Debugger.IsAttached);
    }

    public static AppEnvironment Resolve(Func<string, string?> variableAccessor, bool isDebuggerAttached = false)
    {
        ArgumentNullException.ThrowIfNull(variableAccessor);

        // The ?? chain stops at the first non-null value. A higher-priority variable that is set
        // but blank therefore still hides the lower ones, and resolution falls through to the
        // debugger default.
        var raw =
            variableAccessor("SOLNOVIA_APP_PROFILE") ??
            variableAccessor("VITE_APP_PROFILE") ??
            variableAccessor("DOTNET_ENVIRONMENT") ??
            variableAccessor("ASPNETCORE_ENVIRONMENT");

        if (!string.IsNullOrWhiteSpace(raw))
        {
            return Parse(raw);
        }

        // When no variable gives usable text, an attached debugger selects Dev and anything else
        // selects Prod.
        return isDebuggerAttached ? AppEnvironment.Dev : AppEnvironment.Prod;
    }

    public static AppEnvironment Parse(string rawProfile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rawProfile);

        // Trimming and lowercasing let " Development " match. Unknown text such as "staging"
        // throws instead of falling back to a default.
        return rawProfile.Trim().ToLowerInvariant() switch
        {
            "local" => AppEnvironment.Local,
            "dev" => AppEnvironment.Dev,
            "development" => AppEnvironment.Dev,
            "production" => AppEnvironment.Prod,
            "prod" => AppEnvironment.Prod,
            _ => throw new InvalidOperationException($"Unsupported Lorrevex profile '{rawProfile}'."),
        };
    }

    /// <summary>
    /// Returns the lowercase enum name, so AppEnvironment.Dev becomes "dev" and not "development".
    /// </summary>
    public static string ToFileSuffix(AppEnvironment environment)
    {
        return environment.ToString().ToLowerInvariant();
    }
}
