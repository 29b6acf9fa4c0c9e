/*
 * Unit tests for QueryAnalysis.Core that run without a server. Plan XML comes from PlanXmlSamples,
 * SQL text tools get literal strings, and statistics, histogram and comparison helpers get objects
 * built in the test. PlanFrom assembles a QueryExecutionPlan from PlanXmlReader's separate
 * readings so advisor, layout and report tests can work on a whole plan. Later tests check that
 * QueryAnalysisService.AnalyzePlanXml yields the same readings on its own. The culture test
 * restores CurrentUICulture in finally, since that setting would otherwise carry over to other
 * tests on the same thread.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using QueryAnalysis.Core.Models;
using QueryAnalysis.Core.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>Offline jobs of QueryAnalysis.Core (plan reading and advice, SQL text tools, reports, histograms,
/// runtime figures, connection strings), each run on input made in the test.</summary>
public class QueryAnalysisCoreTests
{
    // Filled the way QueryExecutionPlan's properties ask: flat Operators, roots in OperatorTree.
    private static QueryExecutionPlan PlanFrom(string xml, PlanSource source)
    {
        // The operator list is read once and used twice: as the flat Operators list, and with its
        // Depth 0 entries as the roots of OperatorTree.
        var operators = PlanXmlReader.ReadOperatorTree(xml);
        return new QueryExecutionPlan
        {
            ExecutionPlanXml = xml,
            Source = source,
            EstimatedCost = PlanXmlReader.TotalStatementCost(xml),
            EstimatedRows = PlanXmlReader.CostliestStatementRootRows(xml),
            DegreeOfParallelism = PlanXmlReader.DegreeOfParallelism(xml),
            Operators = operators,
            OperatorTree = operators.Where(o => o.Depth == 0).ToList(),
            Statements = PlanXmlReader.ReadStatements(xml),
            Parameters = PlanXmlReader.ReadParameters(xml).ToList(),
            MissingIndexes = PlanXmlReader.ReadMissingIndexes(xml).Select(m => m.CreateIndexSql).ToList(),
        };
    }

    [Fact]
    public void Estimated_plan_is_read_and_advised_on()
    {
        var xml = PlanXmlSamples.Estimated;
        var ops = PlanXmlReader.ReadOperatorTree(xml);

        // Operators come parent first, then children in order.
        Assert.Equal(new[] { "Hash Match", "Clustered Index Scan", "Index Seek" }, ops.Select(o => o.PhysicalOp));
        var (hash, scan, seek) = (ops[0], ops[1], ops[2]);
        Assert.Equal(new[] { scan, seek }, hash.Children);
        Assert.Null(hash.ObjectName); // not named after a table its children read
        Assert.Equal(("dbo.Orders", "PK_Orders"), (scan.ObjectName, scan.IndexName));
        // Own cost as a share of the statement's 10: 10 - (7 + 1) = 2, 7 and 1.
        Assert.Equal(new[] { 20.0, 70.0, 10.0 }, ops.Select(o => Math.Round(o.CostPercent, 9)));
        // Only the scan holds a literal predicate value, recorded with table, column, operator and
        // the literal text as the plan writes it.
        var literal = Assert.Single(scan.PredicateValues);
        Assert.Equal(("Orders", "CustomerId", "EQ", "(42)"), (literal.Table, literal.Column, literal.CompareOp, literal.Literal));
        // The seek compares against a parameter, which is recorded by name instead of as a
        // literal.
        Assert.Equal("@region", Assert.Single(seek.PredicateValues).ParameterName);
        Assert.Equal("Customers.Region", Assert.Single(seek.WarningDetails).Column);

        var statement = Assert.Single(PlanXmlReader.ReadStatements(xml));
        Assert.StartsWith("SELECT o.Total, c.Name FROM dbo.Orders o JOIN", statement.StatementText);
        // The statement keeps the plan's cost (10), optimization level and compile time (3 ms).
        Assert.Equal((10.0, "FULL", (long?)3), (statement.EstimatedCost, statement.OptimizationLevel, statement.CompileTimeMs));

        var missing = Assert.Single(PlanXmlReader.ReadMissingIndexes(xml));
        Assert.Equal(("Sales", "dbo", "Orders", 85.5),
            (missing.DatabaseName, missing.SchemaName, missing.TableName, missing.QuerySpecificImpact));
        // The optimizer's suggestion keeps the database-qualified three-part name the plan gives.
        Assert.Equal("CREATE NONCLUSTERED INDEX [IX_Orders_CustomerId] ON [Sales].[dbo].[Orders] ([CustomerId]) INCLUDE ([Total]);",
            missing.CreateIndexSql);

        var plan = PlanFrom(xml, PlanSource.Cache);
        // Advice comes in the order asserted below. The conversion finding ranks High, and the
        // sniffing finding quotes the compiled parameter value.
        var advice = PlanOptimizationAdvisor.Advise(plan);
        Assert.Equal(new[] { "PlanDominantScan", "PlanImplicitConversionOn", "PlanMissingIndex", "PlanParameterSniffing" },
            advice.Select(s => s.Key));
        Assert.Equal("High", advice[1].Priority); // the conversion is what stopped a seek
        Assert.Contains("@region = N'West'", advice[3].Description);
        // An estimated plan has sniffed nothing.
        Assert.DoesNotContain(PlanOptimizationAdvisor.Advise(PlanFrom(xml, PlanSource.Estimated)), s => s.Key == "PlanParameterSniffing");

        // ProposeIndexes builds from the scan's predicate alone, so the index has only a two-part
        // name and no INCLUDE, unlike the optimizer's suggestion.
        var proposal = Assert.Single(PlanOptimizationAdvisor.ProposeIndexes(plan));
        Assert.Equal("CREATE NONCLUSTERED INDEX [IX_Orders_CustomerId] ON [dbo].[Orders] ([CustomerId]);", proposal.CreateIndexSql);
    }

    [Fact]
    public void Actual_plan_takes_longest_thread_sums_cpu_splits_own_time_and_flags_estimate_and_grant()
    {
        var plan = PlanFrom(PlanXmlSamples.Actual, PlanSource.Imported);
        var (sort, scan) = (plan.Operators[0], plan.Operators[1]);

        Assert.Equal(5000, sort.ActualRows);
        // The scan's subtree CPU is 65 ms against 45 ms elapsed, so CPU is summed over the plan's
        // 2 threads, while elapsed is taken from the longest thread.
        Assert.Equal(((long?)45, (long?)65, (long?)620), (scan.SubtreeElapsedMs, scan.SubtreeCpuMs, scan.ActualLogicalReads));
        // Sort reports cumulative time; its own share is what its child did not spend, of the statement's 80 ms.
        Assert.Equal(((long?)70, (long?)25, (long?)45), (sort.SubtreeElapsedMs, sort.OwnElapsedMs, sort.OwnCpuMs));
        // 25 ms of the statement's 80 ms is 31.25 %.
        Assert.Equal(31.25, sort.OwnElapsedPercent);
        Assert.Equal(2, plan.DegreeOfParallelism);
        // The memory grant reports that 4 % of it was used, which the advisor flags as excessive.
        Assert.Equal(4.0, plan.Statements[0].MemoryGrant!.UsedPercent);

        Assert.Equal(new[] { "PlanRowsUnderestimated", "PlanExcessiveGrant" },
            PlanOptimizationAdvisor.Advise(plan).Select(s => s.Key));
    }

    /// <summary>
    /// 10 vs 999 falls short of the 100× factor; 10 vs 1000 meets both limits exactly; 5 vs 500 has
    /// the factor but too few rows; 100000 vs 1000 flags the opposite direction.
    /// </summary>
    [Theory] // factor ≥ 100 and ≥ 1,000 rows on one side, both inclusive
    [InlineData(10, 999, null)]
    [InlineData(10, 1000, "PlanRowsUnderestimated")]
    [InlineData(5, 500, null)]
    [InlineData(100000, 1000, "PlanRowsOverestimated")]
    public void Row_estimate_finding_needs_a_100x_factor_and_1000_rows(double estimated, double actual, string? expected)
    {
        // With one execution, ActualRows is also the per-execution row count that the estimate is
        // compared with.
        var op = new PlanOperator { PhysicalOp = "Filter", EstimatedRows = estimated, ActualRows = actual, ActualExecutions = 1 };
        var keys = PlanOptimizationAdvisor.Advise(new QueryExecutionPlan { Operators = [op] }).Select(s => s.Key);
        Assert.Equal(expected is null ? [] : new[] { expected }, keys);
    }

    [Theory]
    [InlineData("")]
    [InlineData("<ShowPlanXML><unclosed>")]
    public void Unreadable_plan_xml_gives_empty_results_instead_of_throwing(string xml)
    {
        // Empty and malformed XML both give empty lists instead of an exception.
        // DegreeOfParallelism falls back to 1.
        Assert.Empty(PlanXmlReader.ReadOperatorTree(xml));
        Assert.Empty(PlanXmlReader.ReadStatements(xml));
        Assert.Empty(PlanXmlReader.ReadMissingIndexes(xml));
        Assert.Equal(1, PlanXmlReader.DegreeOfParallelism(xml));
    }

    [Fact]
    public void Index_names_are_quoted_and_unquoted_and_no_key_columns_builds_nothing()
    {
        // A ']' inside a name is doubled inside the brackets. Unquote reverses this, and applying
        // it to an unquoted name leaves the name as it is.
        Assert.Equal("[a]]b]", MissingIndexScriptBuilder.Quote("a]b"));
        Assert.Equal("a]b", MissingIndexScriptBuilder.Unquote("[a]]b]"));
        Assert.Equal("a]b", MissingIndexScriptBuilder.Unquote(MissingIndexScriptBuilder.Unquote("[a]]b]")));
        // A suggestion with included columns but no key columns yields an empty string, not a
        // CREATE INDEX.
        Assert.Equal(string.Empty, MissingIndexScriptBuilder.BuildCreateIndex(
            new MissingIndexSuggestion { TableName = "Orders", IncludedColumns = "[Total]" }));
    }

    [Fact]
    public void Formatter_lays_out_one_clause_per_line_and_leaves_its_own_output_alone()
    {
        const string messy = "select id, name from dbo.Customers where region = 'West' order by name";
        var formatted = SqlFormatter.Format(messy);

        Assert.StartsWith("SELECT", formatted);
        Assert.Matches(@"\nFROM\s+dbo\.Customers\s*\r?\nWHERE\s+region = 'West'\s*\r?\nORDER BY", formatted);
        Assert.EndsWith(";", formatted);
        Assert.True(SqlFormatter.CanFormat(messy));
        // Formatting is idempotent. CanFormat turns false once formatting would no longer change
        // the text.
        Assert.Equal(formatted, SqlFormatter.Format(formatted));
        Assert.False(SqlFormatter.CanFormat(formatted));
    }

    [Theory]
    [InlineData("SELEC id FROM t")]
    [InlineData("   ")]
    public void Formatter_returns_what_it_cannot_parse_unchanged(string sql)
    {
        // A misspelt keyword or blank text is returned unchanged, and CanFormat reports false for
        // it.
        Assert.Equal(sql, SqlFormatter.Format(sql));
        Assert.False(SqlFormatter.CanFormat(sql));
    }

    [Fact]
    public void Recompile_hint_is_added_to_a_select_exactly_once()
    {
        var rewritten = RecompileHintWriter.AddRecompile("select id from dbo.Orders where id = 1");
        Assert.Contains("OPTION (RECOMPILE)", rewritten);
        // A text that already has the hint is returned with still just one RECOMPILE.
        var again = RecompileHintWriter.AddRecompile(rewritten!);
        Assert.Single(Regex.Matches(again!, "RECOMPILE"));
    }

    /// <summary>
    /// DML, dynamic SQL in EXEC, an incomplete SELECT and blank text all give null instead of a
    /// rewritten query.
    /// </summary>
    [Theory]
    [InlineData("DELETE FROM dbo.Orders WHERE id = 1")]
    [InlineData("EXEC('SELECT 1')")]
    [InlineData("SELECT id FROM")]
    [InlineData(" ")]
    public void Recompile_hint_is_refused_without_a_parseable_select(string sql)
        => Assert.Null(RecompileHintWriter.AddRecompile(sql));

    [Theory]
    [InlineData("DELETE FROM dbo.Orders WHERE Id = 1", false, "DML")]
    [InlineData("SELECT Id INTO #copy FROM dbo.Orders", false, "SELECT INTO")]
    [InlineData("EXEC dbo.PurgeOrders", false, "EXEC")]
    [InlineData("CREATE TABLE dbo.T (Id int)", false, "DDL")]
    [InlineData("SELECT Id FROM", false, "PARSE")]
    [InlineData("SELECT Id FROM dbo.Orders", true, null)]
    [InlineData("DECLARE @id int = 5; SET @id = 6; SELECT Id FROM dbo.Orders WHERE Id = @id", true, null)]
    public void Execution_guard_passes_only_read_only_select_batches(string sql, bool readOnly, string? kind)
    {
        // StatementKind names the kind of the offending statement, or null when the batch passes.
        // DECLARE and SET alongside a SELECT still pass. Every verdict carries a reason.
        var verdict = QueryExecutionGuard.Inspect(sql);
        Assert.Equal((readOnly, kind), (verdict.IsReadOnly, verdict.StatementKind));
        Assert.False(string.IsNullOrWhiteSpace(verdict.Reason));
    }

    [Fact]
    public void Query_shape_names_blocks_and_where_each_output_column_comes_from()
    {
        const string sql = """
            WITH recent AS (SELECT CustomerId, Total FROM dbo.Orders WHERE OrderDate > '2024-01-01')
            SELECT c.Name, r.Total AS Amount, SUM(r.Total) OVER (PARTITION BY c.Id) AS RunningTotal, Id
            FROM dbo.Customers AS c JOIN recent AS r ON r.CustomerId = c.Id
            WHERE c.Id NOT IN (SELECT CustomerId FROM dbo.Blocked)
            """;
        // The query mixes a CTE, a window function and a NOT IN subquery. Each becomes part of the
        // shape asserted below.
        var shape = QueryShapeAnalyzer.Analyze(sql);

        Assert.True(shape.ParseSucceeded);
        var root = shape.Root!;
        // Sources are named by base table with no schema or alias, and a CTE reference is marked
        // as such.
        Assert.Equal(new[] { "Customers", "recent (CTE)" }, root.Sources);
        // Child blocks keep textual order: the CTE first, then the WHERE subquery.
        Assert.Equal(new[] { (QueryBlockKind.Cte, "recent"), (QueryBlockKind.Subquery, "(subquery)") },
            root.Children.Select(b => (b.Kind, b.Name)));
        Assert.Equal(new[] { "Orders" }, root.Children[0].Sources);
        Assert.Equal(new[] { "Blocked" }, root.Children[1].Sources);

        var cols = shape.OutputColumns;
        Assert.Equal(new[] { "Name", "Amount", "RunningTotal", "Id" }, cols.Select(c => c.Name));
        // c.Name resolves through the alias to Customers.Name, and comes from a base table, so it
        // is not derived.
        Assert.Equal((QueryColumnOrigin.Column, "Customers", "Name", false),
            (cols[0].Origin, cols[0].SourceTable, cols[0].SourceColumn, cols[0].SourceIsDerived));
        // r.Total resolves to the CTE, so its source counts as derived.
        Assert.Equal(("recent", "Total", true), (cols[1].SourceTable, cols[1].SourceColumn, cols[1].SourceIsDerived));
        Assert.Equal(QueryExpressionKind.WindowFunction, cols[2].ExpressionKind);
        // The window function's inputs are its argument and its PARTITION BY column, each resolved
        // through its alias.
        Assert.Equal(new[] { "recent.Total", "Customers.Id" }, cols[2].Inputs.Select(i => i.TableName + "." + i.ColumnName));
        Assert.Equal(QueryColumnOrigin.Unresolved, cols[3].Origin); // bare column over two sources: not guessed
    }

    [Fact]
    public void Query_shape_nests_a_subquery_in_a_subquery_once_and_leaves_a_bare_column_beside_a_function_unresolved()
    {
        // The innermost subquery sits inside the IN subquery. The assertions below check it is not
        // also listed under the root.
        var shape = QueryShapeAnalyzer.Analyze(
            "SELECT Name FROM dbo.Customers CROSS APPLY dbo.RecentOrders(Id) AS r " +
            "WHERE Id IN (SELECT CustomerId FROM dbo.Orders WHERE Total > (SELECT AVG(Total) FROM dbo.Orders))");

        var outer = Assert.Single(shape.Root!.Children);
        Assert.Equal("(subquery)", Assert.Single(outer.Children).Name);
        // Name could come from Customers or from the CROSS APPLY function, so it is left
        // unresolved.
        Assert.Equal(QueryColumnOrigin.Unresolved, Assert.Single(shape.OutputColumns).Origin);
    }

    [Fact]
    public void Query_structure_lists_tables_and_resolves_aliased_columns_to_them()
    {
        var s = new QueryStructureAnalyzer().Analyze(
            "SELECT o.Id, c.Name FROM Sales.dbo.Orders o JOIN dbo.Customers c ON o.CustomerId = c.Id " +
            "WHERE o.Status = 1 AND c.Region = 'West' ORDER BY o.OrderDate DESC");
        static string Names(List<QueryColumnRef> cols) => string.Join(", ", cols.Select(c => c.TableName + "." + c.ColumnName));

        Assert.True(s.ParseSucceeded);
        // A three-part name keeps its database. A two-part name leaves the database null.
        Assert.Equal(new (string, string?, string?)[] { ("Orders", "dbo", "Sales"), ("Customers", "dbo", null) },
            s.Tables.Select(t => (t.TableName, t.SchemaName, t.DatabaseName)));
        Assert.Equal("Orders.Status, Customers.Region", Names(s.WhereColumns));
        // An alias names its base table wherever the column is written.
        Assert.Equal(("Orders.CustomerId, Customers.Id", "Orders.OrderDate", "Orders.Id, Customers.Name"),
            (Names(s.JoinColumns), Names(s.OrderByColumns), Names(s.SelectColumns)));

        // A subquery in the WHERE gives its select list and its own WHERE once each, to their clauses.
        var nested = new QueryStructureAnalyzer().Analyze(
            "SELECT c.Name FROM dbo.Customers c WHERE c.Id IN (SELECT o.CustomerId FROM dbo.Orders o WHERE o.Status = 1)");
        // Columns of the inner query are added to the outer clauses once each: the inner WHERE
        // goes after the outer WHERE, and the inner select list goes after the outer one.
        Assert.Equal(("Customers.Id, Orders.Status", "Customers.Name, Orders.CustomerId"),
            (Names(nested.WhereColumns), Names(nested.SelectColumns)));
    }

    [Theory]
    [InlineData("SELECT FROM WHERE")]
    [InlineData("")]
    public void Both_analyzers_report_text_that_does_not_parse(string sql)
    {
        var shape = QueryShapeAnalyzer.Analyze(sql);
        var structure = new QueryStructureAnalyzer().Analyze(sql);
        // Neither analyzer accepts these inputs. Each gives error text and empty lists instead of
        // partial results.
        Assert.False(shape.ParseSucceeded || structure.ParseSucceeded);
        Assert.False(string.IsNullOrEmpty(shape.ParseError) || string.IsNullOrEmpty(structure.ParseError));
        Assert.Empty(shape.OutputColumns);
        Assert.Empty(structure.Tables);
    }

    /// <summary>
    /// Builds a result with a one-operator plan, whose root PhysicalOp is rootOp, and one
    /// suggestion per key.
    /// </summary>
    private static QueryAnalysisResult Snapshot(string sql, double ms, double cpu, long reads, double cost, double score,
        string rootOp, params string[] keys) => new()
    {
        QueryText = sql,
        PerformanceScore = score,
        QueryStatistics = new QueryStatistics { AvgDurationMs = ms, AvgCpuTimeMs = cpu, AvgLogicalReads = reads },
        ExecutionPlan = new QueryExecutionPlan { EstimatedCost = cost, Operators = [new PlanOperator { PhysicalOp = rootOp }] },
        OptimizationSuggestions = keys.Select(k => new QueryOptimizationSuggestion { Key = k }).ToList(),
    };

    [Fact]
    public void Comparer_gives_each_metric_a_direction_outside_the_noise_band_and_diffs_suggestions()
    {
        var before = Snapshot("SELECT *\n  FROM dbo.Orders", 200, 100, 1000, 50, 40, "Table Scan", "PlanDominantScan", "PlanMissingIndex");
        var after = Snapshot("select * from dbo.Orders", 150, 108, 0, 60, 70, "Index Seek", "PlanMissingIndex", "PlanLookup");
        // Duration 200 to 150 is -25 %, better. CPU 100 to 108 is +8 %, inside the band. Reads of
        // 0 after count as not measured. Cost 50 to 60 is +20 %, worse. Score 40 to 70 is better
        // because higher scores are better.
        var c = QueryAnalysisComparer.Compare(before, after);

        Assert.Equal(new[]
            {
                ("CompareDuration", ComparisonDirection.Better), // -25 %
                ("CompareCpu", ComparisonDirection.Unchanged), // +8 %, inside the band
                ("CompareLogicalReads", ComparisonDirection.Incomparable), // after not measured
                ("ComparePlanCost", ComparisonDirection.Worse), // +20 %
                ("CompareScore", ComparisonDirection.Better), // higher is better
            },
            c.Metrics.Select(m => (m.Key, m.Direction)));
        Assert.Equal(-25, c.Metrics[0].PercentChange!.Value, 9);
        // The two texts differ only in case and whitespace, and still count as the same query.
        Assert.True(c.SameQuery);
        // The root operator changed from Table Scan to Index Seek.
        Assert.True(c.PlanChanged);
        // PlanMissingIndex appears in both snapshots, so it is neither new nor resolved.
        Assert.Equal(new[] { "PlanLookup" }, c.NewSuggestions);
        Assert.Equal(new[] { "PlanDominantScan" }, c.ResolvedSuggestions);
        Assert.True(c.AnythingChanged);

        // Without a before snapshot nothing is compared: PlanChanged is null, not false.
        var none = QueryAnalysisComparer.Compare(null!, after);
        Assert.Null(none.PlanChanged);
        Assert.False(none.AnythingChanged);
    }

    [Fact]
    public void Report_is_one_encoded_html_document_with_findings_by_priority()
    {
        var result = new QueryAnalysisResult
        {
            QueryText = "SELECT * FROM t WHERE a < 5",
            PerformanceScore = 85,
            ExecutionPlan = PlanFrom(PlanXmlSamples.Estimated, PlanSource.Cache),
            OptimizationSuggestions = [new() { Priority = "Low", Title = "Low one" }, new() { Priority = "High", Title = "High <one>" }],
            MissingIndexSuggestions = [new() { CreateIndexSql = "CREATE INDEX ix_x" }, new() { CreateIndexSql = "CREATE INDEX ix_x" }],
        };
        // The timestamp is UTC and is written in a fixed form, even though the culture passed is
        // de-DE.
        var context = new AnalysisReportContext(new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc), "prod & co", "Sales");
        // The localizer wraps each key in braces, so the test can see which text keys the report
        // uses.
        var html = AnalysisReportBuilder.Build(result, context, key => "{" + key + "}", CultureInfo.GetCultureInfo("de-DE"));

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("{ReportGenerated}: 2025-01-02 03:04:05 UTC", html);
        // Names, query text and finding titles are HTML-encoded.
        Assert.Contains("prod &amp; co", html);
        Assert.Contains("{ReportSourceCache}", html);
        Assert.Contains("a &lt; 5", html);
        // A score of 85 gets the "good" badge.
        Assert.Contains("class=\"badge good\"", html);
        // High findings are listed before Low ones, whatever their order in the input.
        Assert.True(html.IndexOf("High &lt;one&gt;", StringComparison.Ordinal) < html.IndexOf("Low one", StringComparison.Ordinal));
        // Two identical CREATE INDEX suggestions are written only once.
        Assert.Single(Regex.Matches(html, "CREATE INDEX ix_x"));
    }

    [Fact]
    public void Layout_places_children_right_of_a_centred_parent_with_edges_from_child_to_parent()
    {
        var ops = PlanXmlReader.ReadOperatorTree(PlanXmlSamples.Estimated);
        var lone = new PlanOperator { PhysicalOp = "Constant Scan" };
        // Two separate roots are laid out: the Estimated plan's tree and a lone operator.
        var d = PlanLayout.Build([ops[0], lone]);
        PlanNodeLayout At(PlanOperator op) => d.Nodes.Single(n => n.Operator == op);

        // The parent sits midway between its children's rows 0 and 1; the second tree starts after a blank row.
        Assert.Equal(new[] { (20.0, 68.0), (320.0, 20.0), (320.0, 116.0), (20.0, 308.0) },
            new[] { ops[0], ops[1], ops[2], lone }.Select(o => (At(o).X, At(o).Y)));
        Assert.Equal((570.0, 406.0), (d.Width, d.Height));
        // Edges run from child to parent and carry each child's estimated rows (500 and 1000),
        // marked as not actual.
        Assert.Equal(new[] { (ops[1], ops[0], 500.0, false), (ops[2], ops[0], 1000.0, false) },
            d.Edges.OrderBy(e => e.From.Operator.NodeId).Select(e => (e.From.Operator, e.To.Operator, e.Rows!.Value, e.RowsAreActual)));

        var actualOps = PlanXmlReader.ReadOperatorTree(PlanXmlSamples.Actual);
        var actual = Assert.Single(PlanLayout.Build(actualOps.Take(1)).Edges);
        // In the Actual plan the edge uses the child's actual rows per execution, not the 2,500
        // estimated.
        Assert.Equal((actualOps[1].ActualRowsPerExecution, true), (actual.Rows, actual.RowsAreActual)); // actuals win over 2,500 estimated
    }

    /// <summary>
    /// Thickness is 1 plus log10(rows), clamped to 1..12: null and 0.5 give 1, 1000 gives 1 + 3 =
    /// 4, and 1e15 would give 16 but is clamped to 12.
    /// </summary>
    [Theory]
    [InlineData(null, 1.0)]
    [InlineData(0.5, 1.0)]
    [InlineData(1000.0, 4.0)]
    [InlineData(1e15, 12.0)]
    public void Arrow_thickness_adds_a_point_per_tenfold_rows_clamped_to_1_to_12(double? rows, double expected)
        => Assert.Equal(expected, PlanLayout.ArrowThickness(rows), 9);

    // Keys 10/20/30 after a NULL step; equal rows 5/6/7, range rows 0/40/50, average range rows 4; "n" = no comparison.
    private static List<HistogramStep> Steps(string first, string? second = null)
    {
        // "n" parses to a null comparison. Comparison is the key's order against the probed value:
        // -1 below, 0 equal, 1 above.
        static int?[] Parse(string? s) => (s ?? "n,n,n").Split(',').Select(v => v == "n" ? (int?)null : int.Parse(v)).ToArray();
        var (a, b) = (Parse(first), Parse(second));
        // The NULL step comes first with 99 equal rows. It never counts as a match in the range or
        // locate results below.
        return [new() { IsNullStep = true, Comparison = -1, EqualRows = 99 }, .. Enumerable.Range(0, 3).Select(i => new HistogramStep
        {
            StepNumber = i + 1, EqualRows = 5 + i, RangeRows = i == 0 ? 0 : 30 + 10 * i, AverageRangeRows = 4,
            Comparison = a[i], SecondComparison = b[i],
        })];
    }

    [Fact]
    public void Histogram_probe_fits_the_column_type_and_a_range_is_estimated_from_the_steps()
    {
        // Scale 9 is clamped to datetime2's maximum of 7. The style is 121.
        var comparison = HistogramLookup.ComparisonFor("datetime2", 0, 9, null)!;
        Assert.Equal(new HistogramComparison("datetime2(7)", 121), comparison);
        // The probe value is converted with TRY_CONVERT to the column's type, and the histogram is
        // read for the given object and statistics ids.
        var sql = HistogramLookup.BuildHistogramSql(comparison);
        Assert.Contains("TRY_CONVERT(datetime2(7), @value, 121)", sql);
        Assert.Contains("sys.dm_db_stats_histogram(@objId, @statsId)", sql);

        // > 15 AND <= 30: key 20 (6), key 30 (7) and (20,30] (50) for certain; up to 40 more inside (10,20].
        var steps = Steps("-1,1,1", "-1,-1,0");
        // A value above 15 and at most 30: equal rows at keys 20 and 30 (6 + 7) plus the whole
        // range (20,30] (50) give a minimum of 63. Up to 40 rows inside (10,20] may also match,
        // giving a maximum of 103.
        var estimate = HistogramLookup.EstimateRange(steps, "GT", "LE");
        Assert.True(estimate.Comparable);
        Assert.Equal((63.0, 103.0), (estimate.MinRows, estimate.MaxRows));
        Assert.Equal(new[] { false, false, true, false }, steps.Select(s => s.IsMatch));
        Assert.Equal(new[] { false, false, false, true }, steps.Select(s => s.InRange));
    }

    [Theory]
    [InlineData("-1,0,1", HistogramValuePosition.OnStep, 2, 6.0)]
    [InlineData("-1,1,1", HistogramValuePosition.InsideStep, 2, 4.0)]
    [InlineData("1,1,1", HistogramValuePosition.BelowFirstStep, 1, null)]
    [InlineData("-1,-1,-1", HistogramValuePosition.AboveLastStep, 3, null)]
    [InlineData("-1,n,1", HistogramValuePosition.NotComparable, null, null)]
    public void Value_is_located_against_the_histogram_steps(string comparisons, HistogramValuePosition position,
        int? stepNumber, double? rows)
    {
        // The cases place the value on key 20 (its 6 equal rows), between 10 and 20 (average range
        // rows 4), below the first step, above the last step, or nowhere when a comparison is
        // null.
        var (actualPosition, step, rowsAt) = HistogramLookup.Locate(Steps(comparisons));
        Assert.Equal((position, stepNumber, rows), (actualPosition, step?.StepNumber, rowsAt));
    }

    [Theory]
    [InlineData("decimal", 50, 60, null, "decimal(38,38)")]
    [InlineData("varchar", 0, 0, "Latin1_General_CI_AS", "varchar(8000)")]
    [InlineData("nvarchar", 0, 0, "Latin1_General_CI_AS; DROP TABLE t", null)]
    [InlineData("varbinary", 0, 0, null, null)]
    public void Histogram_comparison_clamps_types_and_refuses_unsafe_collations_and_unprobed_types(
        string type, int precision, int scale, string? collation, string? expected)
        => Assert.Equal(expected, HistogramLookup.ComparisonFor(type, precision, scale, collation)?.TypeExpression);

    [Fact]
    public void Statistics_io_lines_are_summed_per_table_busiest_first()
    {
        // The first string holds two lines, and the rows-affected line is not a table line.
        // "orders" merges with "Orders" ignoring case and keeps the first spelling.
        var io = StatisticsIoParser.Parse(new[]
        {
            "Table 'Customers'. Scan count 1, logical reads 12, physical reads 1, page server reads 0, read-ahead reads 3, " +
            "page server read-ahead reads 0, lob logical reads 0, lob physical reads 0.\r\n" +
            "Table 'Orders'. Scan count 1, logical reads 120, physical reads 0, page server reads 0, read-ahead reads 0, " +
            "page server read-ahead reads 8, lob logical reads 4, lob physical reads 9.",
            "(10 rows affected)",
            "Table 'orders'. Scan count 2, logical reads 30, physical reads 2, read-ahead reads 5, lob logical reads 0.",
        });

        Assert.Equal(new[] { "Orders", "Customers" }, io.Select(t => t.TableName));
        // Orders sums to 1+2 scans, 120+30 logical, 0+2 physical, 0+5 read-ahead and 4+0 lob
        // reads. Page server read-ahead reads are not added to read-ahead. Orders' 150 reads place
        // it ahead of Customers' 12.
        Assert.Equal((3L, 150L, 2L, 5L, 4L), (io[0].ScanCount, io[0].LogicalReads, io[0].PhysicalReads, io[0].ReadAheadReads, io[0].LobLogicalReads));
    }

    [Fact]
    public void Session_waits_are_the_growth_between_samples_without_idle_waits()
    {
        SessionWait W(string type, long ms, long tasks, long signal = 0) =>
            new() { WaitType = type, WaitTimeMs = ms, WaitingTasks = tasks, SignalWaitTimeMs = signal };
        // Wait types are matched ignoring case, and the after sample's spelling is kept. LCK_M_S
        // did not grow and SLEEP_TASK is idle, so both are dropped. WRITELOG is new and keeps its
        // full values. CXPACKET's wait time fell from 50 to 30 and shows 0, while its task count
        // still grew by 3.
        var diff = SessionWaitCalculator.Diff(
            [W("PAGEIOLATCH_SH", 100, 2, 10), W("LCK_M_S", 50, 1), W("CXPACKET", 50, 2)],
            [W("pageiolatch_sh", 400, 5, 30), W("LCK_M_S", 50, 1), W("SLEEP_TASK", 9999, 9), W("WRITELOG", 120, 1, 5), W("CXPACKET", 30, 5)]);

        // Results come in descending wait-time growth: 300, 120, 0.
        Assert.Equal(new[] { ("pageiolatch_sh", 300L, 3L, 20L), ("WRITELOG", 120L, 1L, 5L), ("CXPACKET", 0L, 3L, 0L) },
            diff.Select(w => (w.WaitType, w.WaitTimeMs, w.WaitingTasks, w.SignalWaitTimeMs)));
    }

    /// <summary>
    /// With 1,000,000 rows the threshold is the smaller of 500 + 20 % (200,500) and the square root
    /// of 1,000 × rows (31,622.8). So 31,623 modifications are stale and 31,622 are not. At 40,000
    /// sampled (4 %) staleness wins over thin sampling. The thin check starts at 100,000 rows:
    /// 4,999 sampled is under 5 %, while 99,999 rows is below that limit.
    /// </summary>
    [Theory] // 1,000,000 rows: threshold min(200,500, sqrt(10^9) = 31,622.8); thin below 5 % from 100,000 rows
    [InlineData(false, 1_000_000, 1_000_000, 0, StatisticsVerdict.NeverUpdated)]
    [InlineData(true, 1_000_000, 1_000_000, 31_623, StatisticsVerdict.Stale)]
    [InlineData(true, 1_000_000, 1_000_000, 31_622, StatisticsVerdict.Current)]
    [InlineData(true, 1_000_000, 40_000, 50_000, StatisticsVerdict.Stale)]
    [InlineData(true, 100_000, 4_999, 0, StatisticsVerdict.ThinlySampled)]
    [InlineData(true, 99_999, 1, 0, StatisticsVerdict.Current)]
    public void Statistics_are_judged_never_updated_then_stale_then_thin(bool updated, long rows, long sampled, long modified,
        StatisticsVerdict expected)
    {
        var info = new TableStatisticsInfo
        {
            LastUpdated = updated ? DateTime.UtcNow.AddDays(-1) : null,
            RowsInTable = rows, RowsSampled = sampled, ModificationCounter = modified,
        };
        Assert.Equal(expected, StatisticsStalenessEvaluator.Evaluate(info));
        // Worst picks the worse verdict when the list also holds a freshly updated 10-row table.
        Assert.Equal(expected, StatisticsStalenessEvaluator.Worst([new TableStatisticsInfo { LastUpdated = DateTime.UtcNow, RowsInTable = 10 }, info]));
    }

    [Fact]
    public void Declare_block_declares_each_legal_parameter_and_drops_unsafe_names()
    {
        // A name carrying SQL is dropped without trace. A data type carrying SQL leaves only a
        // comment line, and a missing compiled value leaves a DECLARE with a note.
        var block = PlanParameterScriptBuilder.BuildDeclareBlock(
        [
            new PlanParameter { Name = "@id", DataType = "int", CompiledValue = "(42)" },
            new PlanParameter { Name = "@name", DataType = "nvarchar(50)" },
            new PlanParameter { Name = "@x; DROP TABLE t--", DataType = "int", CompiledValue = "1" },
            new PlanParameter { Name = "@when", DataType = "int; DROP TABLE t", CompiledValue = "1" },
        ]);

        Assert.Equal(new[]
        {
            "DECLARE @id int = (42);",
            "DECLARE @name nvarchar(50);  -- no compile-time value in the plan; fill in a realistic one",
            "-- @when: the plan does not give a data type",
        }, block.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Values are truncated, not rounded (59.9 s is 59 s, 119 s is 1 min). Negative time shows 0 s,
    /// and null shows a dash.
    /// </summary>
    [Theory]
    [InlineData(null, "—")]
    [InlineData(-5.0, "0 s")]
    [InlineData(59.9, "59 s")]
    [InlineData(119.0, "1 min")]
    [InlineData(3 * 3600.0 + 59, "3 h")]
    [InlineData(47 * 3600.0, "1 d")]
    public void Elapsed_time_shows_its_largest_whole_unit(double? seconds, string expected)
        => Assert.Equal(expected, ElapsedTimeFormatter.Compact(seconds is { } s ? TimeSpan.FromSeconds(s) : null));

    [Fact]
    public void Connection_string_round_trips_keeps_other_keys_and_tells_interactive_sign_in()
    {
        // Server and user name are trimmed. The password, with its ';' and quote, survives the
        // round trip unchanged.
        var options = new ConnectionOptions
        {
            Server = " sql01\\prod ", Database = "Sales", Authentication = ConnectionAuthentication.SqlServer,
            UserName = " report ", Password = "p;w'd", TrustServerCertificate = true,
        };
        // Keys of the base string that the options do not set are kept. Integrated Security is
        // dropped because SQL Server sign-in was chosen.
        var cs = ConnectionStringComposer.Build(options, "Application Name=Nova;Integrated Security=True");
        Assert.Matches("Application Name=Nova", cs);
        Assert.DoesNotMatch("Integrated Security", cs);
        var back = ConnectionStringComposer.Parse(cs)!;
        Assert.Equal(("sql01\\prod", "Sales", ConnectionAuthentication.SqlServer, "report", "p;w'd", true),
            (back.Server, back.Database, back.Authentication, back.UserName, back.Password, back.TrustServerCertificate));
        Assert.False(ConnectionStringComposer.IsInteractive(cs));

        // Interactive Entra raises the timeout to 120 s; leaving it drops that timeout and the user.
        var interactive = ConnectionStringComposer.Build(new ConnectionOptions
            { Server = "srv", Authentication = ConnectionAuthentication.EntraInteractive, UserName = "me@corp.example" });
        Assert.True(ConnectionStringComposer.IsInteractive(interactive));
        Assert.Equal(120, new SqlConnectionStringBuilder(interactive).ConnectTimeout);
        // Windows sign-in over the interactive string restores the default 15 s timeout, clears
        // the user and sets integrated security.
        var windows = new SqlConnectionStringBuilder(ConnectionStringComposer.Build(new ConnectionOptions { Server = "srv" }, interactive));
        Assert.Equal((15, "", true), (windows.ConnectTimeout, windows.UserID, windows.IntegratedSecurity));
        Assert.Null(ConnectionStringComposer.Parse("this is not a connection string"));
    }

    [Fact]
    public void Merge_advisor_takes_equality_columns_in_any_order_and_widens_only_plain_nonclustered_indexes()
    {
        // Brackets are stripped, doubled ']' is unescaped, empty entries are skipped and spaces
        // inside a name are kept.
        Assert.Equal(["A", "B c", "D]x"], IndexMergeAdvisor.SplitColumns("[A], [B c],, [D]]x]"));
        var existing = new List<ExistingIndexInfo>
        {
            new() { IndexName = "IX_BA", TypeDesc = "NONCLUSTERED", KeyColumns = "[B], [A]", IncludeColumns = "[E]" },
            new() { IndexName = "UX_A", TypeDesc = "NONCLUSTERED", IsUnique = true, KeyColumns = "[A]" },
            new() { IndexName = "IX_CA", TypeDesc = "NONCLUSTERED", KeyColumns = "[C], [A]" },
            new() { IndexName = "IX_Z", TypeDesc = "NONCLUSTERED", KeyColumns = "[Z]" },
        };

        // The suggestion has equality [A],[B], inequality [C] and include [D]. Schema "" comes out
        // as [dbo].
        var (conflicts, options, action) = IndexMergeAdvisor.Advise(existing, "", "T", "[A], [B]", "[C]", "[D]");

        Assert.Equal("Extend", action);
        // IX_BA's keys are the equality columns in another order, so it counts as a prefix, as
        // does UX_A. IX_CA overlaps only partly. IX_Z shares no column and is not listed.
        Assert.Equal([("IX_BA", "ExistingIsPrefix"), ("UX_A", "ExistingIsPrefix"), ("IX_CA", "PartialOverlap")], options.Select(o => (o.ExistingIndexName, o.Relation)));
        // The existing key keeps its order in front, so the seeks it serves today keep working.
        Assert.Equal("CREATE NONCLUSTERED INDEX [IX_BA] ON [dbo].[T] ([B], [A], [C]) INCLUDE ([E], [D]) WITH (DROP_EXISTING = ON);", options[0].AlterSql);
        // Only IX_BA gets a widening script. The unique index and the partial overlap get empty
        // AlterSql.
        Assert.Equal(["", ""], options.Skip(1).Select(o => o.AlterSql));
        Assert.Equal(3, conflicts.Count);
        // A clustered index carries every column, so a suggestion leading its key is covered.
        var clustered = new List<ExistingIndexInfo> { new() { IndexName = "PK_T", TypeDesc = "CLUSTERED", IsUnique = true, KeyColumns = "[A], [B], [C]" } };
        // The suggested keys lead the clustered key, in any order, so the suggestion is redundant.
        Assert.Equal("Redundant", IndexMergeAdvisor.Advise(clustered, "s", "T", "[B], [A]", "", "[Q]").OverallAction);
    }

    [Fact]
    public void Plan_analysis_fills_the_plan_lists_advice_index_suggestions_and_score_in_the_ui_language()
    {
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            // The UI culture changes the text of titles and labels. The operator summaries below
            // keep invariant numbers (70.0).
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de");
            var result = new QueryAnalysisService().AnalyzePlanXml(PlanXmlSamples.Estimated);
            var plan = result.ExecutionPlan!;

            Assert.Null(result.ErrorMessage);
            Assert.Equal(PlanSource.Imported, plan.Source);
            Assert.StartsWith("SELECT o.Total, c.Name FROM dbo.Orders o JOIN", result.QueryText);
            Assert.Equal("Hash Match", Assert.Single(plan.OperatorTree).PhysicalOp);
            Assert.Equal(3, plan.Operators.Count);
            // Key operations are listed by cost share, highest first.
            Assert.Equal(["Clustered Index Scan on dbo.Orders (PK_Orders): 70.0 %", "Hash Match: 20.0 %", "Index Seek on dbo.Customers (IX_Customers_Region): 10.0 %"], plan.KeyOperations);
            Assert.Equal(["Clustered Index Scan on dbo.Orders (PK_Orders)"], plan.TableScans);
            Assert.Equal(["Index Seek on dbo.Customers (IX_Customers_Region)"], plan.IndexSeeks);
            Assert.Equal(["Index Seek: PlanAffectingConvert (Customers.Region)"], plan.Warnings);
            Assert.Equal(["CREATE NONCLUSTERED INDEX [IX_Orders_CustomerId] ON [Sales].[dbo].[Orders] ([CustomerId]) INCLUDE ([Total]);"], plan.MissingIndexes);

            // An imported plan was compiled for values, so it is told so; three High findings and a Low one.
            Assert.Equal(["PlanDominantScan", "PlanImplicitConversionOn", "PlanMissingIndex", "PlanParameterSniffing"], result.OptimizationSuggestions.Select(s => s.Key));
            // The score of 52 falls in the Fair category, and its display name follows the UI
            // culture.
            Assert.Equal((52.0, "Fair", "Befriedigend"), (result.PerformanceScore, result.PerformanceCategory, result.PerformanceCategoryDisplay));
            // The title takes the culture's decimal comma.
            Assert.Equal("Clustered Index Scan trägt 70,0 % der Anweisung", result.OptimizationSuggestions[0].Title);
            Assert.Equal(("Hoch", "Index"), (result.OptimizationSuggestions[0].PriorityDisplay, result.OptimizationSuggestions[0].CategoryDisplay));
            Assert.StartsWith("Diese Abfrage hat erhebliche", result.OverallRecommendation);

            // The recommendation reuses the plan's optimizer SQL and lists its key column.
            var recommendation = Assert.Single(result.IndexRecommendations);
            Assert.Equal((2, "MISSING_INDEX", "[CustomerId]", plan.MissingIndexes[0]),
                (recommendation.Priority, recommendation.Reason, recommendation.SuggestedKeyColumns, recommendation.SqlCommand));

            // Switched to English to show that the same finding's title follows the culture.
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en");
            Assert.Equal("Clustered Index Scan carries 70.0 % of the statement",
                new QueryAnalysisService().AnalyzePlanXml(PlanXmlSamples.Estimated).OptimizationSuggestions[0].Title);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Theory] // the optimizer's own index for a table wins over one built from the scan's predicate
    [InlineData(true, "ExecutionPlan", "CREATE NONCLUSTERED INDEX [IX_Orders_CustomerId] ON [Sales].[dbo].[Orders] ([CustomerId]) INCLUDE ([Total]);")]
    [InlineData(false, "ScanPredicate", "CREATE NONCLUSTERED INDEX [IX_Orders_CustomerId] ON [dbo].[Orders] ([CustomerId]);")]
    public void Plan_analysis_proposes_an_index_for_a_dominant_scan_only_where_the_optimizer_names_none(bool optimizerIndex, string context, string sql)
    {
        // Removing the MissingIndexes element takes away the optimizer's suggestion. Singleline
        // lets .* span the element's lines.
        var xml = optimizerIndex ? PlanXmlSamples.Estimated : Regex.Replace(PlanXmlSamples.Estimated, "<MissingIndexes>.*</MissingIndexes>", "", RegexOptions.Singleline);

        var index = Assert.Single(new QueryAnalysisService().AnalyzePlanXml(xml).MissingIndexSuggestions);

        Assert.Equal((context, sql), (index.AnalysisContext, index.CreateIndexSql));
    }

    [Fact]
    public void Plan_analysis_of_unreadable_xml_reports_it_and_grades_nothing()
    {
        // An unterminated tag gives the error message, a score of 0 and no suggestions of either
        // kind.
        var result = new QueryAnalysisService().AnalyzePlanXml("<ShowPlanXML");

        Assert.Equal("The execution plan could not be read.", result.ErrorMessage);
        Assert.Equal((0.0, 0, 0), (result.PerformanceScore, result.OptimizationSuggestions.Count, result.MissingIndexSuggestions.Count));
    }
}
