namespace Utility.Services.TinyUrl.Models;

/// <summary>
/// Result of atomically consuming a redirect for a short code.
/// </summary>
public sealed class RedirectConsumeResult
{
    /// <summary>True when the click was recorded and a redirect may proceed.</summary>
    public bool Allowed { get; init; }

    /// <summary>Target URL when <see cref="Allowed"/> is true.</summary>
    public string? LongUrl { get; init; }

    public static RedirectConsumeResult Success(string longUrl) =>
        new() { Allowed = true, LongUrl = longUrl };

    /// <summary>
    /// Denied carries no URL, so callers must check Allowed before reading LongUrl.
    /// </summary>
    public static RedirectConsumeResult Denied() => new() { Allowed = false };
}
