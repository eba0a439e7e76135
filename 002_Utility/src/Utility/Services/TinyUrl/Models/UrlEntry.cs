/*
 * Maps one tbltinyUrls row. The repository fills it by column name, and it is also built from a
 * request before insert.
 */
using System;

namespace Utility.Services.TinyUrl.Models;

/// <summary>
/// Core TinyUrl domain entity persisted in tbltinyUrls.
/// </summary>
public sealed class UrlEntry
{
    public long Id { get; set; }
    public string ShortCode { get; set; } = string.Empty;
    public string LongUrl { get; set; } = string.Empty;
    public string? AndroidLongUrl { get; set; }
    public string? IosLongUrl { get; set; }
    /// <summary>
    /// Holds the SHA-256 of the normalized long URL, 32 bytes; it stays empty until set.
    /// </summary>
    public byte[] LongUrlHash { get; set; } = Array.Empty<byte>();
    public string? CreatedByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// This is a long while MaxClicks is an int, so remaining clicks are computed with a clamped
    /// conversion.
    /// </summary>
    public long ClickCount { get; set; }
    public int? MaxClicks { get; set; }
    public DateTime? LastAccessedUtc { get; set; }
}
