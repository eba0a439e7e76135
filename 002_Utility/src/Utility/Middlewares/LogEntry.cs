/*
 * Holds one row of the compact JSON log file: the @-prefixed keys carry timestamp, template, level
 * and exception, and the other properties bind by name. Level maps LevelRaw to a short uppercase
 * label, for example "Warning" to WARN. Empty or null gives INFO, and any other value is simply
 * uppercased, so "Verbose" becomes VERBOSE.
 */
using System;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Utility.Middlewares
{
    // ─────────────────────────────────────────────────────────────────────────
    //  LogEntry — one parsed row from the Serilog JSON trace file
    // ─────────────────────────────────────────────────────────────────────────
    public sealed class LogEntry
    {
        /// <summary>
        /// These keys follow the compact JSON format written by CompactJsonFormatter.
        /// </summary>
        [JsonPropertyName("@t")]  public DateTime  Timestamp   { get; set; }
        [JsonPropertyName("@mt")] public string?   MessageTemplate { get; set; }
        [JsonPropertyName("@l")]  public string?   LevelRaw    { get; set; }
        [JsonPropertyName("@x")]  public string?   Exception   { get; set; }

        // Custom properties written by LoggingMiddleware
        public string? Method      { get; set; }
        public string? Path        { get; set; }
        public string? Query       { get; set; }
        /// <summary>
        /// The nullable type leaves StatusCode and Elapsed null on rows not written by the request
        /// logger, rather than zero.
        /// </summary>
        public int?    StatusCode  { get; set; }
        public long?   Elapsed     { get; set; }
        public string? IP          { get; set; }
        public string? UserId      { get; set; }
        public string? InstituteId { get; set; }
        public string? TraceId     { get; set; }
        public string? SystemName  { get; set; }
        public string? Body        { get; set; }
        public string? JWT         { get; set; }
        public string? MachineName { get; set; }

        /// <summary>Normalised log level label for UI filtering.</summary>
        [JsonIgnore]
        public string Level => LevelRaw switch
        {
            "" or "Information" => "INFO",
            "Warning"           => "WARN",
            "Error"             => "ERROR",
            "Fatal"             => "FATAL",
            "Debug"             => "DEBUG",
            _                   => LevelRaw?.ToUpperInvariant() ?? "INFO"
        };
    }
}
