/*
 * Defines data access for short-URL entries. Entries can be looked up by short code, by short code
 * among active entries only, or by a byte-array hash of the long URL. It also checks whether a
 * code exists, inserts an entry and returns a long, deletes by code and returns success as a bool,
 * and consumes a click, returning an entry.
 */
using System.Threading;
using System.Threading.Tasks;
using Utility.Services.TinyUrl.Models;

namespace Utility.Services.TinyUrl.Data.Repositories
{
    public interface IUrlRepository
    {
        Task<UrlEntry> GetByShortCodeAsync(string shortCode, CancellationToken ct = default);
        Task<UrlEntry> GetActiveByShortCodeAsync(string shortCode, CancellationToken ct = default);
        Task<UrlEntry> GetByLongUrlHashAsync(byte[] longUrlHash, CancellationToken ct = default);
        Task<bool>     ShortCodeExistsAsync(string shortCode, CancellationToken ct = default);
        Task<long>     InsertAsync(UrlEntry entry, CancellationToken ct = default);
        Task<bool>     DeleteByShortCodeAsync(string shortCode, CancellationToken ct = default);
        Task<UrlEntry> TryConsumeClickAsync(string shortCode, CancellationToken ct = default);
    }
}
