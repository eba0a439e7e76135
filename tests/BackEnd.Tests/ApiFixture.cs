/*
 * Starts the API's Program in memory through WebApplicationFactory, with its connection string set
 * to the StandIn database and a known log-viewer key, and shares that one host with every test
 * class in the "api" collection. Client opens a session the way the API expects it: it writes an
 * active tblUserLogs row, then attaches a bearer token for the same user, type and institute.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Utility;

namespace BackEnd.Tests;

/// <summary>
/// The API as Program builds it, over the SQL Server stand-in.
/// </summary>
public sealed class ApiFixture : IDisposable
{
    public const string LogKey = "tests-log-viewer-key";
    public StandIn Db { get; } = new();
    private readonly WebApplicationFactory<Program> _factory;
    public JWTService Jwt { get; }

    public ApiFixture()
    {
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
            b.UseSetting("ConnectionStrings:DefaultConnection", Db.ConnectionString).UseSetting("LogViewer:ApiKey", LogKey));
        // The JWTService reads the host's own IConfiguration, so its tokens carry the Jwt settings
        // the API checks them against. Reading Services also makes the factory start the host.
        Jwt = new JWTService(_factory.Services.GetService(typeof(IConfiguration)) as IConfiguration ?? throw new InvalidOperationException());
    }

    /// <summary>A client carrying a token whose session row is active.</summary>
    public async Task<HttpClient> Client(int userId = 1, int userTypeId = 1, int instituteId = 1)
    {
        // Without this active row, a correctly signed token is still answered with 401, as
        // AuthGateTests shows.
        await Db.Execute("INSERT INTO tblUserLogs (Institute_id, UserTypeId, UserId, IsActive) VALUES (@instituteId, @userTypeId, @userId, 1)",
            new { instituteId, userTypeId, userId });
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            Jwt.GenerateJWT(new JWTClaimsData { UserID = userId, UserTypeID = userTypeId, InstituteID = instituteId }));
        return client;
    }

    public HttpClient CreateClient() => _factory.CreateClient();

    public IServiceProvider Services => _factory.Services;

    public void Dispose()
    {
        // The host is disposed before the database it connects to.
        _factory.Dispose();
        Db.Dispose();
    }
}

[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<ApiFixture>;
