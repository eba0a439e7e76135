/*
 * Intercepts requests under /logs and answers them itself, passing every other path on to the next
 * middleware. Each JSON handler picks a day (defaulting to today's UTC date) and reads that day's
 * app_log_yyyyMMdd.json file from the Log folder under the current working directory through
 * ReadEntriesAsync. It then filters, counts or lists the parsed entries. The raw lines of each
 * file are cached process-wide and reused until the file's last-write time changes, behind one
 * semaphore shared by every instance. The HTML page is loaded once from an embedded resource and
 * kept in a static field.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Utility.Middlewares;

/// <summary>
/// Serves an embedded HTML log viewer at <c>/logs</c>,
/// plus a small JSON API at <c>/logs/api/*</c> that reads the structured daily log JSON files.
///
/// Routes handled:
///   GET /logs                 → HTML viewer (embedded resource v2.html)
///   GET /logs/api/entries     → recent log entries (JSON)
///   GET /logs/api/stats       → hourly counts for chart
///   GET /logs/api/systems     → distinct SystemName values
///   GET /logs/api/dates       → list of available log file dates
///
/// API-key auth: set <c>LogViewer:ApiKey</c> in appsettings.json; the key is required
/// via the "X-Log-Key" header or the "key" query string parameter, and without the setting
/// the JSON API refuses every request.
/// </summary>
public class LogViewerMiddleware
{
    private readonly RequestDelegate _next;
    private readonly string _logFolder;
    private readonly string _apiKey;
    private static readonly JsonSerializerOptions _webOpts = new(JsonSerializerDefaults.Web);

    // File cache (File path + LastWriteTimeUtc)
    private static readonly Dictionary<string, (DateTime LastModUtc, List<string> Lines)> _fileCache = new();
    /// <summary>
    /// This single-slot semaphore serializes all access to _fileCache, because Dictionary does not
    /// support concurrent writers. It is awaited rather than blocking a thread.
    /// </summary>
    private static readonly SemaphoreSlim _fileLock = new(1, 1);

    /// <summary>
    /// Filled on the first permitted HTML request. Concurrent first requests may each load the
    /// resource, and the last assignment wins with the same text.
    /// </summary>
    private static string? _cachedHtml;

    public LogViewerMiddleware(RequestDelegate next, IConfiguration configuration)
    {
        _next = next;
        // The folder is resolved against the process working directory at construction time, so
        // starting the app from another directory changes which folder is read.
        _logFolder = Path.Combine(Directory.GetCurrentDirectory(), "Log");
        _apiKey = configuration["LogViewer:ApiKey"] ?? string.Empty;
    }

    public async Task Invoke(HttpContext context)
    {
        // Matching is exact and case-insensitive. /logs and /logs/ serve the page, while a path
        // such as /logs/other matches neither branch and falls through to the next middleware.
        var path = context.Request.Path.Value ?? string.Empty;

        // ── HTML ──────────────────────────────────────────────────────────────
        if (path.Equals("/logs", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/logs/", StringComparison.OrdinalIgnoreCase))
        {
            await ServeHtmlAsync(context);
            return;
        }

        // ── JSON API ──────────────────────────────────────────────────────────
        if (path.StartsWith("/logs/api/", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/logs/api", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsAuthorized(context))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsJsonAsync(new { error = "Unauthorized – provide a valid key via ?key= or X-Log-Key header" }, _webOpts);
                return;
            }

            context.Response.ContentType = "application/json";
            // no-store stops browsers and proxies from reusing an earlier response when the same
            // API URL is polled again.
            context.Response.Headers["Cache-Control"] = "no-store";

            // The sub-route is trimmed of slashes and lowercased, so /logs/api/Entries/ gives
            // "entries". Both /logs/api and /logs/api/ give an empty sub-route and reach the 404
            // branch.
            var subRoute = path.Length > "/logs/api/".Length
                ? path[("/logs/api/".Length)..].Trim('/').ToLowerInvariant()
                : string.Empty;

            switch (subRoute)
            {
                case "entries":
                    await HandleEntriesAsync(context);
                    break;
                case "stats":
                    await HandleStatsAsync(context);
                    break;
                case "systems":
                    await HandleSystemsAsync(context);
                    break;
                case "dates":
                    await HandleDatesAsync(context);
                    break;
                default:
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    await context.Response.WriteAsJsonAsync(new { error = "Unknown API route" }, _webOpts);
                    break;
            }

            return;
        }

        await _next(context);
    }

    // ── Auth ──────────────────────────────────────────────────────────────────

    private bool IsAuthorized(HttpContext context)
    {
        if (string.IsNullOrEmpty(_apiKey))
            return false;

        // The header takes precedence. A header that is present but empty still yields an empty
        // string, so the query key is then never consulted. The final comparison is ordinal and
        // case-sensitive.
        var key = context.Request.Headers["X-Log-Key"].FirstOrDefault()
               ?? context.Request.Query["key"].FirstOrDefault()
               ?? string.Empty;

        return key == _apiKey;
    }

    // ── Route handlers ────────────────────────────────────────────────────────

    private static async Task ServeHtmlAsync(HttpContext context)
    {
        // The page is served only when the user query value equals the literal in the comparison.
        // Any other value, or none (which becomes Guest), gets a plain-text 403.
        var user = context.Request.Query["user"].FirstOrDefault() ?? "Guest";
        if (user == "<LOG_VIEWER_USER>")
        {
            _cachedHtml ??= LoadEmbeddedHtml();

            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(_cachedHtml, System.Text.Encoding.UTF8);
        }
        else
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsync("Forbidden");
        }
    }

    private static string LoadEmbeddedHtml()
    {
        var assembly = typeof(LogViewerMiddleware).Assembly;
        const string resource = "Utility.Middlewares.v2.html";
        using var stream = assembly.GetManifestResourceStream(resource);
        // A missing resource yields this inline error page, and it is cached in _cachedHtml for
        // the life of the process just like the real page.
        if (stream == null) return "<h1>Log viewer HTML not found. Ensure v2.html is marked as EmbeddedResource.</h1>";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private async Task<List<LogEntry>> ReadEntriesAsync(string filePath, DateTime? since)
    {
        if (!File.Exists(filePath))
            return new List<LogEntry>();

        List<string> lines;

        await _fileLock.WaitAsync();
        try
        {
            var lastWrite = File.GetLastWriteTimeUtc(filePath);
            // Cached lines are reused only when the stored last-write time matches exactly. Any
            // change to the file causes a full reread of its contents.
            if (_fileCache.TryGetValue(filePath, out var cached) && cached.LastModUtc == lastWrite)
            {
                lines = cached.Lines;
            }
            else
            {
                // FileShare.ReadWrite allows the read even while the logger still holds the file
                // open for writing.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fs, System.Text.Encoding.UTF8);
                var text = await reader.ReadToEndAsync();
                // Splitting on '\n' leaves a trailing '\r' on CRLF lines, which the JSON parser
                // accepts as whitespace. The same list instance is both cached and returned, so
                // callers must not modify it.
                lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                _fileCache[filePath] = (lastWrite, lines);
            }
        }
        finally
        {
            _fileLock.Release();
        }

        // Deserialization happens outside the lock, so concurrent requests contend only on the
        // file read and cache update.
        var result = new List<LogEntry>(lines.Count);
        var opts = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            LogEntry? entry;
            // A line that fails to parse is skipped, so one bad line does not fail the whole
            // request.
            try { entry = System.Text.Json.JsonSerializer.Deserialize<LogEntry>(line, opts); }
            catch { continue; }

            if (entry == null) continue;

            // since is exclusive: an entry stamped exactly at since is dropped, so passing the
            // newest timestamp already seen returns only later entries.
            if (since.HasValue && entry.Timestamp <= since.Value) continue;

            result.Add(entry);
        }

        return result;
    }

    /// <summary>
    /// Timestamps go out in round-trip "O" format, which HandleEntriesAsync accepts back as since
    /// through RoundtripKind parsing.
    /// </summary>
    private static LogEntryDto MapToDto(LogEntry e) => new(
        e.Timestamp.ToString("O"),
        e.Level,
        e.Method,
        e.Path,
        e.Query,
        e.StatusCode,
        e.Elapsed,
        e.IP,
        e.UserId,
        e.InstituteId,
        e.TraceId,
        e.SystemName,
        e.Body,
        e.JWT,
        e.MachineName,
        e.Exception,
        e.MessageTemplate
    );

    private async Task HandleEntriesAsync(HttpContext context)
    {
        var q = context.Request.Query;
        // pageSize defaults to 200 when it is missing or non-numeric, and is otherwise clamped to
        // the range 1 to 1000. For example, 5000 becomes 1000 and 0 becomes 1.
        var pageSize = ParseInt(q["pageSize"], 200, 1, 1000);
        var search = q["search"].FirstOrDefault() ?? string.Empty;
        var levelFlt = q["level"].FirstOrDefault() ?? string.Empty;
        var systemFlt = q["system"].FirstOrDefault() ?? string.Empty;
        var dateStr = q["date"].FirstOrDefault() ?? string.Empty;
        var date = DateOnly.TryParse(dateStr, out var d) ? d : DateOnly.FromDateTime(DateTime.UtcNow);
        DateTime? since = null;

        var sinceStr = q["since"].FirstOrDefault();
        if (!string.IsNullOrEmpty(sinceStr) &&
            DateTime.TryParse(sinceStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var sv))
            since = sv;

        var filePath = LogFilePath(date);
        var entries = await ReadEntriesAsync(filePath, since);

        if (!string.IsNullOrEmpty(levelFlt))
            entries = entries.Where(e => string.Equals(e.Level, levelFlt, StringComparison.OrdinalIgnoreCase)).ToList();

        if (!string.IsNullOrEmpty(systemFlt))
            entries = entries.Where(e => string.Equals(e.SystemName, systemFlt, StringComparison.OrdinalIgnoreCase)).ToList();

        // Text fields are matched by case-insensitive substring, while StatusCode is matched as a
        // plain substring of its number. For example, a search for 50 matches both 500 and 502.
        if (!string.IsNullOrEmpty(search))
            entries = entries.Where(e =>
                ContainsI(e.Path, search) ||
                ContainsI(e.IP, search) ||
                ContainsI(e.TraceId, search) ||
                ContainsI(e.Body, search) ||
                ContainsI(e.SystemName, search) ||
                ContainsI(e.Exception, search) ||
                (e.StatusCode?.ToString().Contains(search) ?? false)).ToList();

        List<LogEntryDto> dtos;
        // With since, the oldest pageSize new entries come first, in ascending order. Any newer
        // ones beyond that arrive on a following call that passes the last timestamp returned.
        // Without since, the newest pageSize entries are returned, newest first.
        if (since.HasValue)
        {
            dtos = entries.OrderBy(e => e.Timestamp).Take(pageSize).Select(MapToDto).ToList();
        }
        else
        {
            dtos = entries.OrderByDescending(e => e.Timestamp).Take(pageSize).Select(MapToDto).ToList();
        }

        await context.Response.WriteAsJsonAsync(new { entries = dtos, serverTime = DateTime.UtcNow.ToString("O") }, _webOpts);
    }

    private async Task HandleStatsAsync(HttpContext context)
    {
        var dateStr = context.Request.Query["date"].FirstOrDefault() ?? string.Empty;
        var date = DateOnly.TryParse(dateStr, out var d) ? d : DateOnly.FromDateTime(DateTime.UtcNow);
        var entries = await ReadEntriesAsync(LogFilePath(date), null);

        // Bucket by hour (0-23) per level category
        var hourlyInfo = new int[24];
        var hourlyWarn = new int[24];
        var hourlyError = new int[24];

        foreach (var e in entries)
        {
            // Buckets use the hour of Timestamp exactly as deserialized, with no time-zone
            // conversion.
            int h = e.Timestamp.Hour;
            // Level matching is exact and case-sensitive. WARN, ERROR and FATAL get their own
            // buckets, and every other level, including lowercase or unknown ones, goes into
            // hourlyInfo. The info total below counts only INFO and DEBUG, so hourlyInfo can sum
            // higher than info.
            switch (e.Level)
            {
                case "WARN": hourlyWarn[h]++; break;
                case "ERROR": case "FATAL": hourlyError[h]++; break;
                default: hourlyInfo[h]++; break;
            }
        }

        await context.Response.WriteAsJsonAsync(new
        {
            totalToday = entries.Count,
            info = entries.Count(e => e.Level is "INFO" or "DEBUG"),
            warn = entries.Count(e => e.Level == "WARN"),
            error = entries.Count(e => e.Level is "ERROR" or "FATAL"),
            hourlyInfo,
            hourlyWarn,
            hourlyError
        }, _webOpts);
    }

    private async Task HandleSystemsAsync(HttpContext context)
    {
        var dateStr = context.Request.Query["date"].FirstOrDefault() ?? string.Empty;
        var date = DateOnly.TryParse(dateStr, out var d) ? d : DateOnly.FromDateTime(DateTime.UtcNow);
        var entries = await ReadEntriesAsync(LogFilePath(date), null);

        // Distinct is case-insensitive and keeps the first casing it sees for each name. The
        // result is then sorted with the default string comparer.
        var systems = entries
            .Select(e => e.SystemName)
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();

        await context.Response.WriteAsJsonAsync(systems, _webOpts);
    }

    private async Task HandleDatesAsync(HttpContext context)
    {
        // Scan the log folder for dated log files
        var dates = new List<string>();
        if (Directory.Exists(_logFolder))
        {
            // Each '?' matches exactly one character, so only names with eight characters between
            // app_log_ and .json are listed. Sorting the full paths in descending order puts the
            // newest yyyyMMdd dates first.
            var files = Directory.GetFiles(_logFolder, "app_log_????????.json");
            foreach (var f in files.OrderByDescending(x => x))
            {
                var name = Path.GetFileNameWithoutExtension(f); // app_log_YYYYMMDD
                // app_log_ is eight characters long, so a 16-character name ends in the date
                // stamp. Names whose last eight characters do not parse as a yyyyMMdd date are
                // skipped.
                var stamp = name.Length >= 16 ? name[^8..] : string.Empty;
                if (DateOnly.TryParseExact(stamp, "yyyyMMdd", out var dt))
                    dates.Add(dt.ToString("yyyy-MM-dd"));
            }
        }

        await context.Response.WriteAsJsonAsync(dates, _webOpts);
    }

    // ── Utilities ─────────────────────────────────────────────────────────────

    private string LogFilePath(DateOnly date) =>
        Path.Combine(_logFolder, $"app_log_{date:yyyyMMdd}.json");

    /// <summary>
    /// A null field never matches the search.
    /// </summary>
    private static bool ContainsI(string? haystack, string needle) =>
        haystack?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false;

    private static int ParseInt(Microsoft.Extensions.Primitives.StringValues sv, int defaultVal, int min, int max)
    {
        // An integer outside the range min to max is clamped rather than rejected. Only a missing
        // or non-integer value falls back to the default.
        if (int.TryParse(sv.FirstOrDefault(), out var v))
            return Math.Clamp(v, min, max);
        return defaultVal;
    }
}
