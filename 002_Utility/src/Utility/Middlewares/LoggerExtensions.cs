using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace Utility.Middlewares
{
    // ─────────────────────────────────────────────────────────────────────────
    //  LoggerExtensions
    //
    //  Call ONE method in Program.cs to activate everything:
    //
    //      app.UseTraceLogger("YourSystemName");
    //
    //  What it wires up automatically:
    //   1. Serilog rolling-file sink   →  Log/app_log_yyyyMMdd.json
    //   2. Serilog console sink        →  stdout (development only)
    //   3. LoggingMiddleware           →  per-request audit log
    //   4. LogViewerMiddleware         →  /logs UI + /logs/api/* JSON endpoints
    //
    //  Log rows are written one compact JSON object per line, enriched
    //  with the SystemName property.
    // ─────────────────────────────────────────────────────────────────────────
    public static class LoggerExtensions
    {
        /// <summary>
        /// Replaces the global Log.Logger, so a second call discards the first configuration. "Log"
        /// is relative to the current working directory. Serilog inserts the date before the
        /// extension of "app_log_.json". A file reaching 100 MB rolls to a numbered suffix, and
        /// only the newest 31 files are kept.
        /// </summary>
        public static WebApplication UseTraceLogger(
            this WebApplication app, string systemName)
        {
            // Create log directory
            System.IO.Directory.CreateDirectory("Log");

            // ── Configure Serilog ─────────────────────────────────────────
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                // Suppress noisy ASP.NET internals
                .MinimumLevel.Override("Microsoft",                 LogEventLevel.Warning)
                .MinimumLevel.Override("Microsoft.Hosting.Lifetime",LogEventLevel.Information)
                .MinimumLevel.Override("System.Net.Http",           LogEventLevel.Warning)
                // Enrich every log event with system name
                .Enrich.FromLogContext()
                .Enrich.WithProperty("SystemName", systemName)
                // File sink — append to today's trace file
                .WriteTo.File(
                    path:        "Log/app_log_.json",
                    rollingInterval: RollingInterval.Day,
                    formatter:   new CompactJsonFormatter(),
                    fileSizeLimitBytes: 100_000_000,   // 100 MB per file
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 31,
                    shared:      true)                  // safe for concurrent writes
                // Console sink — development only
                .WriteTo.Conditional(
                    _ => app.Environment.IsDevelopment(),
                    cfg => cfg.Console(
                        outputTemplate:
                            "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj} | Trace:{TraceId}{NewLine}{Exception}"))
                .CreateLogger();

            // ── Register middleware ──
            app.UseMiddleware<LoggingMiddleware>();
            // Registered after LoggingMiddleware, so requests to the /logs page are logged.
            // LoggingMiddleware skips /logs/api so the viewer's polling adds no rows.
            app.UseMiddleware<LogViewerMiddleware>();

            return app;
        }
    }
}
