namespace Utility.Services.TinyUrl.Models;

/// <summary>
/// Optional click log row for /{shortCode}/stats when extended analytics are enabled.
/// </summary>
public sealed class UrlClick
{
    public long Id { get; set; }
    /// <summary>
    /// Matches UrlEntry.Id.
    /// </summary>
    public long UrlId { get; set; }
    public DateTime ClickedUtc { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? Referer { get; set; }
    public string? CountryCode { get; set; }
}
