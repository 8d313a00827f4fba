/*
 * Extends a Serilog logger configuration with the app's defaults: settings read from
 * IConfiguration, Warning as the minimum level for Microsoft and System sources, log-context and
 * profile enrichment, and a daily rolling file sink in the logs directory.
 */
using Microsoft.Extensions.Configuration;
using Serilog;
using Lorrevex.Infrastructure.Configuration;

namespace Lorrevex.Infrastructure.Logging;

public static class SerilogConfigurationExtensions
{
    public static LoggerConfiguration ConfigureLorrevexLogging(
        this LoggerConfiguration loggerConfiguration,
        IConfiguration configuration,
        LorrevexEnvironmentOptions options)
    {
        ArgumentNullException.ThrowIfNull(loggerConfiguration);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(options);

        // Creates the logs folder before the file sink opens files in it; CreateDirectory does
        // nothing if the folder already exists.
        Directory.CreateDirectory(options.LogsDirectoryPath);

        return loggerConfiguration
            .ReadFrom.Configuration(configuration)
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("AppProfile", options.Profile.ToString())
            .WriteTo.File(
                Path.Combine(options.LogsDirectoryPath, "lorrevex-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                rollOnFileSizeLimit: false,
                retainedFileCountLimit: 14,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
    }
}
