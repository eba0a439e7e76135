// Stand-in for SQL Server, for local runs and tests: speaks TDS on 127.0.0.1 and runs the T-SQL it
// receives on SQLite. Usage: dotnet run --project stubs/SqlServer -- <port> [file.sql ...]
// The .sql files (batches split by GO lines) are run at start; data lives while the process runs.
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 14333;
var dbFile = Path.Combine(Path.GetTempPath(), $"sqlserver-standin-{port}-{Environment.ProcessId}.db");
var database = new Database(dbFile);
AppDomain.CurrentDomain.ProcessExit += (_, _) => database.Delete();

using (var setup = new Session(database))
{
    foreach (var file in args.Skip(1))
    {
        foreach (var batch in Database.SplitBatches(File.ReadAllText(file)))
        {
            var error = setup.Run(batch, new Dictionary<string, object?>()).OfType<ErrorEvent>().FirstOrDefault();
            if (error != null)
            {
                Console.Error.WriteLine($"{file}: {error.Message}");
                return 1;
            }
        }
    }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsConnection(client, database).Serve());
}
