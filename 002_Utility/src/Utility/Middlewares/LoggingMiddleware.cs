using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Serilog;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Utility.Middlewares
{
    // ─────────────────────────────────────────────────────────────────────────
    //  LoggingMiddleware
    //  • Extracts JWT claims (UserId, InstituteId) from ClaimsPrincipal
    //  • Captures client IP (supports X-Forwarded-For from proxy/nginx)
    //  • Logs method, path, status code, elapsed ms, body (capped at 2 000 chars)
    //  • Masks the values of credential fields (password, secret, token, API key)
    //    in the body and query string before they are logged
    //  • Adds X-Trace-Id response header for cross-service correlation
    // ─────────────────────────────────────────────────────────────────────────
    public class LoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private const int BodyMaxChars = 2000;

        // A JSON string field, or a form / query parameter, whose name holds one of these words
        private const string SecretNames = "password|passwd|pwd|secret|token|apikey|api_key";
        /// <summary>
        /// Masks only string values: "password":"abc" becomes "password":"***". The key only needs
        /// to contain a listed word, so "accessToken" matches. Escaped quotes inside the value are
        /// consumed. Numbers, nulls and objects are left as they are.
        /// </summary>
        private static readonly Regex _secretJsonField = new(
            "(\"[^\"]*(?:" + SecretNames + ")[^\"]*\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Covers query strings and form bodies: "?user=a&amp;api_key=xyz" becomes
        /// "?user=a&amp;api_key=***". Without Multiline, ^ matches only the start of the text,
        /// which covers the first pair of a form body.
        /// </summary>
        private static readonly Regex _secretParameter = new(
            "((?:^|[?&])[\\w.\\-\\[\\]]*(?:" + SecretNames + ")[\\w.\\-\\[\\]]*=)[^&]*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Matched PathString prefixes that should never be logged
        private static readonly string[] _skipPrefixes =
        {
            "/swagger",
            "/health",
            "/logs/api",       // prevent infinite recursion when viewer polls
            "/favicon.ico"
        };

        public LoggingMiddleware(RequestDelegate next) => _next = next;

        public async Task Invoke(HttpContext context)
        {
            // Same prefix rule as JwtMiddleware: no segment boundary, case ignored. "/logs/api" is
            // skipped while the "/logs" page is not.
            string path = context.Request.Path.Value ?? string.Empty;

            // Skip paths that produce no useful log signal
            if (_skipPrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            {
                await _next(context);
                return;
            }

            // Started after the skip check and before the body is read, so Elapsed includes body
            // reading.
            var sw      = Stopwatch.StartNew();
            string traceId = context.TraceIdentifier;
            string ip      = GetClientIp(context);
            string method  = context.Request.Method;
            string query   = Redact(context.Request.QueryString.ToString());

            // JWT token (masked — only first 10 chars)
            string jwt               = MaskToken(context.Request.Headers["Authorization"].ToString());

            // Attach traceId to response so clients can correlate
            context.Response.OnStarting(() =>
            {
                if (!context.Response.Headers.ContainsKey("X-Trace-Id"))
                    context.Response.Headers["X-Trace-Id"] = traceId;
                return Task.CompletedTask;
            });

            // Makes Body seekable. Without it, CanSeek is false and ReadBodyAsync returns an empty
            // string.
            context.Request.EnableBuffering();
            string body = await ReadBodyAsync(context.Request);

            try
            {
                await _next(context);
                sw.Stop();

                // Status and user claims are read after _next, so a principal set further down the
                // pipeline is visible here.
                int statusCode = context.Response.StatusCode;
                string? userId           = context.User?.FindFirst("UserID")?.Value;
                string? instituteId      = context.User?.FindFirst("InstituteID")?.Value;
                // Structured log — Serilog picks up all named properties
                if (statusCode >= 500)
                {
                    Log.Error(
                        "HTTP {Method} {Path}{Query} → {StatusCode} in {Elapsed}ms | IP:{IP} | User:{UserId}/{InstituteId} | Trace:{TraceId}",
                        method, path, query, statusCode, sw.ElapsedMilliseconds,
                        ip, userId, instituteId, traceId);
                }
                else if (statusCode >= 400)
                {
                    // 4xx rows carry the masked JWT prefix and the body instead of the user and
                    // institute ids.
                    Log.Warning(
                        "HTTP {Method} {Path}{Query} → {StatusCode} in {Elapsed}ms | IP:{IP} | JWT:{JWT} | Body:{Body} | Trace:{TraceId}",
                        method, path, query, statusCode, sw.ElapsedMilliseconds,
                        ip, jwt, body, traceId);
                }
                else
                {
                    Log.Information(
                        "HTTP {Method} {Path}{Query} → {StatusCode} in {Elapsed}ms | IP:{IP} | User:{UserId}/{InstituteId} | Trace:{TraceId}",
                        method, path, query, statusCode, sw.ElapsedMilliseconds,
                        ip, userId, instituteId, traceId);
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                Log.Error(ex,
                    "HTTP {Method} {Path}{Query} EXCEPTION after {Elapsed}ms | IP:{IP} | Body:{Body} | Trace:{TraceId}",
                    method, path, query, sw.ElapsedMilliseconds,
                    ip, body, traceId);
                // Rethrown so outer handlers still see the exception. No status code is logged on
                // this path.
                throw;
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static string GetClientIp(HttpContext context)
        {
            // Respect X-Forwarded-For from nginx/load-balancer
            var forwarded = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            // Only the first comma-separated entry is taken as the client address.
            if (!string.IsNullOrWhiteSpace(forwarded))
                return forwarded.Split(',')[0].Trim(); // first IP = original client

            return context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        }

        /// <summary>Masks token body to first 10 chars so secrets never hit log files.</summary>
        private static string MaskToken(string authHeader)
        {
            if (string.IsNullOrEmpty(authHeader) ||
                !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            var raw = authHeader["Bearer ".Length..].Trim();
            // "abcdefghijklmnop" becomes "abcdefghij...". Tokens of 10 chars or fewer are returned
            // whole.
            return raw.Length > 10 ? raw[..10] + "..." : raw;
        }

        /// <summary>Replaces the values of credential fields and parameters with "***".</summary>
        internal static string Redact(string text) =>
            _secretParameter.Replace(_secretJsonField.Replace(text, "$1\"***\""), "$1***");

        private static async Task<string> ReadBodyAsync(HttpRequest request)
        {
            // A null ContentLength, as with chunked bodies, counts as 0, so such bodies are not
            // logged.
            if (request.ContentLength.GetValueOrDefault() == 0 || !request.Body.CanSeek) return string.Empty;

            try
            {
                request.Body.Position = 0;
                using var reader = new StreamReader(
                    request.Body,
                    encoding:             System.Text.Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: true,
                    bufferSize:           4096,
                    leaveOpen:            true);

                // Redaction runs before truncation, so a secret crossing the cut is still masked.
                // A 2500-char body logs as its first 2000 chars plus "...[truncated]".
                string body = Redact(await reader.ReadToEndAsync());
                request.Body.Position = 0; // rewind for downstream middleware

                return body.Length > BodyMaxChars
                    ? body[..BodyMaxChars] + "...[truncated]"
                    : body;
            }
            catch
            {
                // A read failure never stops the request; this placeholder is logged instead.
                return "[body-read-error]";
            }
        }
    }
}
