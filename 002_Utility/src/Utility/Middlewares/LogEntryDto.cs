/*
 * Holds one request log entry as an immutable positional record: HTTP method, path, query, status,
 * timing, caller identifiers, body, token, exception text and message template.
 */
using Dapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Routing;

namespace Utility.Middlewares;

/// <summary>
/// Timestamp is kept as a string; only Timestamp, Level, Method, Path, Query and MessageTemplate
/// are non-nullable.
/// </summary>
internal sealed record LogEntryDto(
    string Timestamp,
    string Level,
    string Method,
    string Path,
    string Query,
    int? StatusCode,
    long? Elapsed,
    string? Ip,
    string? UserId,
    string? InstituteId,
    string? TraceId,
    string? SystemName,
    string? Body,
    string? Jwt,
    string? MachineName,
    string? Exception,
    string MessageTemplate
);
