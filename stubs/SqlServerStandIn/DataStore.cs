// Stand-in for a monitored SQL Server, used for local runs and tests of the health monitor.
// It is not a database engine: this file reads the canned server state from the data/ folder.
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public enum SqlKind
{
    TinyInt, SmallInt, Int, BigInt, Bit, Real, Float, Decimal, Money, SmallMoney,
    DateTime, SmallDateTime, DateTime2, Date, Time, DateTimeOffset, UniqueIdentifier,
    NVarChar, VarChar, VarBinary, Xml
}

/// <summary>A SQL type as declared in a data file header or a CAST. Length is in characters or
/// bytes; -1 means (max).</summary>
public sealed record SqlType(SqlKind Kind, int Length = 0, byte Precision = 0, byte Scale = 0)
{
    public static readonly SqlType UnknownNull = new(SqlKind.NVarChar, 4000);

    public bool IsMax => Length < 0 || Kind == SqlKind.Xml;

    public override string ToString() => Kind switch
    {
        SqlKind.NVarChar or SqlKind.VarChar or SqlKind.VarBinary => $"{Kind}({(Length < 0 ? "max" : Length)})".ToLowerInvariant(),
        SqlKind.Decimal => $"decimal({Precision},{Scale})",
        SqlKind.DateTime2 or SqlKind.Time or SqlKind.DateTimeOffset => $"{Kind}({Scale})".ToLowerInvariant(),
        _ => Kind.ToString().ToLowerInvariant()
    };

    /// <summary>Parses "int", "nvarchar(128)", "decimal(18,2)", "datetime2(3)", "varbinary(max)", ...</summary>
    public static SqlType? Parse(string text)
    {
        var m = Regex.Match(text.Trim().ToLowerInvariant(), @"^(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?$");
        if (!m.Success) return null;
        var a = m.Groups[2].Success ? m.Groups[2].Value : null;
        var b = m.Groups[3].Success ? m.Groups[3].Value : null;
        try
        {
            return From(m.Groups[1].Value, a, b);
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>Builds a type from a SQL type name and its optional arguments ("max" allowed).</summary>
    public static SqlType? From(string name, string? arg1, string? arg2, bool castDefaults = false)
    {
        int Len(int dflt) => arg1 == null ? dflt : arg1 == "max" ? -1 : int.Parse(arg1, CultureInfo.InvariantCulture);
        byte Scale7() => arg1 == null ? (byte)7 : byte.Parse(arg1, CultureInfo.InvariantCulture);
        var strDefault = castDefaults ? 30 : 1;
        return name.ToLowerInvariant() switch
        {
            "tinyint" => new(SqlKind.TinyInt),
            "smallint" => new(SqlKind.SmallInt),
            "int" => new(SqlKind.Int),
            "bigint" => new(SqlKind.BigInt),
            "bit" => new(SqlKind.Bit),
            "real" => new(SqlKind.Real),
            "float" => new(SqlKind.Float),
            "decimal" or "numeric" => new(SqlKind.Decimal, 0,
                arg1 == null ? (byte)18 : byte.Parse(arg1, CultureInfo.InvariantCulture),
                arg2 == null ? (byte)0 : byte.Parse(arg2, CultureInfo.InvariantCulture)),
            "money" => new(SqlKind.Money),
            "smallmoney" => new(SqlKind.SmallMoney),
            "datetime" => new(SqlKind.DateTime),
            "smalldatetime" => new(SqlKind.SmallDateTime),
            "datetime2" => new(SqlKind.DateTime2, 0, 0, Scale7()),
            "date" => new(SqlKind.Date),
            "time" => new(SqlKind.Time, 0, 0, Scale7()),
            "datetimeoffset" => new(SqlKind.DateTimeOffset, 0, 0, Scale7()),
            "uniqueidentifier" => new(SqlKind.UniqueIdentifier),
            "nvarchar" or "nchar" => new(SqlKind.NVarChar, Len(strDefault)),
            "varchar" or "char" => new(SqlKind.VarChar, Len(strDefault)),
            "sysname" => new(SqlKind.NVarChar, 128),
            "ntext" => new(SqlKind.NVarChar, -1),
            "text" => new(SqlKind.VarChar, -1),
            "varbinary" or "binary" => new(SqlKind.VarBinary, Len(strDefault)),
            "image" => new(SqlKind.VarBinary, -1),
            "xml" => new(SqlKind.Xml, -1),
            _ => null
        };
    }
}

/// <summary>Conversions of cell text and of values between SQL types.</summary>
public static class SqlValue
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Regex Relative = new(@"^(now|today)((?:[+-]\d+(?:\.\d+)?[smhd])*)$", RegexOptions.IgnoreCase);

    /// <summary>Cell text to a value: NULL is null; \t \n \r \\ are unescaped; date columns accept
    /// "now", "now-2h", "now-1d-30m" (relative to the stand-in's clock, s/m/h/d), or "today-7h" (relative
    /// to midnight, so the value stays the same all day, as an event's time does).</summary>
    public static object? Parse(string? raw, SqlType type)
    {
        if (raw == null || raw == "NULL") return null;
        var text = Unescape(raw);
        var rel = Relative.Match(text);
        if (rel.Success && type.Kind is SqlKind.DateTime or SqlKind.SmallDateTime or SqlKind.DateTime2
                or SqlKind.Date or SqlKind.DateTimeOffset)
        {
            var at = rel.Groups[1].Value.Equals("today", StringComparison.OrdinalIgnoreCase) ? new DateTimeOffset(DateTime.Today) : DateTimeOffset.Now;
            foreach (Match part in Regex.Matches(rel.Groups[2].Value, @"([+-]\d+(?:\.\d+)?)([smhd])", RegexOptions.IgnoreCase))
            {
                var n = double.Parse(part.Groups[1].Value, Inv);
                at += part.Groups[2].Value.ToLowerInvariant() switch
                {
                    "s" => TimeSpan.FromSeconds(n), "m" => TimeSpan.FromMinutes(n),
                    "h" => TimeSpan.FromHours(n), _ => TimeSpan.FromDays(n)
                };
            }
            return Convert(type.Kind == SqlKind.DateTimeOffset ? at : at.DateTime, type);
        }
        return Convert(text, type);
    }

    static string Unescape(string s)
    {
        if (!s.Contains('\\')) return s;
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                var c = s[++i];
                if (c is 't' or 'n' or 'r' or '\\') sb.Append(c switch { 't' => '\t', 'n' => '\n', 'r' => '\r', _ => c });
                else sb.Append('\\').Append(c); // any other backslash is kept as it is
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }

    /// <summary>Converts a value to the .NET representation of a SQL type; null when it does not convert.</summary>
    public static object? Convert(object? v, SqlType t)
    {
        if (v == null) return null;
        try
        {
            switch (t.Kind)
            {
                case SqlKind.TinyInt: return System.Convert.ToByte(Number(v));
                case SqlKind.SmallInt: return System.Convert.ToInt16(Number(v));
                case SqlKind.Int: return System.Convert.ToInt32(Number(v));
                case SqlKind.BigInt: return System.Convert.ToInt64(Number(v));
                case SqlKind.Bit:
                    return v is string bs ? bs.Trim() is "1" || bs.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)
                        : System.Convert.ToDecimal(Number(v)) != 0;
                case SqlKind.Real: return System.Convert.ToSingle(Number(v), Inv);
                case SqlKind.Float: return System.Convert.ToDouble(Number(v), Inv);
                case SqlKind.Decimal: return Math.Round(System.Convert.ToDecimal(Number(v), Inv), t.Scale);
                case SqlKind.Money:
                case SqlKind.SmallMoney: return Math.Round(System.Convert.ToDecimal(Number(v), Inv), 4);
                case SqlKind.DateTime:
                case SqlKind.SmallDateTime:
                case SqlKind.DateTime2:
                    return v switch
                    {
                        DateTime d => d,
                        DateTimeOffset o => o.DateTime,
                        _ => DateTime.Parse(v.ToString()!, Inv, DateTimeStyles.AllowWhiteSpaces)
                    };
                case SqlKind.Date:
                    return (v is DateTime dd ? dd : v is DateTimeOffset od ? od.DateTime : DateTime.Parse(v.ToString()!, Inv)).Date;
                case SqlKind.Time:
                    return v switch
                    {
                        TimeSpan ts => ts,
                        DateTime d => d.TimeOfDay,
                        _ => TimeSpan.Parse(v.ToString()!, Inv)
                    };
                case SqlKind.DateTimeOffset:
                    return v switch
                    {
                        DateTimeOffset o => o,
                        DateTime d => new DateTimeOffset(d, d.Kind == DateTimeKind.Utc ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(d)),
                        _ => DateTimeOffset.Parse(v.ToString()!, Inv)
                    };
                case SqlKind.UniqueIdentifier:
                    return v is Guid g ? g : v is byte[] gb && gb.Length == 16 ? new Guid(gb) : Guid.Parse(v.ToString()!);
                case SqlKind.NVarChar:
                case SqlKind.VarChar:
                case SqlKind.Xml:
                    var s = Text(v);
                    return t.Length > 0 && s.Length > t.Length ? s[..t.Length] : s;
                case SqlKind.VarBinary:
                    var bytes = v switch
                    {
                        byte[] b => b,
                        Guid gg => gg.ToByteArray(),
                        string hs when hs.StartsWith("0x", StringComparison.OrdinalIgnoreCase) => System.Convert.FromHexString(hs[2..]),
                        string ps => Encoding.Unicode.GetBytes(ps),
                        _ => BitConverter.GetBytes(System.Convert.ToInt64(v)).Reverse().ToArray()
                    };
                    return t.Length > 0 && bytes.Length > t.Length ? bytes[..t.Length] : bytes;
            }
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
        }
        return null;
    }

    static object Number(object v) => v switch
    {
        bool b => b ? 1 : 0,
        string s => decimal.Parse(s.Trim(), NumberStyles.Float, Inv),
        TimeSpan ts => ts.TotalMilliseconds,
        _ => v
    };

    /// <summary>How CONVERT renders a value as text (binary as 0x-hex, as style 1 does).</summary>
    static string Text(object v) => v switch
    {
        string s => s,
        byte[] b => "0x" + System.Convert.ToHexString(b),
        bool b => b ? "1" : "0",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
        DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", Inv),
        double d => d.ToString("R", Inv),
        float f => f.ToString("R", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => v.ToString() ?? ""
    };
}

public sealed record Column(string Name, SqlType Type);

/// <summary>One data file: typed columns and the raw cell text of its rows.</summary>
public sealed class Table(string name, List<Column> columns, List<string?[]> rows)
{
    public string Name { get; } = name;
    public List<Column> Columns { get; } = columns;

    public static Table Empty(string name) => new(name, [], []);

    public int IndexOf(string column) =>
        Columns.FindIndex(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));

    /// <summary>Typed rows, converted on every read so that relative dates follow the clock.</summary>
    public List<object?[]> Rows() =>
        rows.Select(r => Columns.Select((c, i) => SqlValue.Parse(i < r.Length ? r[i] : null, c.Type)).ToArray()).ToList();
}

/// <summary>
/// The data files in data/: "&lt;canonical object name&gt;.tsv" (sys.databases.tsv, msdb.dbo.backupset.tsv,
/// tempdb.sys.dm_db_file_space_usage.tsv, salesdb.sys.indexes.tsv, xp_readerrorlog.tsv, ...). First line:
/// tab-separated "column:type"; then one row per line, tab-separated, NULL for NULL, \t \n \r \\ escaped, and
/// date cells may be relative to the clock ("now-2h"). serverproperty.tsv is the exception: one
/// "property  type  value" line per server property (lines starting with # are comments).
/// Files are re-read when they change.
/// </summary>
public sealed class DataStore(string directory)
{
    readonly ConcurrentDictionary<string, (DateTime Stamp, Table Table)> _cache = new();

    /// <summary>Finds the file of an object: db.schema.name (unless db is master), then schema.name,
    /// then name. db defaults to the session's current database, schema to dbo.</summary>
    public Table? Find(string? db, string? schema, string name, string currentDb)
    {
        name = Canon(name);
        if (name.Length == 0 || name.StartsWith('#') || name.StartsWith('@')) return null;
        var s = string.IsNullOrWhiteSpace(schema) ? "dbo" : Canon(schema);
        var d = Canon(string.IsNullOrWhiteSpace(db) ? currentDb : db);
        var candidates = new List<string>();
        if (d != "master") candidates.Add($"{d}.{s}.{name}");
        candidates.Add($"{s}.{name}");
        candidates.Add(name);
        return candidates.Select(Load).FirstOrDefault(t => t != null);
    }

    /// <summary>The one-row table of server properties (@@VERSION, ProductVersion, Edition, ...).</summary>
    public Table ServerProperties => Load("serverproperty") ?? Table.Empty("serverproperty");

    /// <summary>The whole text of a file in data/ (null when there is none).</summary>
    public string? Text(string fileName)
    {
        var path = Path.Combine(directory, fileName);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    static string Canon(string part) => part.Trim().Trim('[', ']', '"').ToLowerInvariant();

    Table? Load(string canonical)
    {
        if (canonical.IndexOfAny(['/', '\\']) >= 0) return null;
        var path = Path.Combine(directory, canonical + ".tsv");
        if (!File.Exists(path)) return null;
        var stamp = File.GetLastWriteTimeUtc(path);
        if (_cache.TryGetValue(canonical, out var hit) && hit.Stamp == stamp) return hit.Table;
        var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
        var table = canonical == "serverproperty" ? LoadProperties(canonical, lines) : LoadRows(canonical, lines);
        _cache[canonical] = (stamp, table);
        return table;
    }

    static Table LoadRows(string name, List<string> lines)
    {
        var columns = new List<Column>();
        foreach (var head in lines.Count > 0 ? lines[0].Split('\t') : [])
        {
            var cut = head.LastIndexOf(':');
            var type = cut > 0 ? SqlType.Parse(head[(cut + 1)..]) : null;
            if (type == null) Console.Error.WriteLine($"data/{name}.tsv: column '{head}' has no known type, using nvarchar(4000)");
            columns.Add(new Column(cut > 0 ? head[..cut].Trim() : head.Trim(), type ?? SqlType.UnknownNull));
        }
        var rows = lines.Skip(1).Select(l => l.Split('\t').Select(c => (string?)c).ToArray()).ToList();
        return new Table(name, columns, rows);
    }

    static Table LoadProperties(string name, List<string> lines)
    {
        var columns = new List<Column>();
        var values = new List<string?>();
        foreach (var line in lines.Skip(1).Where(l => !l.StartsWith('#')))
        {
            var parts = line.Split('\t');
            if (parts.Length < 2) continue;
            columns.Add(new Column(parts[0].Trim(), SqlType.Parse(parts[1]) ?? SqlType.UnknownNull));
            values.Add(parts.Length > 2 ? parts[2] : null);
        }
        return new Table(name, columns, [values.ToArray()]);
    }
}
