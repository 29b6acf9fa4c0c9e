// The library's example: what a calling tool does with one SELECT against one server.
// Usage: dotnet run --project 001_QueryAnalysisCore/example -- "<connection string>" "<SELECT ...>" [report.html]
using System.Globalization;
using QueryAnalysis.Core.Models;
using QueryAnalysis.Core.Services;

// Exit codes: 2 for bad arguments or an unreadable connection string, 1 for a refused statement or
// a failed first run, 0 once the report is written.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <connection string> <SELECT statement> [report file]");
    return 2;
}
var sql = args[1];
// The path is resolved against the current directory, so the printed path is absolute.
var reportPath = Path.GetFullPath(args.Length > 2 ? args[2] : "analysis-report.html");

// The guard decides before anything connects.
var verdict = QueryExecutionGuard.Inspect(sql);
// A refusal exits before the connection string is even parsed.
if (!verdict.IsReadOnly)
{
    Console.WriteLine($"guard:       refused ({verdict.StatementKind}): {verdict.Reason}");
    return 1;
}
Console.WriteLine("guard:       read-only");

var options = ConnectionStringComposer.Parse(args[0]);
if (options is null)
{
    Console.Error.WriteLine("The connection string cannot be read.");
    return 2;
}
var connectionString = ConnectionStringComposer.Build(options, args[0]);
Console.WriteLine($"connection:  {options.Server}, database {options.Database ?? "(default)"}, {options.Authentication} sign-in");

var structure = new QueryStructureAnalyzer().Analyze(sql);
Console.WriteLine($"structure:   tables {string.Join(", ", structure.Tables.Select(t => t.TableName))}; " +
                  $"filtered on {string.Join(", ", structure.WhereColumns.Select(c => string.IsNullOrEmpty(c.TableName) ? c.ColumnName : c.TableName + "." + c.ColumnName))}");

var analyzer = new QueryAnalysisService();
var first = await RunAsync("run", sql);
if (first is null) return 1;

var recompiled = RecompileHintWriter.AddRecompile(sql);
// A null from AddRecompile skips the second run, and a failed second run only prints its reason.
// In both cases no comparison is printed and the program carries on with the first result.
var second = recompiled is null ? null : await RunAsync("recompile", recompiled);
if (second is not null)
{
    var comparison = QueryAnalysisComparer.Compare(first, second);
    Console.WriteLine($"comparison:  plan changed {comparison.PlanChanged?.ToString() ?? "unknown"}; " +
                      string.Join(", ", comparison.Metrics.Where(m => m.Before.HasValue || m.After.HasValue)
                          .Select(m => $"{m.Key} {m.Before:0.#} -> {m.After:0.#} ({m.Direction})")));
}

var plan = first.ExecutionPlan!;
// The database comes from the first predicate value that names one, then from the connection
// string, and otherwise is empty.
var database = plan.Operators.SelectMany(o => o.PredicateValues).Select(p => p.Database).FirstOrDefault(d => d.Length > 0)
               ?? options.Database ?? string.Empty;
// Each table is read once. Names are compared case-insensitively on schema and name, so
// [Sales].[Orders] and sales.orders lead to a single index read.
var tables = plan.Operators.Where(o => o.ObjectName != null).Select(o => Unquote(o.ObjectName!))
    .DistinctBy(t => (t.Schema.ToUpperInvariant(), t.Name.ToUpperInvariant())).ToList();
foreach (var table in tables)
{
    var (indexes, indexError) = await ExistingIndexReader.ReadAsync(connectionString, database, table.Schema, table.Name);
    Console.WriteLine($"indexes:     {table.Schema}.{table.Name}: " + (indexError ?? (indexes.Count == 0 ? "none" :
        string.Join("; ", indexes.Select(i => $"{i.IndexName} ({i.KeyColumns}{(i.IncludeColumns.Length > 0 ? " INCLUDE " + i.IncludeColumns : "")}) reads {i.UserReads}, writes {i.UserWrites}")))));
}

var (statistics, statisticsError) = await StatisticsAgeReader.ReadAsync(connectionString, database,
    tables.Select(t => t.Schema + "." + t.Name));
// The statistics are attached to the first result, which is the one the report is built from.
first.Statistics = statistics;
Console.WriteLine("statistics:  " + (statisticsError ?? $"{StatisticsStalenessEvaluator.Worst(statistics)} overall"));
foreach (var s in statistics)
    Console.WriteLine($"             {s.TableName}.{s.StatisticsName} ({s.Columns}): {StatisticsStalenessEvaluator.Evaluate(s)}, " +
                      $"{s.AgeInDays?.ToString(CultureInfo.InvariantCulture) ?? "never"} days, {s.ModificationCounter} changes of {s.RowsInTable} rows");

// Only the first column the histogram lookup yields is examined.
var query = HistogramLookup.QueriesFor(plan.Operators.SelectMany(o => o.PredicateValues)).FirstOrDefault();
if (query?.Column is { } predicate)
{
    var (value, missing) = HistogramLookup.ValueFor(predicate, plan.Parameters);
    if (value is null)
    {
        Console.WriteLine($"histogram:   {predicate.Display}: no value ({missing})");
    }
    else
    {
        var usedByPlan = plan.Statements.SelectMany(s => s.StatisticsUsed).Select(s => s.Statistics).ToList();
        var histogram = await StatisticsHistogramReader.ReadAsync(connectionString, predicate.Database, predicate, value, null, usedByPlan);
        Console.WriteLine($"histogram:   {predicate.Display}: " + (histogram.Error ?? (histogram.Problem is { } problem
            ? problem.ToString()
            : $"{histogram.StatisticsName}, {histogram.Steps.Count} steps, {histogram.Position} at step {histogram.Step?.StepNumber} " +
              $"(key {histogram.Step?.RangeHighKey}), {histogram.HistogramRows} rows")));
    }
}

// Continuation lines are indented by 13 spaces, the width of the "formatted:   " label, so the
// statement lines up under its first line.
Console.WriteLine("formatted:   " + SqlFormatter.Format(sql).Replace(Environment.NewLine, Environment.NewLine + "             "));
var diagram = PlanLayout.Build(plan.OperatorTree);
Console.WriteLine($"diagram:     {diagram.Nodes.Count} operators, {diagram.Edges.Count} arrows, {diagram.Width:0} x {diagram.Height:0}");

var report = AnalysisReportBuilder.Build(first,
    new AnalysisReportContext(DateTime.UtcNow, options.Server, database, "QueryAnalysis.Core example"),
    key => Labels.GetValueOrDefault(key, key), CultureInfo.InvariantCulture);
await File.WriteAllTextAsync(reportPath, report);
Console.WriteLine($"report:      {reportPath}");
return 0;

// Runs one statement with its actual plan, prints what came back, and analyses the plan with the
// run's own figures.
async Task<QueryAnalysisResult?> RunAsync(string step, string statement)
{
    var run = await ActualPlanRunner.RunAsync(connectionString, statement);
    if (!run.Succeeded)
    {
        // The label is padded to 12 columns plus one space, 13 in all, which matches the other
        // output labels.
        Console.WriteLine($"{step + ":",-12} {run.Refusal?.Reason ?? run.ErrorMessage}");
        return null;
    }
    var result = analyzer.AnalyzePlanXml(run.PlanXml!);
    // This records the statement actually run, so the recompile result carries the hinted text.
    result.QueryText = statement;
    result.TableIo = run.TableIo.ToList();
    result.Waits = run.Waits.ToList();
    // There is one execution, so each average equals the run's own figure. Reads are summed over
    // all tables; for example, 120 and 30 logical reads give 150.
    result.QueryStatistics = new QueryStatistics
    {
        ExecutionCount = 1,
        AvgDurationMs = run.ElapsedMs,
        AvgLogicalReads = run.TableIo.Sum(t => t.LogicalReads),
        AvgPhysicalReads = run.TableIo.Sum(t => t.PhysicalReads),
    };
    Console.WriteLine($"{step + ":",-12} {run.RowsReturned} rows in {run.ElapsedMs} ms; I/O " +
                      (run.TableIo.Count == 0 ? "none" : string.Join(", ", run.TableIo.Select(t => $"{t.TableName} {t.ScanCount} scans {t.LogicalReads} logical reads"))) +
                      "; waits " + (run.Waits.Count == 0 ? "none" : string.Join(", ", run.Waits.Select(w => $"{w.WaitType} {w.WaitTimeMs} ms"))));
    Console.WriteLine($"{"",-12} score {result.PerformanceScore:0} ({result.PerformanceCategory}); findings: " +
                      (result.OptimizationSuggestions.Count == 0 ? "none" : string.Join("; ", result.OptimizationSuggestions.Select(s => $"[{s.Priority}] {s.Title}"))));
    foreach (var index in result.MissingIndexSuggestions)
        Console.WriteLine($"{"",-12} missing index: {index.CreateIndexSql}");
    return result;
}

// This splits on dots and strips brackets. The last part is the name and the one before it the
// schema, with dbo when there is none. "[db].[Sales].[Orders]" gives (Sales, Orders), and "Orders"
// gives (dbo, Orders).
static (string Schema, string Name) Unquote(string objectName)
{
    var parts = objectName.Split('.').Select(p => p.Trim('[', ']')).ToArray();
    return (parts.Length > 1 ? parts[^2] : "dbo", parts[^1]);
}

public partial class Program
{
    /// <summary>The report's texts are the caller's part; these are the example's own.</summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["ReportTitle"] = "Query analysis", ["ReportGenerated"] = "Generated", ["ReportConnection"] = "Server",
        ["ReportDatabase"] = "Database", ["ReportPlanSource"] = "Plan", ["ReportSourceEstimated"] = "estimated",
        ["ReportSourceCache"] = "from the plan cache", ["ReportSourceImported"] = "captured at run time",
        ["ReportSourceActual"] = "actual", ["ReportScore"] = "Score", ["ReportQuery"] = "Query",
        ["ReportFindings"] = "Findings", ["ReportNoFindings"] = "No findings.", ["ReportAction"] = "Action",
        ["ReportIndexes"] = "Missing indexes", ["ReportStatements"] = "Statements", ["ReportColStatement"] = "Statement",
        ["ReportColElapsed"] = "Elapsed ms", ["ReportColCpu"] = "CPU ms", ["ReportColGrant"] = "Memory grant MB",
        ["ReportColOptimization"] = "Optimization", ["ReportColSerial"] = "Serial because", ["ReportColSetOptions"] = "SET options",
        ["ReportOperators"] = "Operators", ["ReportOperatorsByTime"] = "by own time", ["ReportOperatorsByCost"] = "by estimated cost",
        ["ReportColOperator"] = "Operator", ["ReportColObject"] = "Object", ["ReportColCost"] = "Cost %",
        ["ReportColEstRows"] = "Est. rows", ["ReportColActualRows"] = "Actual rows", ["ReportColOwnTime"] = "Own ms",
        ["ReportColWarnings"] = "Warnings", ["ReportParameters"] = "Parameters", ["ReportColName"] = "Name",
        ["ReportColType"] = "Type", ["ReportColValue"] = "Compiled value", ["ReportTableIo"] = "Table I/O",
        ["ReportColTable"] = "Table", ["ReportColScans"] = "Scans", ["ReportColLogical"] = "Logical reads",
        ["ReportColPhysical"] = "Physical reads", ["ReportColReadAhead"] = "Read-ahead reads", ["ReportWaits"] = "Waits",
        ["ReportColWaitType"] = "Wait type", ["ReportColWaitMs"] = "Wait ms", ["ReportColSignalMs"] = "Signal ms",
        ["ReportFooter"] = "Written by",
    };
}
