/*
 * Reads and writes short-link rows in tbltinyUrls through Dapper. Each call opens a new connection
 * from the injected factory and disposes it when the method ends. Lookups by short code come in a
 * raw form and a live form. The live form, the hash lookup and the click consumer share one test:
 * IsActive set, ExpiresAtUtc absent or ahead of the database UTC clock, and ClickCount below
 * MaxClicks when a cap exists. Insert returns the Id of the new row. Click consumption checks and
 * increments in a single UPDATE, so the check and the count change happen in one statement.
 */
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Utility.Services.TinyUrl.Models;

namespace Utility.Services.TinyUrl.Data.Repositories;

/// <summary>
/// Dapper-based implementation against SQL Server.
/// </summary>
public sealed class UrlRepository : IUrlRepository
{
    private readonly ITinyUrlConnectionFactory _connectionFactory;

    /// <summary>
    /// This column list is spliced into each SELECT by constant interpolation. Dapper maps the
    /// columns to UrlEntry by name, so these names must match its properties.
    /// </summary>
    private const string UrlColumns = @"
            Id, ShortCode, LongUrl, AndroidLongUrl, IosLongUrl, LongUrlHash, CreatedByUserId,
            CreatedAtUtc, ExpiresAtUtc, IsActive, ClickCount, MaxClicks, LastAccessedUtc";

    public UrlRepository(ITinyUrlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns the row whatever its active, expiry or click state, or null when none matches.
    /// QuerySingleOrDefault throws if more than one row matches.
    /// </summary>
    public async Task<UrlEntry?> GetByShortCodeAsync(string shortCode, CancellationToken ct = default)
    {
        const string sql = $@"
            SELECT  {UrlColumns}
            FROM    tbltinyUrls
            WHERE   ShortCode = @ShortCode;";

        using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        return await connection.QuerySingleOrDefaultAsync<UrlEntry>(
            new CommandDefinition(sql, new { ShortCode = shortCode }, cancellationToken: ct));
    }

    /// <summary>
    /// Same lookup, but the result is null unless the link is live: active, not expired and under
    /// its click cap.
    /// </summary>
    public async Task<UrlEntry?> GetActiveByShortCodeAsync(string shortCode, CancellationToken ct = default)
    {
        const string sql = $@"
            SELECT  {UrlColumns}
            FROM    tbltinyUrls
            WHERE   ShortCode = @ShortCode
              AND   IsActive  = 1
              AND   (ExpiresAtUtc IS NULL OR ExpiresAtUtc > SYSUTCDATETIME())
              AND   (MaxClicks IS NULL OR ClickCount < MaxClicks);";

        using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        return await connection.QuerySingleOrDefaultAsync<UrlEntry>(
            new CommandDefinition(sql, new { ShortCode = shortCode }, cancellationToken: ct));
    }

    /// <summary>
    /// When several live rows share a hash, TOP 1 ordered by newest CreatedAtUtc picks the most
    /// recent one. This keeps QuerySingleOrDefault from seeing more than one row.
    /// </summary>
    public async Task<UrlEntry?> GetByLongUrlHashAsync(byte[] longUrlHash, CancellationToken ct = default)
    {
        const string sql = $@"
            SELECT TOP 1
                    {UrlColumns}
            FROM    tbltinyUrls
            WHERE   LongUrlHash = @LongUrlHash
              AND   IsActive    = 1
              AND   (ExpiresAtUtc IS NULL OR ExpiresAtUtc > SYSUTCDATETIME())
              AND   (MaxClicks IS NULL OR ClickCount < MaxClicks)
            ORDER   BY CreatedAtUtc DESC;";

        using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        return await connection.QuerySingleOrDefaultAsync<UrlEntry>(
            new CommandDefinition(sql, new { LongUrlHash = longUrlHash }, cancellationToken: ct));
    }

    /// <summary>
    /// CASE EXISTS yields 0 or 1, which Dapper converts to bool. Every row counts here, live or
    /// not, so expired or exhausted codes still read as taken.
    /// </summary>
    public async Task<bool> ShortCodeExistsAsync(string shortCode, CancellationToken ct = default)
    {
        using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = @"
            SELECT  CASE WHEN EXISTS (
                        SELECT 1 FROM tbltinyUrls WHERE ShortCode = @ShortCode
                    ) THEN 1 ELSE 0 END;";

        return await connection.ExecuteScalarAsync<bool>(
            new CommandDefinition(sql, new { ShortCode = shortCode }, cancellationToken: ct));
    }

    /// <summary>
    /// Columns not listed here take whatever the table supplies. OUTPUT INSERTED.Id hands back the
    /// new row's Id as the scalar result.
    /// </summary>
    public async Task<long> InsertAsync(UrlEntry entry, CancellationToken ct = default)
    {
        const string sql = @"
            INSERT INTO tbltinyUrls
                (ShortCode, LongUrl, AndroidLongUrl, IosLongUrl, LongUrlHash, CreatedByUserId, ExpiresAtUtc, MaxClicks)
            OUTPUT  INSERTED.Id
            VALUES  (@ShortCode, @LongUrl, @AndroidLongUrl, @IosLongUrl, @LongUrlHash, @CreatedByUserId, @ExpiresAtUtc, @MaxClicks);";

        using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        return await connection.ExecuteScalarAsync<long>(
            new CommandDefinition(sql, new
            {
                entry.ShortCode,
                entry.LongUrl,
                entry.AndroidLongUrl,
                entry.IosLongUrl,
                entry.LongUrlHash,
                entry.CreatedByUserId,
                entry.ExpiresAtUtc,
                entry.MaxClicks
            }, cancellationToken: ct));
    }

    /// <summary>
    /// Hard delete. Returns true when at least one row was removed and false for an unknown code.
    /// </summary>
    public async Task<bool> DeleteByShortCodeAsync(string shortCode, CancellationToken ct = default)
    {
        using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = "DELETE FROM tbltinyUrls WHERE ShortCode = @ShortCode;";

        var rows = await connection.ExecuteAsync(
            new CommandDefinition(sql, new { ShortCode = shortCode }, cancellationToken: ct));

        return rows > 0;
    }

    /// <summary>
    /// Only a live row is updated. The CASE sees the pre-update ClickCount: with MaxClicks 3 and
    /// ClickCount 2, the count becomes 3 and IsActive drops to 0 on that same click. OUTPUT returns
    /// just the three URL columns, so the other UrlEntry properties keep their defaults. The result
    /// is null when no live row matched.
    /// </summary>
    public async Task<UrlEntry?> TryConsumeClickAsync(string shortCode, CancellationToken ct = default)
    {
        const string sql = @"
            UPDATE  tbltinyUrls
            SET     ClickCount = ClickCount + 1,
                    LastAccessedUtc = SYSUTCDATETIME(),
                    IsActive = CASE
                        WHEN MaxClicks IS NOT NULL AND ClickCount + 1 >= MaxClicks THEN 0
                        ELSE IsActive
                    END
            OUTPUT  INSERTED.LongUrl, INSERTED.AndroidLongUrl, INSERTED.IosLongUrl
            WHERE   ShortCode = @ShortCode
              AND   IsActive = 1
              AND   (ExpiresAtUtc IS NULL OR ExpiresAtUtc > SYSUTCDATETIME())
              AND   (MaxClicks IS NULL OR ClickCount < MaxClicks);";

        using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);

        return await connection.QuerySingleOrDefaultAsync<UrlEntry>(
            new CommandDefinition(sql, new { ShortCode = shortCode }, cancellationToken: ct));
    }
}
