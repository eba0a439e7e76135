/*
 * Defines the short-URL service that callers use. It shortens a request into a response, resolves
 * a code to its stored entry, reads statistics, deletes by code, and records a click during a
 * redirect. Every member accepts an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Utility.Services.TinyUrl.Models;

namespace Utility.Services.TinyUrl
{
    public interface IUrlShortenerService
    {
        Task<ShortenUrlResponse>     ShortenAsync(ShortenUrlRequest request,         CancellationToken ct = default);
        Task<UrlEntry>               ResolveAsync(string shortCode,                  CancellationToken ct = default);
        /// <summary>
        /// Task? marks the returned task itself as possibly null, unlike the other members.
        /// </summary>
        Task<UrlStatsResponse>?      GetStatsAsync(string shortCode,                 CancellationToken ct = default);
        Task<bool>                   DeleteAsync(string shortCode,                   CancellationToken ct = default);
        /// <summary>
        /// Unlike the repository method of the same name, this one also takes the user agent and
        /// returns a RedirectConsumeResult instead of an entry.
        /// </summary>
        Task<RedirectConsumeResult>  TryConsumeClickAsync(
                                         string shortCode,
                                         string userAgent,
                                         CancellationToken ct = default);
    }
}
