// Stand-in for a monitored SQL Server, used for local runs and tests of the health monitor.
// It is not a database engine: it speaks enough TDS for Microsoft.Data.SqlClient (Encrypt=False)
// and answers every query from the canned server state in data/.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SqlServerStandIn;

var port = 14330;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out var p)) port = p;
    else if (int.TryParse(args[i], out var bare)) port = bare;
}

// data/ in the project folder (edits apply at once), else the copy next to the binary
var dataDirectory = typeof(DataStore).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "DataDirectory")?.Value;
if (dataDirectory == null || !Directory.Exists(dataDirectory)) dataDirectory = Path.Combine(AppContext.BaseDirectory, "data");
var store = new DataStore(dataDirectory);
var answerer = new StatementAnswerer(store);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SqlServerStandIn listening on 127.0.0.1:{port}");

var spid = 0;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    client.NoDelay = true;
    var connection = new TdsConnection(client, 50 + Interlocked.Increment(ref spid) % 30000, answerer, store);
    _ = Task.Run(connection.RunAsync);
}
