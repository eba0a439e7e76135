namespace Utility.Services.TinyUrl;

/// <summary>
/// Bound from the "BaseUrls" configuration section.
/// </summary>
public sealed class TinyUrlOptions
{
    public const string SectionName = "BaseUrls";

    /// <summary>
    /// The trailing slash is optional; BuildShortUrl trims it before appending the code.
    /// </summary>
    public string TinyUrl { get; set; } = "https://localhost:5001/";

    /// <summary>Maximum number of collision retries when generating short codes.</summary>
    public int MaxGenerationAttempts { get; set; } = 5;

    /// <summary>Default short code length.</summary>
    public int ShortCodeLength { get; set; } = 7;
    /// <summary>
    /// When true, shortening a URL already held by an active entry returns that entry's code rather
    /// than a new one.
    /// </summary>
    public bool ReuseExistingShortCodes { get; set; } = true;

}
