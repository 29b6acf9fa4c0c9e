/*
 * Turns message text into per-table I/O counters. Each line that holds both a quoted table name
 * and at least one counter becomes an entry. Entries for the same table are then summed into one
 * result, ordered by logical reads with the highest first.
 */
using System.Text.RegularExpressions;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

public static class StatisticsIoParser
{
    /// <summary>
    /// The first single-quoted text in a line is taken as the table name.
    /// </summary>
    private static readonly Regex TablePattern = new(@"'(?<table>[^']+)'",
        RegexOptions.Compiled);

    private static readonly Regex CounterPattern = new(
        @"(?<name>scan count|logical reads|physical reads|read-ahead reads|lob logical reads)\s+(?<value>\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static IReadOnlyList<TableIoStatistics> Parse(IEnumerable<string> messages)
    {
        var entries = new List<TableIoStatistics>();
        // Null input gives an empty list rather than an exception.
        if (messages == null) return entries;

        foreach (var message in messages)
        {
            if (string.IsNullOrWhiteSpace(message)) continue;

            foreach (var raw in message.Split('\n'))
            {
                var counters = CounterPattern.Matches(raw);
                // Lines without counters are dropped before the table search, so quoted text on
                // other lines is ignored.
                if (counters.Count == 0) continue;

                var tableMatch = TablePattern.Match(raw);
                if (!tableMatch.Success) continue;

                // Returns the value of the first match for the name in this line. A counter that
                // is missing, or digits too large for a long, give 0.
                long Counter(string name)
                {
                    var match = counters.FirstOrDefault(m =>
                        string.Equals(m.Groups["name"].Value, name, StringComparison.OrdinalIgnoreCase));
                    return match != null && long.TryParse(match.Groups["value"].Value,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var value)
                        ? value
                        : 0;
                }

                entries.Add(new TableIoStatistics
                {
                    TableName = tableMatch.Groups["table"].Value,
                    ScanCount = Counter("scan count"),
                    LogicalReads = Counter("logical reads"),
                    PhysicalReads = Counter("physical reads"),
                    ReadAheadReads = Counter("read-ahead reads"),
                    LobLogicalReads = Counter("lob logical reads")
                });
            }
        }

        // Grouping ignores case and keeps the first spelling seen: a line for 'Orders' with 10
        // logical reads and one for 'orders' with 5 become a single 'Orders' entry with 15.
        return entries
            .GroupBy(t => t.TableName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new TableIoStatistics
            {
                TableName = g.Key,
                ScanCount = g.Sum(t => t.ScanCount),
                LogicalReads = g.Sum(t => t.LogicalReads),
                PhysicalReads = g.Sum(t => t.PhysicalReads),
                ReadAheadReads = g.Sum(t => t.ReadAheadReads),
                LobLogicalReads = g.Sum(t => t.LobLogicalReads)
            })
            .OrderByDescending(t => t.LogicalReads)
            .ToList();
    }
}
