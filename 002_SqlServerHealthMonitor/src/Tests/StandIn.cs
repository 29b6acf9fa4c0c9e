using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SqlServerStandIn;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// The monitored-server stand-in (stubs/SqlServerStandIn) inside the test process, on a free local
/// port, answering from the data files of one folder: the shipped ones, or a fresh folder of its own.
/// </summary>
public sealed class StandIn : IDisposable
{
    /// <summary>The data files shipped with the stand-in.</summary>
    public static readonly string ShippedData = typeof(DataStore).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "DataDirectory").Value!;

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly bool _ownsFolder;
    private int _writes;

    /// <summary>Answers from the shipped data files.</summary>
    public StandIn() : this(ShippedData, ownsFolder: false) { }

    private StandIn(string folder, bool ownsFolder)
    {
        (Folder, _ownsFolder) = (folder, ownsFolder);
        var store = new DataStore(folder);
        var answerer = new StatementAnswerer(store);
        _listener.Start();
        ConnectionString = $"Server=127.0.0.1,{((IPEndPoint)_listener.LocalEndpoint).Port};User ID=monitor;Password=x;Encrypt=False";
        _ = Task.Run(async () =>
        {
            for (var spid = 51; ; spid++)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                client.NoDelay = true;
                _ = Task.Run(new TdsConnection(client, spid, answerer, store).RunAsync);
            }
        });
    }

    /// <summary>Answers from a new empty folder of its own (see <see cref="Write"/>), deleted on Dispose.</summary>
    public static StandIn Empty() => new(Directory.CreateTempSubdirectory("sshm-standin-").FullName, ownsFolder: true);

    public string Folder { get; }

    public string ConnectionString { get; }

    /// <summary>Writes the data file of an object: a header of "column:type" and tab-separated rows.
    /// Its time stamp moves on with each write, so the stand-in reads it again.</summary>
    public void Write(string name, params string[] lines)
    {
        if (!_ownsFolder) throw new InvalidOperationException("Only a stand-in over a folder of its own takes data files.");
        var path = Path.Combine(Folder, name + ".tsv");
        File.WriteAllLines(path, lines);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(++_writes));
    }

    public void Dispose()
    {
        _listener.Stop();
        if (_ownsFolder)
            try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
