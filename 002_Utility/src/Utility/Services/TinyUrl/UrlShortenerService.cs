/*
 * Creates and resolves short links on top of the repository. Shortening first normalizes the long
 * URL and hashes it with SHA-256. It then takes one of three paths: a caller-chosen alias, reuse
 * of a live row with the same hash and the exact URL, or random codes from the generator retried
 * on collision up to the configured limit. Redirects go through the repository's single-statement
 * click consumer, and the device resolver then picks the Android, iOS or default target. Stats and
 * delete pass straight through to the repository.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Utility.Services.TinyUrl.Data.Repositories;
using Utility.Services.TinyUrl.Models;

namespace Utility.Services.TinyUrl;

/// <summary>
/// Core business logic for shortening and resolving URLs.
/// </summary>
public sealed class UrlShortenerService : IUrlShortenerService
{
    private readonly IUrlRepository _repository;
    private readonly IShortCodeGenerator _generator;
    private readonly TinyUrlOptions _options;
    private readonly ILogger<UrlShortenerService> _logger;

    public UrlShortenerService(
        IUrlRepository repository,
        IShortCodeGenerator generator,
        IOptions<TinyUrlOptions> options,
        ILogger<UrlShortenerService> logger)
    {
        _repository = repository;
        _generator = generator;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<ShortenUrlResponse> ShortenAsync(
        ShortenUrlRequest request, CancellationToken ct = default)
    {
        var longUrl = NormalizeUrl(request.LongUrl);
        var longUrlHash = HashUrl(longUrl);

        // Custom alias: caller wants a specific code.
        if (!string.IsNullOrWhiteSpace(request.CustomAlias))
        {
            // Aliases skip the reuse step, so one long URL can hold an alias and a random code
            // side by side.
            return await CreateWithCustomAliasAsync(longUrl, longUrlHash, request, ct);
        }

        // Reuse existing code for the same target URL when enabled.
        if (_options.ReuseExistingShortCodes)
        {
            var existing = await _repository.GetByLongUrlHashAsync(longUrlHash, ct);
            // The ordinal check rejects a hash match whose stored URL differs. On reuse, the
            // response carries the existing row's platform URLs, expiry and cap, not this
            // request's.
            if (existing != null && string.Equals(existing.LongUrl, longUrl, StringComparison.Ordinal))
            {
                _logger.LogInformation("Reusing short code {ShortCode} for existing long URL.", existing.ShortCode);
                return ToResponse(existing);
            }
        }

        // Generate a unique random short code (retry on collision).
        for (var attempt = 1; attempt <= _options.MaxGenerationAttempts; attempt++)
        {
            // Each attempt draws a fresh code of the configured length (7 by default), and a taken
            // code just uses up one attempt. If MaxGenerationAttempts is 0 or less the loop never
            // runs and the method throws.
            var shortCode = _generator.Generate(_options.ShortCodeLength);

            if (await _repository.ShortCodeExistsAsync(shortCode, ct))
            {
                _logger.LogDebug("Short code collision on attempt {Attempt}: {ShortCode}", attempt, shortCode);
                continue;
            }

            var entry = BuildEntry(shortCode, longUrl, longUrlHash, request);
            // The database Id is copied back. The response's CreatedAtUtc is the UtcNow set in
            // BuildEntry, not the database value.
            entry.Id = await _repository.InsertAsync(entry, ct);
            return ToResponse(entry);
        }

        throw new InvalidOperationException(
            $"Failed to generate a unique short code after {_options.MaxGenerationAttempts} attempts.");
    }

    /// <summary>
    /// Returns only live links, and null covers missing, inactive, expired and exhausted alike. No
    /// click is counted.
    /// </summary>
    public Task<UrlEntry?> ResolveAsync(string shortCode, CancellationToken ct = default) =>
        _repository.GetActiveByShortCodeAsync(shortCode, ct);

    public async Task<UrlStatsResponse?> GetStatsAsync(string shortCode, CancellationToken ct = default)
    {
        // Uses the unfiltered lookup so stats still appear for expired, inactive or exhausted
        // links.
        var entry = await _repository.GetByShortCodeAsync(shortCode, ct);
        if (entry == null) return null;

        return new UrlStatsResponse
        {
            ShortCode = entry.ShortCode,
            LongUrl = entry.LongUrl,
            AndroidLongUrl = entry.AndroidLongUrl,
            IosLongUrl = entry.IosLongUrl,
            ClickCount = entry.ClickCount,
            MaxClicks = entry.MaxClicks,
            RemainingClicks = GetRemainingClicks(entry),
            CreatedAtUtc = entry.CreatedAtUtc,
            LastAccessedUtc = entry.LastAccessedUtc,
            ExpiresAtUtc = entry.ExpiresAtUtc,
            IsActive = entry.IsActive
        };
    }

    public Task<bool> DeleteAsync(string shortCode, CancellationToken ct = default) =>
        _repository.DeleteByShortCodeAsync(shortCode, ct);

    public async Task<RedirectConsumeResult?> TryConsumeClickAsync(
        string shortCode, string userAgent, CancellationToken ct = default)
    {
        // The repository increments and reads in one step. Null here means the code is missing or
        // no longer live.
        var entry = await _repository.TryConsumeClickAsync(shortCode, ct);
        if (entry != null)
        {
            // The entry holds only the URL columns from the UPDATE's OUTPUT, which is all the
            // resolver reads.
            var targetUrl = DeviceUrlResolver.Resolve(entry, userAgent);
            return RedirectConsumeResult.Success(targetUrl);
        }

        // Short code exists but is inactive / expired / limit reached.
        if (!await _repository.ShortCodeExistsAsync(shortCode, ct))
        {
            // A second query separates the two cases; null lets the caller answer not-found.
            return null; // not found
        }

        // Denied marks a known code that is inactive, expired or out of clicks.
        return RedirectConsumeResult.Denied();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private async Task<ShortenUrlResponse> CreateWithCustomAliasAsync(
        string longUrl, byte[] longUrlHash, ShortenUrlRequest request, CancellationToken ct)
    {
        // alias already validated by [RegularExpression] on the request model
        var alias = request.CustomAlias!;

        // Any existing row, even an expired or inactive one, blocks the alias.
        if (await _repository.ShortCodeExistsAsync(alias, ct))
        {
            throw new InvalidOperationException($"The custom alias '{alias}' is already in use.");
        }

        var entry = BuildEntry(alias, longUrl, longUrlHash, request);
        entry.Id = await _repository.InsertAsync(entry, ct);
        return ToResponse(entry);
    }

    /// <summary>
    /// IsActive and CreatedAtUtc are set here for the response only; the insert does not send them.
    /// </summary>
    private static UrlEntry BuildEntry(
        string shortCode, string longUrl, byte[] longUrlHash, ShortenUrlRequest request) =>
        new()
        {
            ShortCode = shortCode,
            LongUrl = longUrl,
            AndroidLongUrl = request.AndroidLongUrl,
            IosLongUrl = request.IosLongUrl,
            LongUrlHash = longUrlHash,
            CreatedByUserId = request.CreatedByUserId,
            ExpiresAtUtc = request.ExpiresAtUtc,
            MaxClicks = request.MaxClicks,
            IsActive = true,
            CreatedAtUtc = DateTime.UtcNow
        };

    private ShortenUrlResponse ToResponse(UrlEntry entry) =>
        new()
        {
            ShortCode = entry.ShortCode,
            ShortUrl = BuildShortUrl(entry.ShortCode),
            LongUrl = entry.LongUrl,
            AndroidLongUrl = entry.AndroidLongUrl,
            IosLongUrl = entry.IosLongUrl,
            CreatedAtUtc = entry.CreatedAtUtc,
            ExpiresAtUtc = entry.ExpiresAtUtc,
            MaxClicks = entry.MaxClicks
        };

    /// <summary>
    /// Example: MaxClicks 5 and ClickCount 7 give max(0, -2) = 0. A ClickCount above int.MaxValue
    /// is clamped before the cast.
    /// </summary>
    private static int? GetRemainingClicks(UrlEntry entry) =>
        entry.MaxClicks.HasValue
            ? Math.Max(0, entry.MaxClicks.Value - (int)Math.Min(entry.ClickCount, int.MaxValue))
            : null;

    private string BuildShortUrl(string shortCode) =>
        $"{_options.TinyUrl.TrimEnd('/')}/{shortCode}";

    private static string NormalizeUrl(string url)
    {
        var trimmed = url.Trim();
        // Relative or unparsable input throws ArgumentException before any database work.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed))
        {
            throw new ArgumentException("LongUrl must be an absolute URL.", nameof(url));
        }

        return parsed.ToString();
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the normalized string, giving the value stored in LongUrlHash and
    /// matched for reuse.
    /// </summary>
    private static byte[] HashUrl(string url) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(url));
}
