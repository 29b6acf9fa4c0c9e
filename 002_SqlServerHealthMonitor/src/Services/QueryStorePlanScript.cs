using System.Globalization;
using System.Text;

namespace SqlServerHealthMonitor.Services;

/// <summary>One plan to force or unforce. The three optional fields only colour the comment above it.</summary>
public sealed class QueryStoreScriptItem
{
    public string DatabaseName { get; init; } = string.Empty;
    public long QueryId { get; init; }
    public long PlanId { get; init; }
    public double CurrentAvgDurationMs { get; init; }
    public double BaselineAvgDurationMs { get; init; }
    public string? QueryTextSample { get; init; }
}

/// <summary>
/// Builds T-SQL reviewers can read before running. Pure — no connection, no clock — so the
/// output itself is testable: these scripts are pasted into production, and the failure mode of a
/// subtly wrong one is forcing the wrong plan by hand at someone's instruction.
/// </summary>
public static class QueryStorePlanScriptBuilder
{
    public static string BuildForcePlan(IReadOnlyCollection<QueryStoreScriptItem> items, string serverName, DateTime generatedAtUtc)
        => Build(items, serverName, generatedAtUtc, force: true);

    public static string BuildUnforcePlan(IReadOnlyCollection<QueryStoreScriptItem> items, string serverName, DateTime generatedAtUtc)
        => Build(items, serverName, generatedAtUtc, force: false);

    private static string Build(IReadOnlyCollection<QueryStoreScriptItem> items, string serverName, DateTime generatedAtUtc, bool force)
    {
        var sb = new StringBuilder();
        var verb = force ? "Force" : "Unforce";

        sb.AppendLine($"-- {verb} Query Store plans");
        sb.AppendLine($"-- Server:    {Comment(serverName)}");
        // Invariant culture keeps the timestamp format identical whatever the host locale.
        sb.AppendLine("-- Generated: " + generatedAtUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC by SQL Server Health Monitor");
        sb.AppendLine("--");
        if (force)
        {
            sb.AppendLine("-- Forcing a plan overrides the optimizer for this query until it is unforced.");
            sb.AppendLine("-- It survives restarts. Review each statement before running it, and keep the");
            sb.AppendLine("-- matching unforce script.");
        }
        else
        {
            sb.AppendLine("-- Hands each query back to the optimizer.");
        }
        sb.AppendLine();

        // An empty selection still yields the header, so the output is always a readable script
        // rather than an empty string.
        if (items.Count == 0)
        {
            sb.AppendLine("-- Nothing selected.");
            return sb.ToString();
        }

        // Groups case-insensitively to match database name comparison, with one USE and GO batch
        // per database in a stable order.
        foreach (var dbGroup in items.GroupBy(i => i.DatabaseName, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // The name is bracket-quoted with ] doubled, so a database name cannot break out of
            // the identifier.
            sb.AppendLine($"USE {Quote(dbGroup.Key)};");
            sb.AppendLine("GO");
            sb.AppendLine();

            foreach (var item in dbGroup.OrderBy(i => i.QueryId))
            {
                // Non-positive ids are left as a comment rather than an EXEC, so an invalid pair
                // can never reach the procedure.
                if (item.QueryId <= 0 || item.PlanId <= 0)
                {
                    sb.AppendLine($"-- Skipped: query_id {item.QueryId}, plan_id {item.PlanId} — not a valid pair.");
                    sb.AppendLine();
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(item.QueryTextSample))
                {
                    // Query text is cut to 200 characters and made comment-safe, so catalog text
                    // cannot add lines or close a comment.
                    sb.AppendLine($"-- {Comment(Shorten(item.QueryTextSample!))}");
                }
                if (force)
                {
                    // Invariant F1 formatting keeps the decimal separator a dot whatever the
                    // culture; 12.345 prints as 12.3.
                    sb.AppendLine($"-- Observed: {item.CurrentAvgDurationMs.ToString("F1", CultureInfo.InvariantCulture)} ms on the current plan, {item.BaselineAvgDurationMs.ToString("F1", CultureInfo.InvariantCulture)} ms on plan {item.PlanId}.");
                }

                // These two procedures are the entire effect of the script — either of them
                // overrides the optimizer. The generator has to emit the real identifiers.
                var proc = force ? "sp_query_store_force_plan" : "sp_query_store_unforce_plan";
                // The ids are longs formatted as digits, so interpolating them directly adds no
                // quoting risk.
                sb.AppendLine($"EXEC {proc} @query_id = {item.QueryId}, @plan_id = {item.PlanId};");
                sb.AppendLine();
            }

            sb.AppendLine("GO");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static string Quote(string? identifier)
        => "[" + (identifier ?? string.Empty).Replace("]", "]]") + "]";

    /// <summary>Keeps text on one comment line — newlines and comment markers both let
    /// catalog text write into the script as if it were generated.</summary>
    private static string Comment(string? text)
        => (text ?? string.Empty)
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Replace("--", "- -")
            .Replace("/*", "/ *")
            .Replace("*/", "* /");

    private static string Shorten(string text)
        => text.Length <= 200 ? text : text.Substring(0, 200) + "…";
}
