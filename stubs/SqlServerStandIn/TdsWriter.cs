// Stand-in for a monitored SQL Server, used for local runs and tests of the health monitor.
// It is not a database engine: this file only encodes TDS 7.4 response tokens ([MS-TDS] 2.2.7).
using System.Buffers.Binary;
using System.Data.SqlTypes;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Builds the token stream of one server response in memory.</summary>
public sealed class TdsWriter
{
    // Token types ([MS-TDS] 2.2.7).
    public const byte ColMetadataToken = 0x81, RowToken = 0xD1, DoneToken = 0xFD, DoneProcToken = 0xFE,
        DoneInProcToken = 0xFF, EnvChangeToken = 0xE3, LoginAckToken = 0xAD, ErrorToken = 0xAA, InfoToken = 0xAB, ReturnStatusToken = 0x79;

    // DONE status bits.
    public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;

    /// <summary>Latin1_General CI_AS: LCID 0x0409 in bits 0-19, then fIgnoreCase (bit 20), fIgnoreKana (22)
    /// and fIgnoreWidth (23) set, accent-sensitive, version 0; SortId 52 (code page 1252).</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    readonly MemoryStream _ms = new();

    public byte[] ToArray() => _ms.ToArray();
    public int Length => (int)_ms.Length;

    public void Byte(byte b) => _ms.WriteByte(b);
    public void Bytes(ReadOnlySpan<byte> b) => _ms.Write(b);
    public void UShort(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); Bytes(b); }
    public void Int(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); Bytes(b); }
    public void UInt(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); Bytes(b); }
    public void Long(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); Bytes(b); }
    public void ULong(ulong v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, v); Bytes(b); }

    /// <summary>B_VARCHAR: character count in one byte, then UTF-16LE.</summary>
    public void BVarChar(string s)
    {
        if (s.Length > 255) s = s[..255];
        Byte((byte)s.Length);
        Bytes(Encoding.Unicode.GetBytes(s));
    }

    /// <summary>US_VARCHAR: character count in two bytes, then UTF-16LE.</summary>
    public void UsVarChar(string s)
    {
        if (s.Length > 32000) s = s[..32000];
        UShort((ushort)s.Length);
        Bytes(Encoding.Unicode.GetBytes(s));
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        Byte(EnvChangeToken);
        UShort((ushort)(1 + 1 + 2 * Math.Min(newValue.Length, 255) + 1 + 2 * Math.Min(oldValue.Length, 255)));
        Byte(type);
        BVarChar(newValue);
        BVarChar(oldValue);
    }

    /// <summary>ENVCHANGE type 7: the server's default SQL collation (new value 5 bytes, no old value).</summary>
    public void EnvChangeCollation()
    {
        Byte(EnvChangeToken);
        UShort(1 + 1 + 5 + 1);
        // The collation sent is always the fixed Latin1_General CI_AS bytes, while SQL Server
        // reports the default collation it is configured with.
        Byte(7);
        Byte(5);
        Bytes(Collation);
        Byte(0);
    }

    public void LoginAck(string progName, byte major, byte minor, ushort build)
    {
        Byte(LoginAckToken);
        UShort((ushort)(1 + 4 + 1 + 2 * progName.Length + 4));
        Byte(1);                            // interface SQL_TSQL
        // TDS 7.4 is sent whatever version the client's login asked for, whereas SQL Server
        // acknowledges the version it agrees to use with that client.
        Bytes([0x74, 0x00, 0x00, 0x04]);    // TDS 7.4, sent most significant byte first
        BVarChar(progName);
        Byte(major);
        Byte(minor);
        Byte((byte)(build >> 8));
        Byte((byte)build);
    }

    public void Done(byte token, ushort status, ushort curCmd, long rowCount)
    {
        Byte(token);
        UShort(status);
        UShort(curCmd);
        Long(rowCount);
    }

    public void ReturnStatus(int value)
    {
        Byte(ReturnStatusToken);
        Int(value);
    }

    /// <summary>An ERROR token, or with token = InfoToken an INFO message (the same layout).</summary>
    public void Error(int number, byte state, byte severity, string message, string server, int line, byte token = ErrorToken)
    {
        if (message.Length > 2000) message = message[..2000];
        Byte(token);
        UShort((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * Math.Min(server.Length, 255) + 1 + 4));
        Int(number);
        Byte(state);
        Byte(severity);
        UsVarChar(message);
        BVarChar(server);
        // The procedure name is always empty, while SQL Server names the procedure in which the
        // error was raised.
        BVarChar("");
        Int(line);
    }

    public void ColMetadata(IReadOnlyList<Column> columns)
    {
        Byte(ColMetadataToken);
        UShort((ushort)columns.Count);
        foreach (var c in columns)
        {
            UInt(0);        // user type
            // Every column is marked nullable whatever its real nullability, unlike SQL Server,
            // which reports each column's own nullability.
            UShort(0x0001); // flags: nullable, read-only
            TypeInfo(c.Type);
            BVarChar(c.Name);
        }
    }

    public void Row(IReadOnlyList<Column> columns, object?[] values)
    {
        Byte(RowToken);
        for (var i = 0; i < columns.Count; i++) Value(columns[i].Type, SqlValue.Convert(values[i], columns[i].Type));
    }

    /// <summary>TYPE_INFO of a column, always a nullable (variable-length) type so NULL can be sent.</summary>
    public void TypeInfo(SqlType t)
    {
        // Because only nullable forms are written, a NOT NULL int column goes out as INTN with a
        // length byte per value, rather than the fixed INT4 type SQL Server uses for it.
        switch (t.Kind)
        {
            case SqlKind.TinyInt: Byte(0x26); Byte(1); break;                   // INTNTYPE
            case SqlKind.SmallInt: Byte(0x26); Byte(2); break;
            case SqlKind.Int: Byte(0x26); Byte(4); break;
            case SqlKind.BigInt: Byte(0x26); Byte(8); break;
            case SqlKind.Bit: Byte(0x68); Byte(1); break;                       // BITNTYPE
            case SqlKind.Real: Byte(0x6D); Byte(4); break;                      // FLTNTYPE
            case SqlKind.Float: Byte(0x6D); Byte(8); break;
            case SqlKind.Decimal: Byte(0x6A); Byte(17); Byte(t.Precision); Byte(t.Scale); break; // DECIMALNTYPE
            case SqlKind.Money: Byte(0x6E); Byte(8); break;                     // MONEYNTYPE
            case SqlKind.SmallMoney: Byte(0x6E); Byte(4); break;
            case SqlKind.DateTime: Byte(0x6F); Byte(8); break;                  // DATETIMNTYPE
            case SqlKind.SmallDateTime: Byte(0x6F); Byte(4); break;
            case SqlKind.Date: Byte(0x28); break;                               // DATENTYPE
            case SqlKind.Time: Byte(0x29); Byte(t.Scale); break;                // TIMENTYPE
            case SqlKind.DateTime2: Byte(0x2A); Byte(t.Scale); break;           // DATETIME2NTYPE
            case SqlKind.DateTimeOffset: Byte(0x2B); Byte(t.Scale); break;      // DATETIMEOFFSETNTYPE
            case SqlKind.UniqueIdentifier: Byte(0x24); Byte(16); break;         // GUIDTYPE
            case SqlKind.NVarChar:                                              // NVARCHARTYPE
                Byte(0xE7); UShort(UsesPlp(t) ? (ushort)0xFFFF : (ushort)(t.Length * 2)); Bytes(Collation); break;
            case SqlKind.VarChar:                                               // BIGVARCHARTYPE
                Byte(0xA7); UShort(UsesPlp(t) ? (ushort)0xFFFF : (ushort)t.Length); Bytes(Collation); break;
            case SqlKind.VarBinary:                                             // BIGVARBINARYTYPE
                Byte(0xA5); UShort(UsesPlp(t) ? (ushort)0xFFFF : (ushort)t.Length); break;
            case SqlKind.Xml: Byte(0xF1); Byte(0); break;                       // XMLTYPE, no schema
        }
    }

    /// <summary>(max) types, xml and over-long declarations travel as PLP (partially length-prefixed) data.</summary>
    static bool UsesPlp(SqlType t) =>
        t.IsMax || (t.Kind == SqlKind.NVarChar && t.Length > 4000) || (t.Kind is SqlKind.VarChar or SqlKind.VarBinary && t.Length > 8000);

    static int TimeLength(byte scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

    void Time(TimeSpan time, byte scale)
    {
        var units = time.Ticks / (long)Math.Pow(10, 7 - scale);
        Span<byte> b = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(b, units);
        Bytes(b[..TimeLength(scale)]);
    }

    void Date(DateTime d)
    {
        var days = (int)(d.Date.Ticks / TimeSpan.TicksPerDay);
        Byte((byte)days); Byte((byte)(days >> 8)); Byte((byte)(days >> 16));
    }

    void Plp(byte[]? data)
    {
        if (data == null) { ULong(ulong.MaxValue); return; }
        ULong((ulong)data.Length);
        if (data.Length > 0) { UInt((uint)data.Length); Bytes(data); }
        UInt(0);
    }

    /// <summary>One value in the TYPE_VARBYTE form of its column type; v must already be converted.</summary>
    public void Value(SqlType t, object? v)
    {
        bool stringy = t.Kind is SqlKind.NVarChar or SqlKind.VarChar or SqlKind.VarBinary or SqlKind.Xml;
        if (v == null)
        {
            if (!stringy) Byte(0);
            else if (UsesPlp(t)) ULong(ulong.MaxValue);
            else UShort(0xFFFF);
            return;
        }
        switch (t.Kind)
        {
            case SqlKind.TinyInt: Byte(1); Byte((byte)v); break;
            case SqlKind.SmallInt: Byte(2); UShort((ushort)(short)v); break;
            case SqlKind.Int: Byte(4); Int((int)v); break;
            case SqlKind.BigInt: Byte(8); Long((long)v); break;
            case SqlKind.Bit: Byte(1); Byte((bool)v ? (byte)1 : (byte)0); break;
            case SqlKind.Real: Byte(4); Bytes(BitConverter.GetBytes((float)v)); break;
            case SqlKind.Float: Byte(8); Bytes(BitConverter.GetBytes((double)v)); break;
            case SqlKind.Decimal:
            {
                SqlDecimal sd;
                try { sd = SqlDecimal.ConvertToPrecScale(new SqlDecimal((decimal)v), t.Precision, t.Scale); }
                catch (Exception e) when (e is OverflowException or SqlTruncateException) { Byte(0); break; }
                var len = t.Precision <= 9 ? 5 : t.Precision <= 19 ? 9 : t.Precision <= 28 ? 13 : 17;
                Byte((byte)len);
                Byte(sd.IsPositive ? (byte)1 : (byte)0);
                for (var i = 0; i < (len - 1) / 4; i++) Int(sd.Data[i]);
                break;
            }
            case SqlKind.Money:
            {
                var units = (long)Math.Round((decimal)v * 10000m);
                Byte(8); Int((int)(units >> 32)); UInt((uint)units);
                break;
            }
            case SqlKind.SmallMoney: Byte(4); Int((int)Math.Round((decimal)v * 10000m)); break;
            case SqlKind.DateTime:
            {
                var d = (DateTime)v;
                var days = (d.Date - new DateTime(1900, 1, 1)).Days;
                var ticks = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                if (ticks >= 300L * 86400) { days++; ticks = 0; }
                Byte(8); Int(days); UInt((uint)ticks);
                break;
            }
            case SqlKind.SmallDateTime:
            {
                var d = (DateTime)v;
                Byte(4); UShort((ushort)(d.Date - new DateTime(1900, 1, 1)).Days); UShort((ushort)d.TimeOfDay.TotalMinutes);
                break;
            }
            case SqlKind.Date: Byte(3); Date((DateTime)v); break;
            case SqlKind.Time: Byte((byte)TimeLength(t.Scale)); Time((TimeSpan)v, t.Scale); break;
            case SqlKind.DateTime2:
            {
                var d = (DateTime)v;
                Byte((byte)(TimeLength(t.Scale) + 3)); Time(d.TimeOfDay, t.Scale); Date(d);
                break;
            }
            case SqlKind.DateTimeOffset:
            {
                var o = (DateTimeOffset)v;
                var utc = o.UtcDateTime;
                Byte((byte)(TimeLength(t.Scale) + 5)); Time(utc.TimeOfDay, t.Scale); Date(utc);
                UShort((ushort)(short)o.Offset.TotalMinutes);
                break;
            }
            case SqlKind.UniqueIdentifier: Byte(16); Bytes(((Guid)v).ToByteArray()); break;
            default:
            {
                var bytes = t.Kind switch
                {
                    SqlKind.VarBinary => (byte[])v,
                    SqlKind.VarChar => Encoding.Latin1.GetBytes((string)v),
                    _ => Encoding.Unicode.GetBytes((string)v)
                };
                if (UsesPlp(t)) Plp(bytes);
                else { UShort((ushort)bytes.Length); Bytes(bytes); }
                break;
            }
        }
    }
}
