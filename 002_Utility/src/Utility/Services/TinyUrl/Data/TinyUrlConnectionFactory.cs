/*
 * Creates SQL Server connections from a connection string resolved once at construction,
 * preferring TinyUrlDb and falling back to DefaultConnection.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Utility.Services.TinyUrl.Data;

/// <summary>
/// SQL Server connection factory backed by ConnectionStrings:TinyUrlDb or ConnectionStrings:DefaultConnection.
/// </summary>
public sealed class TinyUrlConnectionFactory : ITinyUrlConnectionFactory
{
    private readonly string _connectionString;

    public TinyUrlConnectionFactory(IConfiguration configuration)
    {
        // Throws at construction, not on first use, when neither name is configured.
        _connectionString = configuration.GetConnectionString("TinyUrlDb")
            ?? configuration.GetConnectionString("DefaultConnection")
            ?? throw new System.InvalidOperationException(
                "Connection string 'TinyUrlDb' or 'DefaultConnection' is not configured.");
    }

    /// <summary>
    /// Returns an unopened connection; the caller opens and disposes it.
    /// </summary>
    public IDbConnection CreateConnection() => new SqlConnection(_connectionString);

    /// <summary>
    /// Returns an already-open connection that the caller must dispose, as the repository does with
    /// using.
    /// </summary>
    public async Task<IDbConnection> CreateOpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }
}
