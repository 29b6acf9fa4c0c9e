// Stand-in for a monitored SQL Server, used for local runs and tests of the health monitor.
// It is not a database engine: this file speaks the part of TDS 7.4 that Microsoft.Data.SqlClient
// uses with Encrypt=False (PRELOGIN, LOGIN7, SQL batch, RPC, attention).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace SqlServerStandIn;

/// <summary>Per-connection state the statements can see and change.</summary>
public sealed class Session
{
    public string Database { get; set; } = "master";
    public string LoginDatabase { get; set; } = "master";
    public int Spid { get; init; }
    /// <summary>SET SHOWPLAN_XML ON: statements are answered with their plan instead of being run.</summary>
    public bool ShowplanXml { get; set; }
    /// <summary>SET STATISTICS XML ON: each SELECT's result is followed by its plan.</summary>
    public bool StatisticsXml { get; set; }
    /// <summary>SET STATISTICS IO ON: each SELECT sends an info message per table it reads.</summary>
    public bool StatisticsIo { get; set; }
}

/// <summary>One client connection: reads messages, answers them in order, acknowledges attentions.</summary>
public sealed class TdsConnection(TcpClient client, int spid, StatementAnswerer answerer, DataStore store)
{
    // Packet types ([MS-TDS] 2.2.3.1.1).
    const byte SqlBatch = 1, Rpc = 3, TabularResult = 4, Attention = 6, Login7 = 0x10, PreLogin = 0x12;
    const byte StatusEom = 0x01, StatusResetConnection = 0x08, StatusResetConnectionSkipTran = 0x10;
    const ushort CurCmdSelect = 0xC1;

    sealed record Message(byte Type, byte Status, byte[] Payload);

    readonly NetworkStream _stream = client.GetStream();
    readonly Session _session = new() { Spid = spid };
    readonly Channel<Message> _inbox = Channel.CreateUnbounded<Message>();
    CancellationTokenSource _request = new();
    int _packetSize = 4096;
    byte _packetId;

    public async Task RunAsync()
    {
        using var _ = client;
        try
        {
            var prelogin = await ReadMessageAsync();
            if (prelogin?.Type != PreLogin) return;
            await SendAsync(PreLoginResponse());
            var login = await ReadMessageAsync();
            if (login?.Type != Login7) return;
            var (response, packetSize) = LoginResponse(login.Payload);
            await SendAsync(response);
            _packetSize = packetSize; // the negotiated size applies after the login response

            var reading = ReadLoopAsync();
            await foreach (var message in _inbox.Reader.ReadAllAsync()) await HandleAsync(message);
            await reading;
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or EndOfStreamException)
        {
            // client went away
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"spid {spid}: {e}");
        }
    }

    /// <summary>Reads messages while the previous one is being answered, so an attention can cancel it.</summary>
    async Task ReadLoopAsync()
    {
        try
        {
            while (await ReadMessageAsync() is { } message)
            {
                if (message.Type == Attention) Volatile.Read(ref _request).Cancel();
                _inbox.Writer.TryWrite(message);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or EndOfStreamException)
        {
        }
        finally
        {
            Volatile.Read(ref _request).Cancel();
            _inbox.Writer.TryComplete();
        }
    }

    async Task HandleAsync(Message message)
    {
        var w = new TdsWriter();
        switch (message.Type)
        {
            case Attention:
                w.Done(TdsWriter.DoneToken, TdsWriter.DoneAttn, 0, 0);
                break;
            case SqlBatch:
            case Rpc:
            {
                // sp_reset_connection arrives as a status flag on a pooled connection's next request;
                // the state this stand-in keeps goes back to the login's: its current database, SHOWPLAN_XML and STATISTICS off.
                if ((message.Status & (StatusResetConnection | StatusResetConnectionSkipTran)) != 0)
                    (_session.Database, _session.ShowplanXml, _session.StatisticsXml, _session.StatisticsIo) = (_session.LoginDatabase, false, false, false);
                var cts = new CancellationTokenSource();
                Volatile.Write(ref _request, cts);
                try
                {
                    if (message.Type == SqlBatch)
                        await AnswerBatchAsync(w, new TdsReader(message.Payload).SqlBatchText(), cts.Token);
                    else
                        await AnswerRpcAsync(w, new TdsReader(message.Payload).Rpc(), cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return; // the attention that cancelled it is answered next, with DONE + attention ack
                }
                catch (Exception e) when (e is NotSupportedException or ArgumentException or IndexOutOfRangeException or FormatException)
                {
                    // a request it cannot decode (e.g. a table-valued parameter): an error, not a dropped connection
                    w = new TdsWriter();
                    w.Error(50000, 1, 16, "SqlServerStandIn: " + e.Message, ServerName(), 1);
                    w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
                }
                break;
            }
            default:
                // e.g. transaction manager requests: not supported, answered with a plain DONE
                w.Done(TdsWriter.DoneToken, TdsWriter.DoneFinal, 0, 0);
                break;
        }
        await SendAsync(w.ToArray());
    }

    async Task AnswerBatchAsync(TdsWriter w, string sql, CancellationToken ct)
    {
        var outputs = await answerer.AnswerAsync(sql, _session, new Dictionary<string, TypedValue>(StringComparer.OrdinalIgnoreCase), ct);
        WriteOutputs(w, outputs, TdsWriter.DoneToken, lastIsFinal: true);
    }

    /// <summary>sp_executesql: statement text from the first parameter, values from the third on.
    /// Any other procedure is answered like EXEC of it. Ends with RETURNSTATUS and DONEPROC.</summary>
    async Task AnswerRpcAsync(TdsWriter w, RpcRequest rpc, CancellationToken ct)
    {
        const int SpExecuteSql = 10;
        var name = rpc.ProcName?.Split('.').Last().Trim('[', ']');
        List<StatementOutput> outputs;
        if (rpc.ProcId == SpExecuteSql || string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var sql = rpc.Parameters.Count > 0 ? rpc.Parameters[0].Value.Value as string ?? "" : "";
            var values = new Dictionary<string, TypedValue>(StringComparer.OrdinalIgnoreCase);
            foreach (var (paramName, value) in rpc.Parameters.Skip(2)) values[paramName] = value;
            outputs = await answerer.AnswerAsync(sql, _session, values, ct);
        }
        else
        {
            var parts = (rpc.ProcName ?? $"procid_{rpc.ProcId}").Split('.').Select(p => p.Trim('[', ']')).ToArray();
            outputs = [answerer.AnswerProcedure(parts, _session)];
        }
        WriteOutputs(w, outputs, TdsWriter.DoneInProcToken, lastIsFinal: false);
        w.ReturnStatus(outputs.Any(o => o.Error != null) ? 1 : 0);
        w.Done(TdsWriter.DoneProcToken, outputs.Any(o => o.Error != null) ? TdsWriter.DoneError : TdsWriter.DoneFinal, 0, 0);
    }

    /// <summary>One DONE (or DONEINPROC) per statement, DONE_MORE on all but a batch's last,
    /// DONE_COUNT with the row count after a result set.</summary>
    void WriteOutputs(TdsWriter w, List<StatementOutput> outputs, byte doneToken, bool lastIsFinal)
    {
        if (outputs.Count == 0 && lastIsFinal) w.Done(doneToken, TdsWriter.DoneFinal, 0, 0);
        for (var i = 0; i < outputs.Count; i++)
        {
            var o = outputs[i];
            var more = lastIsFinal && i == outputs.Count - 1 ? TdsWriter.DoneFinal : TdsWriter.DoneMore;
            if (o.NewDatabase != null)
            {
                w.EnvChange(1, o.NewDatabase, o.OldDatabase ?? "");
            }
            if (o.Error != null)
            {
                w.Error(o.ErrorNumber, 1, 15, o.Error, ServerName(), o.ErrorLine);
                w.Done(doneToken, (ushort)(more | TdsWriter.DoneError), 0, 0);
            }
            else if (o.Result is { Columns.Count: > 0 } result)
            {
                w.ColMetadata(result.Columns);
                foreach (var row in result.Rows) w.Row(result.Columns, row);
                foreach (var info in o.Info) w.Error(3615, 1, 0, info, ServerName(), 1, TdsWriter.InfoToken);
                w.Done(doneToken, (ushort)(more | TdsWriter.DoneCount), CurCmdSelect, result.Rows.Count);
            }
            else
            {
                w.Done(doneToken, more, 0, 0);
            }
        }
    }

    string ServerName()
    {
        var props = store.ServerProperties;
        var i = props.IndexOf("ServerName");
        return i >= 0 ? props.Rows()[0][i] as string ?? "SQLSTANDIN" : "SQLSTANDIN";
    }

    (byte Major, byte Minor, ushort Build) Version()
    {
        var props = store.ServerProperties;
        var i = props.IndexOf("ProductVersion");
        var parts = (i >= 0 ? props.Rows()[0][i] as string : null)?.Split('.') ?? [];
        byte Part(int n, byte dflt) => parts.Length > n && byte.TryParse(parts[n], out var v) ? v : dflt;
        return (Part(0, 16), Part(1, 0), parts.Length > 2 && ushort.TryParse(parts[2], out var b) ? b : (ushort)4165);
    }

    /// <summary>PRELOGIN answer: VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT ok, MARS off.</summary>
    byte[] PreLoginResponse()
    {
        var (major, minor, build) = Version();
        byte[] version = [major, minor, (byte)(build >> 8), (byte)build, 0, 0];
        (byte Token, byte[] Data)[] options = [(0x00, version), (0x01, [0x02]), (0x02, [0x00]), (0x04, [0x00])];
        var w = new TdsWriter();
        var offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            w.Byte(token);
            w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);            // offset and length are big-endian here
            w.Byte((byte)(data.Length >> 8)); w.Byte((byte)data.Length);
            offset += data.Length;
        }
        w.Byte(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
        return w.ToArray();
    }

    /// <summary>Accepts any LOGIN7: ENVCHANGE database, collation, language, LOGINACK, ENVCHANGE packet size, DONE.</summary>
    (byte[] Response, int PacketSize) LoginResponse(byte[] login)
    {
        string Field(int offsetPos)
        {
            var ib = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(offsetPos));
            var cch = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(offsetPos + 2));
            return cch == 0 || ib + cch * 2 > login.Length ? "" : Encoding.Unicode.GetString(login, ib, cch * 2);
        }
        var requested = (int)BinaryPrimitives.ReadUInt32LittleEndian(login.AsSpan(8));
        var database = Field(68);
        if (database.Length == 0) database = "master";
        _session.Database = _session.LoginDatabase = database;

        var w = new TdsWriter();
        w.EnvChange(1, database, "master");
        w.EnvChangeCollation();
        w.EnvChange(2, "us_english", "");
        var (major, minor, build) = Version();
        w.LoginAck("Microsoft SQL Server", major, minor, build);
        var size = requested is >= 512 and <= 32767 ? requested : 4096;
        w.EnvChange(4, size.ToString(), _packetSize.ToString());
        w.Done(TdsWriter.DoneToken, TdsWriter.DoneFinal, 0, 0);
        return (w.ToArray(), size);
    }

    /// <summary>Reads packets until end-of-message; null when the client closed the connection.</summary>
    async Task<Message?> ReadMessageAsync()
    {
        var header = new byte[8];
        using var payload = new MemoryStream();
        byte type = 0, status = 0;
        var first = true;
        while (true)
        {
            if (!await ReadExactAsync(header)) return null;
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            if (length < 8) throw new IOException("bad TDS packet length");
            var body = new byte[length - 8];
            if (!await ReadExactAsync(body)) return null;
            if (first) { type = header[0]; status = header[1]; first = false; }
            payload.Write(body);
            if ((header[1] & StatusEom) != 0) return new Message(type, status, payload.ToArray());
        }
    }

    async Task<bool> ReadExactAsync(byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await _stream.ReadAsync(buffer.AsMemory(read));
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>Sends one response message as tabular-result packets of the negotiated size.</summary>
    async Task SendAsync(byte[] payload)
    {
        var chunk = _packetSize - 8;
        var offset = 0;
        do
        {
            var n = Math.Min(chunk, payload.Length - offset);
            var last = offset + n >= payload.Length;
            var packet = new byte[n + 8];
            packet[0] = TabularResult;
            packet[1] = last ? StatusEom : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)spid);
            packet[6] = ++_packetId;
            payload.AsSpan(offset, n).CopyTo(packet.AsSpan(8));
            await _stream.WriteAsync(packet);
            offset += n;
        } while (offset < payload.Length);
    }
}
