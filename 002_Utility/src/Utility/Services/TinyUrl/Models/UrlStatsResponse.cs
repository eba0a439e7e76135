/*
 * Reports a short link's destinations, usage, cap, dates and active state, as built from the
 * unfiltered lookup.
 */
namespace Utility.Services.TinyUrl.Models;

/// <summary>
/// Response payload for the stats endpoint.
/// </summary>
public sealed class UrlStatsResponse
{
    public string ShortCode { get; set; } = string.Empty;
    public string LongUrl { get; set; } = string.Empty;
    public string? AndroidLongUrl { get; set; }
    public string? IosLongUrl { get; set; }
    public long ClickCount { get; set; }
    public int? MaxClicks { get; set; }
    /// <summary>
    /// MaxClicks minus ClickCount, floored at zero, or null when no cap is set.
    /// </summary>
    public int? RemainingClicks { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? LastAccessedUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public bool IsActive { get; set; }
}
