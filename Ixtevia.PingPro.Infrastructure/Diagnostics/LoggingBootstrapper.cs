using Serilog;

namespace Ixtevia.PingPro.Infrastructure.Diagnostics;

/// <summary>File logging: one file per day under the logs folder.</summary>
public static class LoggingBootstrapper
{
    public static ILogger Create(string logsDirectory) =>
        new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(logsDirectory, "app-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

    /// <summary>Logs a fault through the shared logger, naming where it happened.</summary>
    public static void Report(string context, Exception exception) =>
        Log.Error(exception, "{Context} failed", context);
}
