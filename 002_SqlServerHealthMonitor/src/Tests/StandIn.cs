using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SqlServerStandIn;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// The monitored-server stand-in (stubs/SqlServerStandIn) inside the test process, on a free local
/// port, answering from its data files.
/// </summary>
public sealed class StandIn : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public StandIn()
    {
        var folder = typeof(DataStore).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "DataDirectory").Value!;
        var store = new DataStore(folder);
        var answerer = new StatementAnswerer(store);
        _listener.Start();
        ConnectionString = $"Server=127.0.0.1,{((IPEndPoint)_listener.LocalEndpoint).Port};User ID=monitor;Password=x;Encrypt=False";
        _ = Task.Run(async () =>
        {
            var spid = 50;
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                client.NoDelay = true;
                _ = Task.Run(new TdsConnection(client, Interlocked.Increment(ref spid), answerer, store).RunAsync);
            }
        });
    }

    public string ConnectionString { get; }

    public void Dispose() => _listener.Stop();
}
