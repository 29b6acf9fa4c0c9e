/*
 * Turns a query analysis result and its report context into one HTML string. The string holds a
 * metadata header, a score badge, the query text, findings sorted by priority, distinct index
 * scripts, and tables for plan statements, the costliest operators, parameters, table I/O and
 * waits. Build appends every part to one StringBuilder in that fixed order and skips any section
 * with no data, except findings, which shows a placeholder instead. Section wraps each heading and
 * body, and Table renders rows. Number, Number1, Shorten and Or shape cell text before Encode
 * escapes it. The label delegate turns keys such as "ReportTitle" into display text, and the
 * culture sets number formatting and the lang attribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Renders an analysis result to one self-contained HTML document (inline CSS, no scripts, no
/// external resources) so the report can be attached to a ticket or emailed as-is.
/// </summary>
public static class AnalysisReportBuilder
{
    /// <summary>Most operator rows the report lists, ordered by own time or, without actual
    /// figures, by estimated cost.</summary>
    public const int MaxOperators = 25;

    /// <summary>
    /// Shorten keeps longer statement text at exactly this length: a 500-character statement
    /// becomes its first 159 characters plus "…".
    /// </summary>
    private const int MaxStatementTextLength = 160;

    /// <summary>
    /// The classes good/ok/fair/bad match Band's output and critical/high/medium/low match
    /// PriorityClass. "other" has no rule of its own, so such findings keep the grey default
    /// border. The print rule stops findings and table rows from splitting across pages.
    /// </summary>
    private const string Css =
        "body{font:14px/1.45 'Segoe UI',system-ui,sans-serif;color:#1a1a1a;margin:32px auto;max-width:1100px;padding:0 16px}" +
        "h1{font-size:22px;margin:0 0 4px}h2{font-size:17px;margin:28px 0 8px;border-bottom:1px solid #ddd;padding-bottom:4px}h3{font-size:14px;margin:0 0 4px}" +
        ".meta,.muted,.tags{color:#6b6b6b;font-size:12px}.error{color:#c0392b}" +
        "pre{background:#f6f8fa;border:1px solid #e1e4e8;border-radius:4px;padding:10px;overflow-x:auto;font:12px/1.4 Consolas,monospace;white-space:pre-wrap}" +
        ".score{display:flex;gap:18px;align-items:center;margin-top:20px}.score h2{border:0;margin:0 0 4px;padding:0}" +
        ".badge{min-width:88px;text-align:center;color:#fff;border-radius:6px;padding:10px 14px}" +
        ".badge span{display:block;font-size:30px;font-weight:700}.badge small{font-size:12px}" +
        ".good{background:#1e7e34}.ok{background:#0f6cbd}.fair{background:#b7791f}.bad{background:#c0392b}" +
        ".finding{border-left:4px solid #999;padding:6px 12px;margin:10px 0;background:#fafafa}" +
        ".finding.critical,.finding.high{border-color:#c0392b}.finding.medium{border-color:#b7791f}.finding.low{border-color:#0f6cbd}" +
        "table{border-collapse:collapse;width:100%;font-size:12px}th,td{border:1px solid #e1e4e8;padding:4px 8px;text-align:left;vertical-align:top}" +
        "th{background:#f3f3f3}td.num{text-align:right;white-space:nowrap}" +
        "footer{margin-top:36px;color:#6b6b6b;font-size:11px}@media print{body{margin:0}.finding,tr{break-inside:avoid}}";

    /// <summary>
    /// Every user or result string passes through Encode before it reaches the markup; label texts
    /// are encoded too, through EncodedLabel or Table.
    /// </summary>
    public static string Build(
        QueryAnalysisResult result,
        AnalysisReportContext context,
        Func<string, string> label,
        CultureInfo culture)
    {
        // Every heading passed to Section must come through here or Encode, because Section
        // appends its heading unescaped.
        string EncodedLabel(string key) => Encode(label(key));
        StringBuilder html = new();
        QueryExecutionPlan? plan = result.ExecutionPlan;

        // The lang value is the culture's two-letter code, e.g. "de" for de-DE.
        html.Append("<!DOCTYPE html>\n<html lang=\"").Append(Encode(culture.TwoLetterISOLanguageName)).Append("\">\n<head>\n")
            .Append("<meta charset=\"utf-8\">\n<title>").Append(EncodedLabel("ReportTitle")).Append("</title>\n")
            .Append("<style>").Append(Css).Append("</style>\n</head>\n<body>\n");

        // The timestamp uses the invariant culture and a fixed pattern, so it reads the same in
        // every report language. Each meta part is already encoded before the parts are joined
        // with a raw middle-dot entity, so the joined string must not be encoded again.
        var meta = new List<string> { EncodedLabel("ReportGenerated") + ": " + Encode(context.GeneratedAtUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + " UTC" };
        if (!string.IsNullOrWhiteSpace(context.ConnectionName)) meta.Add(EncodedLabel("ReportConnection") + ": " + Encode(context.ConnectionName));
        if (!string.IsNullOrWhiteSpace(context.DatabaseName)) meta.Add(EncodedLabel("ReportDatabase") + ": " + Encode(context.DatabaseName));
        // SourceKey picks the label key for where the plan came from.
        if (plan != null) meta.Add(EncodedLabel("ReportPlanSource") + ": " + EncodedLabel(SourceKey(plan)));
        html.Append("<header><h1>").Append(EncodedLabel("ReportTitle")).Append("</h1><p class=\"meta\">")
            .Append(string.Join(" &middot; ", meta)).Append("</p></header>\n");

        // Band picks the colour from the unrounded score, while the badge shows it rounded. For
        // example, 79.6 displays as "80" but still gets the "ok" class.
        html.Append("<section class=\"score\"><div class=\"badge ").Append(Band(result.PerformanceScore)).Append("\"><span>")
            .Append(Encode(result.PerformanceScore.ToString("F0", culture))).Append("</span><small>")
            .Append(Encode(result.PerformanceCategoryDisplay)).Append("</small></div><div><h2>").Append(EncodedLabel("ReportScore"))
            .Append("</h2><p>").Append(Encode(result.OverallRecommendation)).Append("</p>");
        if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
            html.Append("<p class=\"error\">").Append(Encode(result.ErrorMessage)).Append("</p>");
        html.Append("</div></section>\n");

        if (!string.IsNullOrWhiteSpace(result.QueryText))
            Section(html, EncodedLabel("ReportQuery"), "<pre>" + Encode(result.QueryText) + "</pre>");

        var findings = new StringBuilder();
        // OrderBy is a stable sort, so suggestions of equal rank keep their incoming order, and
        // unknown priorities (rank 4) come last.
        List<QueryOptimizationSuggestion> ordered = result.OptimizationSuggestions
            .OrderBy(suggestion => PriorityRank(suggestion.Priority)).ToList();
        if (ordered.Count == 0) findings.Append("<p class=\"muted\">").Append(EncodedLabel("ReportNoFindings")).Append("</p>");
        foreach (QueryOptimizationSuggestion suggestion in ordered)
        {
            findings.Append("<article class=\"finding ").Append(PriorityClass(suggestion.Priority)).Append("\"><h3>")
                .Append(Encode(suggestion.Title)).Append("</h3><p class=\"tags\">")
                .Append(Encode(Or(suggestion.PriorityDisplay, suggestion.Priority))).Append(" &middot; ")
                .Append(Encode(Or(suggestion.CategoryDisplay, suggestion.Category))).Append("</p><p>")
                .Append(Encode(suggestion.Description)).Append("</p>");
            if (!string.IsNullOrWhiteSpace(suggestion.RecommendedAction))
                findings.Append("<p><strong>").Append(EncodedLabel("ReportAction")).Append(":</strong> ").Append(Encode(suggestion.RecommendedAction)).Append("</p>");
            if (!string.IsNullOrWhiteSpace(suggestion.CodeExample))
                findings.Append("<pre>").Append(Encode(suggestion.CodeExample)).Append("</pre>");
            findings.Append("</article>");
        }
        Section(html, EncodedLabel("ReportFindings"), findings.ToString());

        // Blank scripts are dropped, and Distinct removes scripts with identical text, so two
        // suggestions carrying the same CREATE INDEX text produce one block.
        var indexSql = result.MissingIndexSuggestions.Select(s => s.CreateIndexSql).Where(sql => !string.IsNullOrWhiteSpace(sql)).Distinct().ToList();
        if (indexSql.Count > 0)
            Section(html, EncodedLabel("ReportIndexes"), string.Concat(indexSql.Select(sql => "<pre>" + Encode(sql) + "</pre>")));

        // Statements with neither resource nor compile info are left out. Without a plan the list
        // is empty and the section is skipped.
        List<PlanStatement> statements = plan?.Statements.Where(s => s.HasResources || s.HasCompileInfo).ToList() ?? new List<PlanStatement>();
        if (statements.Count > 0)
            Section(html, EncodedLabel("ReportStatements"), Table(label,
                new[] { "ReportColStatement", "ReportColElapsed", "ReportColCpu", "ReportColGrant", "ReportColOptimization", "ReportColSerial", "ReportColSetOptions" },
                new[] { 1, 2 },
                statements.Select(s => new[]
                {
                    Shorten(s.StatementText, MaxStatementTextLength),
                    Number(s.ElapsedMs, culture), Number(s.CpuMs, culture),
                    s.MemoryGrant is { IsMeasured: true }
                        ? Number1(s.MemoryGrant.GrantedMb, culture) + " / " + Number1(s.MemoryGrant.MaxUsedMb, culture)
                        : Number1(s.MemoryGrant?.AskedMb, culture),
                    string.Join(" ", new[] { s.OptimizationLevel, s.EndedOptimizationEarly ? s.EarlyAbortReason : null }.Where(part => !string.IsNullOrEmpty(part))),
                    s.NonParallelPlanReason ?? string.Empty,
                    s.SetOptions?.DifferencesText ?? string.Empty,
                })));

        if (plan != null && plan.Operators.Count > 0)
        {
            // If any operator has an own elapsed time, operators are ranked by time. Those without
            // one sort as -1, below every measured operator, including those at zero.
            bool measured = plan.Operators.Any(o => o.OwnElapsedMs.HasValue);
            // Take comes after the ordering, so the table keeps the top MaxOperators rows of that
            // order.
            List<PlanOperator> hotspots = (measured
                    ? plan.Operators.OrderByDescending(o => o.OwnElapsedMs ?? -1L)
                    : plan.Operators.OrderByDescending(o => o.EstimatedOperatorCost))
                .Take(MaxOperators).ToList();
            Section(html, EncodedLabel("ReportOperators") + " (" + EncodedLabel(measured ? "ReportOperatorsByTime" : "ReportOperatorsByCost") + ")", Table(label,
                new[] { "ReportColOperator", "ReportColObject", "ReportColCost", "ReportColEstRows", "ReportColActualRows", "ReportColOwnTime", "ReportColWarnings" },
                new[] { 2, 3, 4, 5 },
                hotspots.Select(o => new[]
                {
                    o.PhysicalOp,
                    o.ObjectName == null ? string.Empty : o.IndexName == null ? o.ObjectName : o.ObjectName + " (" + o.IndexName + ")",
                    Number1(o.CostPercent, culture), Number(o.EstimatedRows, culture), Number(o.ActualRowsPerExecution, culture),
                    Number(o.OwnElapsedMs, culture),
                    string.Join(", ", o.WarningDetails.Select(w => w.Column == null ? w.Kind : w.Kind + ": " + w.Column)),
                })));
        }

        // When plan is null, the lifted comparison null > 0 is false and the section is skipped,
        // so plan is non-null inside.
        if (plan?.Parameters.Count > 0)
            Section(html, EncodedLabel("ReportParameters"), Table(label, new[] { "ReportColName", "ReportColType", "ReportColValue" }, Array.Empty<int>(),
                plan.Parameters.Select(p => new[] { p.Name, p.DataType, p.CompiledValue ?? "–" })));

        if (result.TableIo.Count > 0)
            Section(html, EncodedLabel("ReportTableIo"), Table(label,
                new[] { "ReportColTable", "ReportColScans", "ReportColLogical", "ReportColPhysical", "ReportColReadAhead" },
                new[] { 1, 2, 3, 4 },
                result.TableIo.OrderByDescending(t => t.LogicalReads).Select(t => new[]
                {
                    t.TableName, Number(t.ScanCount, culture), Number(t.LogicalReads, culture), Number(t.PhysicalReads, culture), Number(t.ReadAheadReads, culture),
                })));

        if (result.Waits.Count > 0)
            Section(html, EncodedLabel("ReportWaits"), Table(label, new[] { "ReportColWaitType", "ReportColWaitMs", "ReportColSignalMs" }, new[] { 1, 2 },
                result.Waits.OrderByDescending(w => w.WaitTimeMs).Select(w =>
                    new[] { w.WaitType, Number(w.WaitTimeMs, culture), Number(w.SignalWaitTimeMs, culture) })));

        html.Append("<footer>").Append(EncodedLabel("ReportFooter")).Append(" ").Append(Encode(context.ProductName)).Append("</footer>\n")
            .Append("</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>
    /// The key is "ReportSource" followed by plan.Source. If any operator carries actual row
    /// counts, "ReportSourceActual" is used whatever Source says.
    /// </summary>
    private static string SourceKey(QueryExecutionPlan plan)
        => !plan.Operators.Any(o => o.ActualRows.HasValue) ? "ReportSource" + plan.Source : "ReportSourceActual";

    /// <summary>
    /// The heading must arrive already encoded, and the body is appended raw, so every caller
    /// escapes its own text first.
    /// </summary>
    private static void Section(StringBuilder html, string encodedHeading, string body)
        => html.Append("<section><h2>").Append(encodedHeading).Append("</h2>").Append(body).Append("</section>\n");

    /// <summary>
    /// Header keys go through label and then Encode, and every cell is encoded. Cells whose index
    /// is in numericColumns get the right-aligned "num" class. Row length is not checked against
    /// the header count.
    /// </summary>
    private static string Table(
        Func<string, string> label,
        string[] headerKeys,
        int[] numericColumns,
        IEnumerable<string[]> rows)
    {
        var table = new StringBuilder("<table><thead><tr>");
        foreach (string key in headerKeys) table.Append("<th>").Append(Encode(label(key))).Append("</th>");
        table.Append("</tr></thead><tbody>");
        foreach (string[] row in rows)
        {
            table.Append("<tr>");
            for (int i = 0; i < row.Length; i++)
                table.Append(numericColumns.Contains(i) ? "<td class=\"num\">" : "<td>").Append(Encode(row[i])).Append("</td>");
            table.Append("</tr>");
        }
        return table.Append("</tbody></table>").ToString();
    }

    /// <summary>
    /// Uses group separators and no decimals in the given culture, e.g. 1234567.8 in en-US gives
    /// "1,234,568"; null gives "–".
    /// </summary>
    private static string Number(double? value, CultureInfo culture)
        => value.HasValue ? value.Value.ToString("N0", culture) : "–";

    private static string Number1(double? value, CultureInfo culture)
        => value.HasValue ? value.Value.ToString("N1", culture) : "–";

    /// <summary>
    /// Null becomes an empty string, so the markup never holds a null fragment.
    /// </summary>
    private static string Encode(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);

    /// <summary>The result's own labels are already localized; prefer them over the fallbacks.</summary>
    private static string Or(string preferred, string fallback) => string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;

    /// <summary>
    /// The cut keeps the total length at the limit, because the ellipsis takes the last character.
    /// </summary>
    private static string Shorten(string text, int length) => text.Length <= length ? text : text[..(length - 1)] + "…";

    /// <summary>
    /// Matching is exact and case-sensitive: "high" is not "High" and ranks 4.
    /// </summary>
    private static int PriorityRank(string priority) => priority switch
    {
        "Critical" => 0, "High" => 1, "Medium" => 2, "Low" => 3, _ => 4,
    };

    private static string PriorityClass(string priority) => priority switch
    {
        "Critical" => "critical", "High" => "high", "Medium" => "medium", "Low" => "low", _ => "other",
    };

    /// <summary>
    /// Thresholds are inclusive: 80 gives good, 59.9 gives fair, and a negative score or NaN falls
    /// through to bad.
    /// </summary>
    private static string Band(double score) => score switch
    {
        >= 80 => "good", >= 60 => "ok", >= 40 => "fair", _ => "bad",
    };
}
