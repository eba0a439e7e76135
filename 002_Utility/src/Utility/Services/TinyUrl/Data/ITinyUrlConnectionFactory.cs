/*
 * Supplies database connections for the short-URL store, either unopened or already opened
 * asynchronously with cancellation support.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Utility.Services.TinyUrl.Data
{
    public interface ITinyUrlConnectionFactory
    {
        IDbConnection CreateConnection();
        Task<IDbConnection> CreateOpenConnectionAsync(CancellationToken cancellationToken = default);
    }
}
