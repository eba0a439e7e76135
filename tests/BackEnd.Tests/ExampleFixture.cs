/*
 * Hosts the example program that uses the Utility library, reached through the example extern
 * alias so that its Program does not clash with the API's Program. Its database, short-link base,
 * email, push and token settings all point at local endpoints: a providers process on a free port,
 * which appends the messages it receives to a temp records file, and a generated service-account
 * key file whose token_uri leads back to that process. Tests in the "example" collection share one
 * instance and read what was sent through Records. Dispose stops the host, kills the process tree
 * and deletes both temp files.
 */
extern alias example;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;

namespace BackEnd.Tests;

/// <summary>
/// The Utility example as its Program joins it, over the SQL Server stand-in and the providers
/// stand-in, with a throwaway service-account key whose token_uri points at the providers.
/// </summary>
public sealed class ExampleFixture : IDisposable
{
    public const string AccessKey = "dGOasRWhp45wmR7tV7Yyz5Dtl9Z7";
    private readonly WebApplicationFactory<example::Program> _factory;
    private readonly Process _providers;
    private readonly string _records = Path.GetTempFileName();
    private readonly string _keyFile = Path.GetTempFileName();

    public StandIn Db { get; } = new();

    public ExampleFixture()
    {
        // The port is chosen before launch so that the same address can go into the key file and
        // into every host setting below.
        var port = StandIn.FreePort();
        // The process receives its port, the records path and AccessKey. The same AccessKey also
        // goes into the email connection string, so both sides hold one value.
        _providers = StandIn.Launch("Providers.dll", port.ToString(), _records, AccessKey);
        var providers = $"http://127.0.0.1:{port}";
        File.WriteAllText(_keyFile, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["project_id"] = "school-app",
            ["private_key_id"] = "tests",
            ["private_key"] = RSA.Create(2048).ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "push@school-app.iam.gserviceaccount.com",
            ["token_uri"] = providers + "/token",
        }));
        // UseSetting overrides the program's configuration before the host is built, so every
        // service sees these values from its first request.
        _factory = new WebApplicationFactory<example::Program>().WithWebHostBuilder(b => b
            .UseSetting("ConnectionStrings:DefaultConnection", Db.ConnectionString)
            .UseSetting("BaseUrls:TinyUrl", "http://short.test/")
            .UseSetting("Communication:Email:ConnectionString", $"endpoint={providers}/;accesskey={AccessKey}")
            .UseSetting("Communication:Push:FcmBaseAddress", providers)
            .UseSetting("Communication:Push:ServiceAccountKeyPath", _keyFile));
        Providers = providers;
    }

    public string Providers { get; }

    /// <summary>
    /// Redirects are not followed, so tests can read the redirect status and the Location header of
    /// a short-link visit.
    /// </summary>
    public HttpClient CreateClient() => _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public IServiceProvider Services => _factory.Services;

    /// <summary>What the providers stand-in recorded, one object per message.</summary>
    public List<JsonNode> Records(string service) =>
        File.ReadAllLines(_records).Select(l => JsonNode.Parse(l)!).Where(r => (string)r["service"]! == service).Select(r => r["message"]!).ToList();

    public void Dispose()
    {
        _factory.Dispose();
        // Kill(true) also ends any child processes of the launched program.
        _providers.Kill(true);
        Db.Dispose();
        File.Delete(_records);
        File.Delete(_keyFile);
    }
}

[CollectionDefinition("example")]
public sealed class ExampleCollection : ICollectionFixture<ExampleFixture>;
