using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Dapper;
using Microsoft.Data.SqlClient;

namespace BackEnd.Tests;

/// <summary>
/// Starts the SQL Server stand-in (stubs/SqlServer) on a free loopback port with the shipped
/// schemas loaded, for the length of a test collection.
/// </summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Computed once, when the class is first used; FindRoot walks up from the test output folder
    /// until it finds the folder holding BackEnd.sln.
    /// </summary>
    public static readonly string Root = FindRoot();
    private readonly Process _process;

    public StandIn()
    {
        var port = FreePort();
        _process = Launch("SqlServer.dll", port.ToString(),
            Path.Combine(Root, "002_Utility/db/schema.sql"), Path.Combine(Root, "001_UserRoleManagementAPI/db/schema.sql"));
        ConnectionString = $"Server=127.0.0.1,{port};Database=BackEnd;User Id=sa;Password=stand-in;Encrypt=False;TrustServerCertificate=True";
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts a stand-in built beside the tests and waits until it says it is listening.</summary>
    public static Process Launch(string dll, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        string? line;
        // Blocks and throws away output lines until one contains "listening"; a null line means
        // the output ended before that.
        while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("listening")) { }
        if (line == null) throw new InvalidOperationException($"{dll} did not start");
        // Keeps draining standard output in the background so the child never stalls writing to a
        // full pipe.
        Task.Run(() => { while (process.StandardOutput.ReadLine() != null) { } });
        return process;
    }

    public string ConnectionString { get; }

    public async Task<int> Execute(string sql, object? param = null)
    {
        await using var c = new SqlConnection(ConnectionString);
        return await c.ExecuteAsync(sql, param);
    }

    public async Task<List<T>> Query<T>(string sql, object? param = null)
    {
        await using var c = new SqlConnection(ConnectionString);
        return (await c.QueryAsync<T>(sql, param)).ToList();
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "BackEnd.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
