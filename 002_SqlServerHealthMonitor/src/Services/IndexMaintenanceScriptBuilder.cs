/*
 * Turns the selected index findings into one T-SQL script for the operator to review and run.
 * Build writes a header comment block first, then groups the items by database and opens each
 * group with USE and GO. Within a group, items are sorted by finding type and then by score. Each
 * item becomes an annotation line, one statement and a GO. The action for each item comes from
 * IndexImpactScorer.RecommendedAction, which is used both for the header tally and for the
 * statement text. Every identifier is bracket-quoted, and any "]" in it is doubled.
 */
using System.Text;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// One findings-page row, reduced to what a generated statement needs.
/// The builder skips rows for which it can produce no statement, such as a missing index
/// without key columns.
/// </summary>
public sealed class IndexScriptItem
{
    public IndexScanType ScanType { get; init; }
    public string DatabaseName { get; init; } = string.Empty;
    public string SchemaName { get; init; } = string.Empty;
    public string TableName { get; init; } = string.Empty;
    public string IndexName { get; init; } = string.Empty;
    public double? FragmentationPercent { get; init; }
    public double? ImpactScore { get; init; }
    public double? IndexSizeMB { get; init; }

    /// <summary>
    /// For a missing index only: an ordered, comma-separated key list and an optional
    /// INCLUDE list, exactly as the DMV reports them.
    /// </summary>
    public string? KeyColumns { get; init; }
    public string? IncludedColumns { get; init; }
}

public static class IndexMaintenanceScriptBuilder
{
    public static string Build(
        IReadOnlyCollection<IndexScriptItem> items,
        string serverName,
        DateTime generatedAtUtc)
    {
        var sb = new StringBuilder();

        WriteHeader(sb, items, serverName, generatedAtUtc);

        // With no items, the header reads "Actions: none" and the body holds only this line, so
        // the result is still a complete script.
        if (items.Count == 0)
        {
            sb.AppendLine("-- Nothing selected.");
            return sb.ToString();
        }

        // Database names are compared case-insensitively, so "Sales" and "sales" share one USE
        // block, and the groups appear in alphabetical order.
        var byDatabase = items.GroupBy(i => i.DatabaseName, StringComparer.OrdinalIgnoreCase)
                              .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

        foreach (var dbGroup in byDatabase)
        {
            // The GO ends the batch so that the statements that follow run in this database.
            sb.AppendLine($"USE {Quote(dbGroup.Key)};");
            sb.AppendLine("GO");
            sb.AppendLine();

            // Within one type, a higher ImpactScore comes first, and a null score sorts as 0.
            // Example: missing-index scores of 50 000 and 200 000 are written 200 000 first.
            var ordered = dbGroup
                .OrderBy(i => ActionOrder(i.ScanType))
                .ThenByDescending(i => i.ImpactScore ?? 0);

            foreach (var item in ordered)
            {
                var statement = BuildStatement(item);
                // An item with no statement also gets no annotation, so no orphan comment line is
                // left in the script.
                if (statement is null)
                    continue;

                sb.AppendLine(Annotation(item));
                sb.AppendLine(statement);
                sb.AppendLine("GO");
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    private static void WriteHeader(
        StringBuilder sb,
        IReadOnlyCollection<IndexScriptItem> items,
        string serverName,
        DateTime generatedAtUtc)
    {
        // The tally covers every item, including any whose statement later comes out null. The
        // groups are ordered by the enum value of IndexAction, not alphabetically.
        var actionCounts = items
            .GroupBy(i => IndexImpactScorer.RecommendedAction(i.ScanType, i.FragmentationPercent))
            .OrderBy(g => g.Key)
            .Select(g => $"{g.Count()} x {Verb(g.Key)}")
            .ToList();

        sb.AppendLine("/* ------------------------------------------------------------------");
        sb.AppendLine("   SQL Server Health Monitor - index maintenance script");
        sb.AppendLine($"   Server:    {Sanitize(serverName)}");
        sb.AppendLine($"   Generated: {generatedAtUtc:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine($"   Actions:   {(actionCounts.Count > 0 ? string.Join(", ", actionCounts) : "none")}");
        sb.AppendLine();
        sb.AppendLine("   REVIEW BEFORE RUNNING. The monitor never executes any of this itself.");
        sb.AppendLine("   - REBUILD blocks access to the table unless your edition supports");
        sb.AppendLine("     ONLINE = ON; add it yourself where you know it is available.");
        sb.AppendLine("   - DROP INDEX cannot be undone. Confirm the usage window on the page");
        sb.AppendLine("     first: usage counters reset when the instance restarts.");
        sb.AppendLine("   - CREATE INDEX statements come from missing-index DMV suggestions,");
        sb.AppendLine("     which ignore each other. Creating all of them blindly is how a");
        sb.AppendLine("     table ends up with fifteen overlapping indexes.");
        sb.AppendLine("   ------------------------------------------------------------------ */");
        sb.AppendLine();
    }

    /// <summary>
    /// Statement for one finding, or <c>null</c> when the finding has nothing to run.
    /// </summary>
    private static string? BuildStatement(IndexScriptItem item)
    {
        var table = $"{Quote(item.SchemaName)}.{Quote(item.TableName)}";

        // For a fragmented index, the percentage picks the statement. At 45 % the output is
        // REBUILD, at 20 % it is REORGANIZE, and at 5 % or null it is UPDATE STATISTICS.
        return IndexImpactScorer.RecommendedAction(item.ScanType, item.FragmentationPercent) switch
        {
            IndexAction.Rebuild => $"ALTER INDEX {Quote(item.IndexName)} ON {table} REBUILD WITH (MAXDOP = 1);",
            IndexAction.Reorganize => $"ALTER INDEX {Quote(item.IndexName)} ON {table} REORGANIZE;",
            IndexAction.UpdateStatistics => $"UPDATE STATISTICS {table} {Quote(item.IndexName)};",
            IndexAction.Drop => $"DROP INDEX {Quote(item.IndexName)} ON {table};",
            IndexAction.Create => BuildCreateIndex(item, table),
            _ => null
        };
    }

    private static string? BuildCreateIndex(IndexScriptItem item, string table)
    {
        var keys = FormatColumnList(item.KeyColumns);
        // With no usable key columns, CREATE INDEX cannot be written, so null makes Build skip the
        // item.
        if (keys.Length == 0)
            return null;

        var statement = $"CREATE NONCLUSTERED INDEX {Quote(item.IndexName)} ON {table} ({keys})";

        var includes = FormatColumnList(item.IncludedColumns);
        // INCLUDE is only added when at least one included column remains after the list is split
        // and trimmed.
        if (includes.Length > 0)
            statement += $" INCLUDE ({includes})";

        return statement + ";";
    }

    private static string Annotation(IndexScriptItem item) => item.ScanType switch
    {
        IndexScanType.Fragmented => $"-- {Mb(item.ImpactScore)} reclaimable, {item.FragmentationPercent ?? 0:F1} % fragmented",
        IndexScanType.Unused => $"-- Unused: {Mb(item.IndexSizeMB)} reclaimed. Verify the observation window before dropping.",
        IndexScanType.Duplicate => $"-- Redundant copy: {Mb(item.IndexSizeMB)} reclaimed. Check that no query hints this index by name.",
        IndexScanType.Missing => $"-- Missing-index suggestion, DMV impact score {item.ImpactScore ?? 0:N0} (not megabytes).",
        _ => "--"
    };

    /// <summary>Missing indexes first, then fragmented, duplicate and unused ones.</summary>
    private static int ActionOrder(IndexScanType scanType) => scanType switch
    {
        IndexScanType.Missing => 0,
        IndexScanType.Fragmented => 1,
        IndexScanType.Duplicate => 2,
        IndexScanType.Unused => 3,
        _ => 4
    };

    private static string Verb(IndexAction action) => action switch
    {
        IndexAction.Rebuild => "REBUILD",
        IndexAction.Reorganize => "REORGANIZE",
        IndexAction.UpdateStatistics => "UPDATE STATISTICS",
        IndexAction.Drop => "DROP",
        IndexAction.Create => "CREATE",
        _ => "none"
    };

    private static string Mb(double? value)
    {
        if (value is null) return "unknown size";
        // Values of 1024 and above switch to gigabytes. Example: 2048 gives "2.0 GB", while 512
        // gives "512.0 MB".
        return value.Value >= 1024 ? $"{value.Value / 1024:F1} GB" : $"{value.Value:F1} MB";
    }

    /// <summary>
    /// Doubling "]" keeps a name such as "a]b" inside its brackets as "[a]]b]". A null identifier
    /// becomes "[]".
    /// </summary>
    private static string Quote(string identifier)
        => "[" + (identifier ?? string.Empty).Replace("]", "]]") + "]";

    /// <summary>
    /// The DMV reports column lists bare, without delimiters ("AwardID, DueDate").
    /// </summary>
    private static string FormatColumnList(string? columns)
    {
        if (string.IsNullOrWhiteSpace(columns))
            return string.Empty;

        // Empty entries are dropped and the rest are trimmed. An entry that is already bracketed
        // is kept as it is, and every other entry is quoted. Example: "AwardID,, DueDate" becomes
        // "[AwardID], [DueDate]".
        var parts = columns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(c => c.StartsWith('[') && c.EndsWith(']') ? c : Quote(c));

        return string.Join(", ", parts);
    }

    /// <summary>A server name could contain "*/" and close the header comment early.</summary>
    private static string Sanitize(string value) => (value ?? string.Empty).Replace("*/", "* /");
}
