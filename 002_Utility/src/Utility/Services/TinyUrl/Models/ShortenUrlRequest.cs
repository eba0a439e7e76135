using System.ComponentModel.DataAnnotations;

namespace Utility.Services.TinyUrl.Models;

/// <summary>
/// Payload for the shorten-URL endpoint.
/// </summary>
public sealed class ShortenUrlRequest
{
    /// <summary>Target URL (desktop / default destination).</summary>
    [Required]
    [Url]
    [MaxLength(2048)]
    public string LongUrl { get; set; } = string.Empty;

    /// <summary>
    /// Optional; when blank, Android visitors get LongUrl.
    /// </summary>
    [MaxLength(2048)]
    public string? AndroidLongUrl { get; set; }

    [MaxLength(2048)]
    public string? IosLongUrl { get; set; }

    /// <summary>
    /// Optional custom alias. Must match the route constraint: 3–16 chars of [A-Za-z0-9_-].
    /// </summary>
    [RegularExpression(@"^[A-Za-z0-9_-]{3,16}$",
        ErrorMessage = "CustomAlias must be 3-16 characters of letters, digits, '-' or '_'.")]
    public string? CustomAlias { get; set; }

    /// <summary>Optional absolute expiry time (UTC).</summary>
    public DateTime? ExpiresAtUtc { get; set; }

    /// <summary>Optional maximum number of redirects allowed.</summary>
    [Range(1, int.MaxValue)]
    public int? MaxClicks { get; set; }

    /// <summary>Optional creator/user identifier for ownership tracking.</summary>
    [MaxLength(64)]
    public string? CreatedByUserId { get; set; }
}
