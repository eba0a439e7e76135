/*
 * Authenticates requests by validating a JWT taken from the Authorization header or the
 * access_token query parameter, then setting context.User from its claims. Invoke skips the listed
 * path prefixes and any endpoint marked AllowAnonymous. Otherwise, a request with no token goes on
 * unauthenticated. A token that fails validation, the HS256 check or the session lookup ends the
 * pipeline with a JSON 401. The extension class adds the middleware and registers JWTService as
 * scoped, and AttachUserToContextAsync resolves it per request.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace Utility.Middlewares
{
    // ─────────────────────────────────────────────────────────────────────────
    //  JwtMiddleware
    //  Validates JWT in Authorization header or ?access_token query string.
    //  Sets context.User from claims on success.
    //  Returns 401 cleanly if token is expired/invalid or the session is gone.
    // ─────────────────────────────────────────────────────────────────────────
    public class JwtMiddleware
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// Used only to build a JWTService when none is registered in DI.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly ILogger<JwtMiddleware> _logger;

        // Routes that never need JWT (middleware bypasses entirely)
        private static readonly string[] _bypassPrefixes =
        {
            "/swagger",
            "/health",
            "/logs",
            "/favicon.ico"
        };

        public JwtMiddleware(
            RequestDelegate next,
            IConfiguration configuration,
            ILogger<JwtMiddleware> logger)
        {
            _next          = next;
            _configuration = configuration;
            _logger        = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            string path    = context.Request.Path.Value ?? string.Empty;
            string traceId = context.TraceIdentifier;

            // Runs just before headers are sent, so a 401 written here still carries the trace id.
            // The ContainsKey check keeps any value that LoggingMiddleware's identical callback
            // has already set.
            context.Response.OnStarting(() =>
            {
                if (!context.Response.Headers.ContainsKey("X-Trace-Id"))
                    context.Response.Headers["X-Trace-Id"] = traceId;
                return Task.CompletedTask;
            });

            // ── Skip routes that don't need JWT ───────────────────────────
            if (_bypassPrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            {
                // Matching is a case-insensitive prefix test, so "/Swagger/index.html" bypasses,
                // and so do "/healthz" and "/logsarchive".
                await _next(context);
                return;
            }

            // ── Skip if the matched endpoint is explicitly [AllowAnonymous] ─
            var endpoint = context.GetEndpoint();
            // GetEndpoint is null until routing has run, so if this middleware sits before
            // UseRouting, anonymous endpoints still get token checks.
            if (endpoint?.Metadata?.GetMetadata<IAllowAnonymous>() != null)
            {
                await _next(context);
                return;
            }

            // ── Extract token ─────────────────────────────────────────────
            string token = ExtractToken(context);

            // A missing token is not rejected here; the request proceeds with the default User,
            // leaving enforcement to later authorization.
            if (!string.IsNullOrEmpty(token))
            {
                bool valid = await AttachUserToContextAsync(context, token, traceId);
                // False means the pipeline must stop; calling _next would still run the endpoint
                // after the 401.
                if (!valid) return; // 401 already written
            }

            await _next(context);
        }

        // ── Extract Bearer token or ?access_token query param ────────────
        private static string? ExtractToken(HttpContext context)
        {
            // Standard: Authorization: Bearer <token>
            var authHeader = context.Request.Headers["Authorization"].ToString();
            // The header wins over the query string. A "Basic ..." header falls through to the
            // access_token check.
            if (!string.IsNullOrEmpty(authHeader) &&
                authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "bearer  abc " yields "abc".
                return authHeader["Bearer ".Length..].Trim();
            }

            // Query param: ?access_token=xxx
            if (context.Request.Query.TryGetValue("access_token", out var qToken))
                return qToken.ToString();

            return null;
        }

        // ── Validate and attach user ClaimsPrincipal ──────────────────────
        private async Task<bool> AttachUserToContextAsync(
            HttpContext context,
            string token,
            string traceId)
        {
            // Every failure path ends in WriteUnauthorizedAsync, whose false result tells Invoke
            // to stop.
            try
            {
                // Resolve JWTService from DI
                var jwtService = context.RequestServices.GetService<JWTService>()
                                 ?? new JWTService(_configuration);

                var tokenHandler = new JwtSecurityTokenHandler();
                // Throws when the signature, lifetime or other checks in the parameters fail; an
                // expired token arrives as SecurityTokenExpiredException.
                var principal    = tokenHandler.ValidateToken(
                    token,
                    jwtService.BuildValidationParameters(),
                    out var validatedToken);

                // If the handler returns another token type, the cast throws InvalidCastException,
                // which lands in the general catch as "Authentication failed".
                var jwtToken = (JwtSecurityToken)validatedToken;

                // Algorithm guard — reject tokens signed with any other algorithm
                if (jwtToken.Header.Alg != SecurityAlgorithms.HmacSha256)
                {
                    _logger.LogWarning(
                        "JWT algorithm mismatch {Alg} on TraceId={TraceId}",
                        jwtToken.Header.Alg, traceId);
                    // Thrown inside the try, so the SecurityTokenException catch turns it into
                    // "Invalid token". An HS384 token is refused even if its signature checked
                    // out.
                    throw new SecurityTokenException("Unexpected token algorithm");
                }

                // Extract claims and attach to context
                var claims      = jwtToken.Claims;
                // A null result yields a 401 even though the signature and lifetime were valid.
                var jwtSession  = await jwtService.GetJwtSessionData(claims);

                if (jwtSession == null)
                {
                    _logger.LogWarning(
                        "JWT session not found or revoked on TraceId={TraceId}", traceId);
                    return await WriteUnauthorizedAsync(context, "Session expired or revoked");
                }

                // Attach ClaimsPrincipal — accessible via context.User in controllers
                context.User = new ClaimsPrincipal(
                    new ClaimsIdentity(claims, "jwt"));

                // The non-empty authentication type "jwt" makes User.Identity.IsAuthenticated
                // true.
                return true;
            }
            catch (SecurityTokenExpiredException)
            {
                // C# requires this catch before its base type SecurityTokenException. That
                // ordering is what lets expiry get its own message and Information level.
                _logger.LogInformation(
                    "Expired JWT on TraceId={TraceId}", traceId);
                return await WriteUnauthorizedAsync(context, "Token expired");
            }
            catch (SecurityTokenException ex)
            {
                _logger.LogWarning(
                    "Invalid JWT on TraceId={TraceId}: {Reason}", traceId, ex.Message);
                return await WriteUnauthorizedAsync(context, "Invalid token");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "JWT validation error on TraceId={TraceId}", traceId);
                return await WriteUnauthorizedAsync(context, "Authentication failed");
            }
        }

        /// <summary>
        /// Always returns false, so callers can return its result directly. Once the response has
        /// started, headers can't change, so nothing is written.
        /// </summary>
        private static async Task<bool> WriteUnauthorizedAsync(
            HttpContext context, string message)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode  = StatusCodes.Status401Unauthorized;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsJsonAsync(new
                {
                    StatusCode = 401,
                    Message    = message,
                    Timestamp  = DateTime.UtcNow
                });
            }
            return false;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  Extension — single call in Program.cs
    //
    //  app.UseJwtMiddleware();
    //
    //  And register service:
    //  builder.Services.AddJwtServices();
    // ─────────────────────────────────────────────────────────────────────────
    public static class JwtMiddlewareExtensions
    {
        /// <summary>
        /// Inserts JwtMiddleware at the current pipeline position.
        /// </summary>
        public static IApplicationBuilder UseJwtMiddleware(this IApplicationBuilder builder)
            => builder.UseMiddleware<JwtMiddleware>();

        public static IServiceCollection AddJwtServices(this IServiceCollection services)
        {
            // One JWTService per request scope is what GetService finds in
            // AttachUserToContextAsync. Without this registration, each token check builds a new
            // JWTService from IConfiguration.
            services.AddScoped<Utility.JWTService>();
            return services;
        }
    }
}
