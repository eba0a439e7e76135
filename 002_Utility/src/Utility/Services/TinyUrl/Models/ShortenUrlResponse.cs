namespace Utility.Services.TinyUrl.Models;

/// <summary>
/// Response payload after creating a short URL.
/// </summary>
public sealed class ShortenUrlResponse
{
    public string ShortCode { get; set; } = string.Empty;

    /// <summary>Fully qualified TinyUrl, e.g. https://short.example/aBc12k</summary>
    public string ShortUrl { get; set; } = string.Empty;

    public string LongUrl { get; set; } = string.Empty;

    public string? AndroidLongUrl { get; set; }

    public string? IosLongUrl { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? ExpiresAtUtc { get; set; }

    /// <summary>
    /// Null means redirects are unlimited.
    /// </summary>
    public int? MaxClicks { get; set; }
}
