// Stand-in for a monitored SQL Server, used for local runs and tests of the health monitor.
// It is not a database engine: this file only decodes the client messages it needs ([MS-TDS] 2.2.6).
using System.Buffers.Binary;
using System.Data.SqlTypes;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A parameter value of an RPC request, with its SQL type.</summary>
public sealed record TypedValue(SqlType Type, object? Value);

/// <summary>An RPC request: procedure name (or well-known id) and its parameters in order.</summary>
public sealed record RpcRequest(string? ProcName, int ProcId, List<(string Name, TypedValue Value)> Parameters);

/// <summary>Reads the payload of a client message.</summary>
public sealed class TdsReader(byte[] data)
{
    int _pos;

    public bool AtEnd => _pos >= data.Length;
    public byte Peek() => data[_pos];
    public byte Byte() => data[_pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(_pos)); _pos += 2; return v; }
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(_pos)); _pos += 4; return v; }
    public uint UInt() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(_pos)); _pos += 4; return v; }
    public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(_pos)); _pos += 8; return v; }
    public ulong ULong() { var v = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(_pos)); _pos += 8; return v; }
    public byte[] Bytes(int n) { var v = data.AsSpan(_pos, n).ToArray(); _pos += n; return v; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    /// <summary>Skips the ALL_HEADERS block (total length includes its own 4 bytes) of a batch or RPC.</summary>
    public void SkipAllHeaders()
    {
        if (data.Length - _pos < 4) return;
        var total = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(_pos));
        if (total >= 4 && total <= data.Length - _pos) _pos += (int)total;
    }

    /// <summary>SQLBatch: ALL_HEADERS then the statement text in UTF-16LE.</summary>
    public string SqlBatchText()
    {
        SkipAllHeaders();
        return Encoding.Unicode.GetString(data, _pos, data.Length - _pos);
    }

    /// <summary>RPCRequest: ALL_HEADERS, NameLenProcID, OptionFlags, then ParamMetaData + value per parameter.
    /// Only the first RPC of a batched request is read.</summary>
    public RpcRequest Rpc()
    {
        SkipAllHeaders();
        var nameLen = UShort();
        string? name = null;
        var procId = 0;
        if (nameLen == 0xFFFF) procId = UShort(); else name = Unicode(nameLen);
        // The option flags are read and then ignored, so WithRecomp, NoMetaData and ReuseMetaData
        // change nothing here, unlike SQL Server, which acts on them.
        UShort(); // option flags (WithRecomp, NoMetaData, ReuseMetaData)
        var parameters = new List<(string, TypedValue)>();
        while (!AtEnd && Peek() is not (0xFF or 0xFE or 0x80))
        {
            var paramName = Unicode(Byte());
            // The by-ref bit is dropped, so a parameter sent as OUTPUT is read like an input one,
            // whereas SQL Server would send its value back to the client.
            Byte(); // status flags (by-ref, default)
            parameters.Add((paramName, Parameter()));
        }
        return new RpcRequest(name, procId, parameters);
    }

    /// <summary>TYPE_INFO followed by the value ([MS-TDS] 2.2.5.4 - 2.2.5.6).</summary>
    TypedValue Parameter()
    {
        var tds = Byte();
        switch (tds)
        {
            case 0x30: return new(new(SqlKind.TinyInt), Byte());                          // INT1TYPE
            case 0x34: return new(new(SqlKind.SmallInt), (short)UShort());                // INT2TYPE
            case 0x38: return new(new(SqlKind.Int), Int());                               // INT4TYPE
            case 0x7F: return new(new(SqlKind.BigInt), Long());                           // INT8TYPE
            case 0x32: return new(new(SqlKind.Bit), Byte() != 0);                         // BITTYPE
            case 0x3B: return new(new(SqlKind.Real), BitConverter.Int32BitsToSingle(Int()));
            case 0x3E: return new(new(SqlKind.Float), BitConverter.Int64BitsToDouble(Long()));
            case 0x3D: return new(new(SqlKind.DateTime), DateTimeValue(8));
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:                        // INTN BITN FLTN MONEYN DATETIMN
            {
                var maxLen = Byte();
                var type = tds switch
                {
                    0x26 => new SqlType(maxLen switch { 1 => SqlKind.TinyInt, 2 => SqlKind.SmallInt, 4 => SqlKind.Int, _ => SqlKind.BigInt }),
                    0x68 => new SqlType(SqlKind.Bit),
                    0x6D => new SqlType(maxLen == 4 ? SqlKind.Real : SqlKind.Float),
                    0x6E => new SqlType(maxLen == 4 ? SqlKind.SmallMoney : SqlKind.Money),
                    _ => new SqlType(maxLen == 4 ? SqlKind.SmallDateTime : SqlKind.DateTime)
                };
                var len = Byte();
                if (len == 0) return new(type, null);
                object value = tds switch
                {
                    0x26 => len switch { 1 => Byte(), 2 => (short)UShort(), 4 => Int(), _ => Long() },
                    0x68 => Byte() != 0,
                    0x6D => len == 4 ? BitConverter.Int32BitsToSingle(Int()) : BitConverter.Int64BitsToDouble(Long()),
                    0x6E => len == 4 ? Int() / 10000m : (((long)Int() << 32) | UInt()) / 10000m,
                    _ => DateTimeValue(len)
                };
                return new(type, value);
            }
            case 0x6A: case 0x6C:                                                        // DECIMALN NUMERICN
            {
                Byte();
                var precision = Byte();
                var scale = Byte();
                var type = new SqlType(SqlKind.Decimal, 0, precision, scale);
                var len = Byte();
                if (len == 0) return new(type, null);
                var positive = Byte() == 1;
                var parts = new int[4];
                for (var i = 0; i < (len - 1) / 4; i++) parts[i] = Int();
                return new(type, new SqlDecimal(precision, scale, positive, parts).Value);
            }
            case 0x24:                                                                    // GUIDTYPE
            {
                Byte();
                var len = Byte();
                return new(new(SqlKind.UniqueIdentifier), len == 0 ? null : new Guid(Bytes(16)));
            }
            case 0x28:                                                                    // DATENTYPE
            {
                var len = Byte();
                return new(new(SqlKind.Date), len == 0 ? null : DateFromDays());
            }
            case 0x29: case 0x2A: case 0x2B:                                              // TIMEN DATETIME2N DATETIMEOFFSETN
            {
                var scale = Byte();
                var len = Byte();
                var kind = tds == 0x29 ? SqlKind.Time : tds == 0x2A ? SqlKind.DateTime2 : SqlKind.DateTimeOffset;
                var type = new SqlType(kind, 0, 0, scale);
                if (len == 0) return new(type, null);
                var timeLen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                var raw = Bytes(timeLen);
                long units = 0;
                for (var i = timeLen - 1; i >= 0; i--) units = (units << 8) | raw[i];
                var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                if (kind == SqlKind.Time) return new(type, time);
                var date = DateFromDays() + time;
                if (kind == SqlKind.DateTime2) return new(type, date);
                var offset = TimeSpan.FromMinutes((short)UShort());
                return new(type, new DateTimeOffset(DateTime.SpecifyKind(date, DateTimeKind.Unspecified) + offset, offset));
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:             // (N)VARCHAR (N)CHAR VARBINARY BINARY
            {
                var maxLen = UShort();
                var unicode = tds is 0xE7 or 0xEF;
                var binary = tds is 0xA5 or 0xAD;
                // The collation is skipped. VARCHAR bytes are later decoded as Latin1 whatever
                // code page the collation names, whereas SQL Server decodes them by the
                // collation's code page.
                if (!binary) Bytes(5); // collation
                var length = maxLen == 0xFFFF ? -1 : unicode ? maxLen / 2 : maxLen;
                var type = new SqlType(binary ? SqlKind.VarBinary : unicode ? SqlKind.NVarChar : SqlKind.VarChar, Math.Max(length, -1));
                byte[]? bytes;
                if (maxLen == 0xFFFF) bytes = Plp();
                else
                {
                    var len = UShort();
                    bytes = len == 0xFFFF ? null : Bytes(len);
                }
                if (bytes == null) return new(type, null);
                return new(type, binary ? bytes : unicode ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes));
            }
            case 0x63: case 0x23: case 0x22:                                              // NTEXT TEXT IMAGE (long @stmt is sent as ntext)
            {
                Int(); // max length
                if (tds != 0x22) Bytes(5); // collation
                var len = Int();
                var type = new SqlType(tds == 0x22 ? SqlKind.VarBinary : tds == 0x63 ? SqlKind.NVarChar : SqlKind.VarChar, -1);
                if (len < 0) return new(type, null);
                var bytes = Bytes(len);
                return new(type, tds == 0x22 ? bytes : tds == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes));
            }
            case 0xF1:                                                                    // XMLTYPE
            {
                if (Byte() == 1) { Unicode(Byte()); Unicode(Byte()); Unicode(UShort()); }
                var bytes = Plp();
                return new(new(SqlKind.Xml, -1), bytes == null ? null : Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF'));
            }
            default:
                throw new NotSupportedException($"RPC parameter type 0x{tds:X2} is not supported by the stand-in");
        }
    }

    DateTime DateTimeValue(int len) => len == 4
        ? new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort())
        : new DateTime(1900, 1, 1).AddDays(Int()).AddTicks((long)Math.Round(UInt() * (TimeSpan.TicksPerSecond / 300.0)));

    DateTime DateFromDays()
    {
        var b = Bytes(3);
        return new DateTime((b[0] | (b[1] << 8) | (b[2] << 16)) * TimeSpan.TicksPerDay);
    }

    /// <summary>PLP body: total length (all ones for NULL), then chunks until a zero-length one.</summary>
    byte[]? Plp()
    {
        if (ULong() == ulong.MaxValue) return null;
        using var ms = new MemoryStream();
        for (var chunk = UInt(); chunk != 0; chunk = UInt()) ms.Write(Bytes((int)chunk));
        return ms.ToArray();
    }
}
