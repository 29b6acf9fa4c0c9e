/*
 * Reads SQL Server showplan XML text into the program's model objects: statement totals,
 * per-statement records, a flat list of operators built from each statement's RelOp tree, captured
 * parameters and missing-index suggestions. Each entry point that takes plan text parses it on its
 * own through TryParse and returns a neutral value (zero, one, or an empty list) when the text is
 * blank or not well-formed XML. ReadOperatorTree walks each statement's tree depth first through
 * ParseRelOpTree, which appends every operator to one shared list before its children and, once
 * the children return, derives exclusive cost and own versus subtree time from the bottom up.
 * Numbers are read with the invariant culture, so a missing or malformed attribute becomes zero or
 * null instead of throwing.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

public static class PlanXmlReader
{
    /// <summary>
    /// Every element lookup is qualified with this namespace, so a document whose elements use
    /// another namespace matches nothing and each reader returns its empty result.
    /// </summary>
    public static readonly XNamespace Ns = "http://schemas.microsoft.com/sqlserver/2004/07/showplan";

    /// <summary>
    /// Sums StatementSubTreeCost over every StmtSimple anywhere in the document, nested ones
    /// included. A statement without a readable cost adds 0, and unreadable text gives 0.
    /// </summary>
    public static double TotalStatementCost(string planXml)
    {
        var document = TryParse(planXml);
        return document is null
            ? 0
            : document.Descendants(Ns + "StmtSimple")
                .Sum(stmt => ParseInvariant(stmt.Attribute("StatementSubTreeCost")?.Value));
    }

    /// <summary>
    /// Statements are ordered by StatementSubTreeCost, and the first RelOp under the costliest one
    /// is taken as its root. OrderByDescending is stable, so of two equally costly statements the
    /// earlier one in the document wins.
    /// </summary>
    public static double CostliestStatementRootRows(string planXml)
    {
        var document = TryParse(planXml);
        if (document is null)
            return 0;

        var mostExpensiveStatement = document.Descendants(Ns + "StmtSimple")
            .OrderByDescending(stmt => ParseInvariant(stmt.Attribute("StatementSubTreeCost")?.Value))
            .FirstOrDefault();
        // Descendants yields elements in document order, so the first RelOp found is the outermost
        // operator of that statement.
        var root = mostExpensiveStatement?.Descendants(Ns + "RelOp").FirstOrDefault();
        return root is null ? 0 : ParseInvariant(root.Attribute("EstimateRows")?.Value);
    }

    /// <summary>
    /// Returns the largest DegreeOfParallelism recorded on any QueryPlan. If none is above zero but
    /// some operator has Parallel set to true, it returns 2. Otherwise it returns 1, which is also
    /// the result for unreadable text.
    /// </summary>
    public static int DegreeOfParallelism(string planXml)
    {
        var document = TryParse(planXml);
        if (document is null)
            return 1;

        // The int cast truncates a fractional value. DefaultIfEmpty(0) keeps Max from throwing
        // when the document has no QueryPlan element.
        var recorded = document.Descendants(Ns + "QueryPlan")
            .Select(q => (int)ParseInvariant(q.Attribute("DegreeOfParallelism")?.Value))
            .DefaultIfEmpty(0)
            .Max();
        if (recorded > 0)
            return recorded;

        // The comparison is ordinal and case-sensitive on the exact text true.
        return document.Descendants(Ns + "RelOp")
            .Any(r => r.Attribute("Parallel")?.Value == "true")
            ? 2
            : 1;
    }

    // The plan's captured parameters and their compiled values. A parameter
    // referenced by several operators keeps the first compiled value seen.
    public static IReadOnlyList<PlanParameter> ReadParameters(string planXml)
    {
        var document = TryParse(planXml);
        if (document is null) return Array.Empty<PlanParameter>();

        var parameters = new List<PlanParameter>();
        // The dictionary ignores case, so @Id and @id collapse into one entry. The list keeps
        // first-seen order for the result, while the dictionary finds an earlier entry so its gaps
        // can be filled.
        var byName = new Dictionary<string, PlanParameter>(StringComparer.OrdinalIgnoreCase);

        // Only ColumnReference elements directly under a ParameterList are read, from every
        // statement in the document, so a parameter shared by several statements appears once.
        foreach (var reference in document.Descendants(Ns + "ParameterList")
                     .Elements(Ns + "ColumnReference"))
        {
            var name = reference.Attribute("Column")?.Value;
            // References whose Column does not begin with @ are not parameters and are skipped.
            if (string.IsNullOrEmpty(name) || name[0] != '@')
                continue;

            // The compiled value is preferred, and the runtime value is used only when the
            // compiled attribute is absent. An empty value is turned into null so that a later
            // duplicate can still supply one.
            var value = reference.Attribute("ParameterCompiledValue")?.Value
                        ?? reference.Attribute("ParameterRuntimeValue")?.Value;
            if (string.IsNullOrEmpty(value)) value = null;

            // A repeat only fills gaps: a value that is still null or a data type that is still
            // empty is taken from this reference, and nothing already set is overwritten.
            if (byName.TryGetValue(name, out var existing))
            {
                if (existing.CompiledValue is null && value is not null)
                    existing.CompiledValue = value;
                if (string.IsNullOrEmpty(existing.DataType))
                    existing.DataType = reference.Attribute("ParameterDataType")?.Value ?? string.Empty;
                continue;
            }

            var parameter = new PlanParameter
            {
                Name = name,
                DataType = reference.Attribute("ParameterDataType")?.Value ?? string.Empty,
                CompiledValue = value
            };
            byName.Add(name, parameter);
            parameters.Add(parameter);
        }

        return parameters;
    }

    /// <summary>
    /// Flattens every statement's operator tree into one list in pre-order, so a parent precedes
    /// its subtree and statements follow one another. The zero-based statement index counts only
    /// statements that have a root RelOp under a direct QueryPlan child.
    /// </summary>
    public static List<PlanOperator> ReadOperatorTree(string planXml)
    {
        var operators = new List<PlanOperator>();
        var document = TryParse(planXml);
        if (document is null) return operators;

        var statementIndex = 0;
        foreach (var statement in document.Descendants(Ns + "StmtSimple"))
        {
            // Only a QueryPlan that is a direct child of the StmtSimple is used, and only its
            // first direct RelOp becomes the root.
            var rootRelOp = statement.Element(Ns + "QueryPlan")?.Elements(Ns + "RelOp").FirstOrDefault();
            if (rootRelOp is null) continue;

            var statementCost = ParseInvariant(statement.Attribute("StatementSubTreeCost")?.Value);
            var statementText = CleanStatementText(statement.Attribute("StatementText")?.Value);
            // rootRelOp was found as a child of QueryPlan, so its Parent is that QueryPlan
            // element.
            var queryPlan = rootRelOp.Parent!;
            // When profile times are exclusive, each operator's reported elapsed and CPU already
            // leave out its children. The flag is passed down the whole tree.
            var exclusiveTimes = string.Equals(queryPlan.Attribute("ExclusiveProfileTimeActive")?.Value, "true",
                StringComparison.OrdinalIgnoreCase);
            // Marks where this statement's operators start in the shared list, so time shares are
            // set only on them.
            var firstOperator = operators.Count;
            var rootOperator = ParseRelOpTree(rootRelOp, operators, 0, statementCost, statementIndex, statementText, exclusiveTimes);

            // Time shares are taken against the statement's recorded elapsed
            // time, or the root operator's subtree elapsed when none is recorded.
            var statementElapsed = ParseLong(queryPlan.Element(Ns + "QueryTimeStats")?.Attribute("ElapsedTime"));
            // Example: a statement with ElapsedTime 200 and an operator with 50 ms of its own
            // gives that operator 25 percent.
            SetTimeShares(operators, firstOperator, statementElapsed ?? rootOperator.SubtreeElapsedMs);
            statementIndex++;
        }

        return operators;
    }

    /// <summary>
    /// Builds one record per statement that has a direct QueryPlan with at least one direct RelOp.
    /// That is the same test ReadOperatorTree applies, so StatementIndex, taken from the count so
    /// far, matches the index its operators carry.
    /// </summary>
    public static List<PlanStatement> ReadStatements(string planXml)
    {
        var statements = new List<PlanStatement>();
        var document = TryParse(planXml);
        if (document is null) return statements;

        foreach (var statement in document.Descendants(Ns + "StmtSimple"))
        {
            var queryPlan = statement.Element(Ns + "QueryPlan");
            if (queryPlan is null || !queryPlan.Elements(Ns + "RelOp").Any()) continue;

            // Elapsed and CPU come from QueryTimeStats. Without that element both stay null.
            var time = queryPlan.Element(Ns + "QueryTimeStats");
            var record = new PlanStatement
            {
                StatementIndex = statements.Count,
                StatementText = CleanStatementText(statement.Attribute("StatementText")?.Value),
                ElapsedMs = ParseLong(time?.Attribute("ElapsedTime")),
                CpuMs = ParseLong(time?.Attribute("CpuTime")),
                MemoryGrant = ReadMemoryGrant(queryPlan.Element(Ns + "MemoryGrantInfo")),
                // How the engine optimised this statement. TRIVIAL → the plan
                // can't easily be improved; EarlyAbort → the search stopped
                // because it hit its budget (often a big statement).
                EstimatedCost = ParseInvariant(statement.Attribute("StatementSubTreeCost")?.Value),
                OptimizationLevel = NullIfBlank(statement.Attribute("StatementOptmLevel")?.Value),
                EarlyAbortReason = NullIfBlank(statement.Attribute("StatementOptmEarlyAbortReason")?.Value),
                CardinalityEstimationModel = NullIfBlank(statement.Attribute("CardinalityEstimationModelVersion")?.Value),
                NonParallelPlanReason = NullIfBlank(queryPlan.Attribute("NonParallelPlanReason")?.Value),
                CompileTimeMs = ParseLong(queryPlan.Attribute("CompileTime")),
                CompileCpuMs = ParseLong(queryPlan.Attribute("CompileCPU")),
                CompileMemoryKb = ParseLong(queryPlan.Attribute("CompileMemory")),
                PlanGuideName = NullIfBlank(statement.Attribute("PlanGuideName")?.Value),
                QueryStoreHintText = NullIfBlank(statement.Attribute("QueryStoreStatementHintText")?.Value),
                SetOptions = ReadSetOptions(statement.Element(Ns + "StatementSetOptions")),
                StatisticsUsed = ReadStatisticsUsage(queryPlan.Element(Ns + "OptimizerStatsUsage"))
            };
            statements.Add(record);
        }

        return statements;
    }

    // The statistics objects the optimizer actually used for estimates, per
    // object: how stale each one was. Only objects with a name are kept.
    private static List<PlanStatisticsUsage> ReadStatisticsUsage(XElement? usage)
    {
        if (usage is null) return new List<PlanStatisticsUsage>();

        // Each StatisticsInfo becomes one record with brackets removed from its names. A missing
        // ModificationCount or SamplingPercent becomes 0, and a LastUpdate that does not parse
        // becomes null.
        return usage.Elements(Ns + "StatisticsInfo")
            .Select(info => new PlanStatisticsUsage
            {
                Database = Unbracket(info.Attribute("Database")?.Value),
                Schema = Unbracket(info.Attribute("Schema")?.Value),
                Table = Unbracket(info.Attribute("Table")?.Value),
                Statistics = Unbracket(info.Attribute("Statistics")?.Value),
                ModificationCount = ParseLong(info.Attribute("ModificationCount")) ?? 0,
                SamplingPercent = ParseInvariant(info.Attribute("SamplingPercent")?.Value),
                LastUpdate = DateTime.TryParse(info.Attribute("LastUpdate")?.Value,
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var updated)
                    ? updated : (DateTime?)null
            })
            .Where(info => info.Statistics.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Returns null when the statement has no StatementSetOptions element. Otherwise each option is
    /// three-valued and stays null when its attribute is absent or unrecognised.
    /// </summary>
    private static PlanSetOptions? ReadSetOptions(XElement? options)
    {
        if (options is null) return null;

        return new PlanSetOptions
        {
            AnsiNulls = ParseBool(options.Attribute("ANSI_NULLS")),
            AnsiPadding = ParseBool(options.Attribute("ANSI_PADDING")),
            AnsiWarnings = ParseBool(options.Attribute("ANSI_WARNINGS")),
            ArithAbort = ParseBool(options.Attribute("ARITHABORT")),
            ConcatNullYieldsNull = ParseBool(options.Attribute("CONCAT_NULL_YIELDS_NULL")),
            NumericRoundAbort = ParseBool(options.Attribute("NUMERIC_ROUNDABORT")),
            QuotedIdentifier = ParseBool(options.Attribute("QUOTED_IDENTIFIER"))
        };
    }

    /// <summary>
    /// Accepts true/false and 1/0 after trimming, matched case-sensitively. Anything else,
    /// including a missing attribute, gives null.
    /// </summary>
    private static bool? ParseBool(XAttribute? attribute) =>
        attribute?.Value.Trim() switch
        {
            "true" or "1" => true,
            "false" or "0" => false,
            _ => null
        };

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    // The statement's memory grant; a grant where neither an amount was asked
    // for nor granted carries nothing and is left out.
    private static PlanMemoryGrant? ReadMemoryGrant(XElement? info)
    {
        if (info is null) return null;

        var grant = new PlanMemoryGrant
        {
            SerialDesiredKb = ParseLong(info.Attribute("SerialDesiredMemory")),
            DesiredKb = ParseLong(info.Attribute("DesiredMemory")),
            RequestedKb = ParseLong(info.Attribute("RequestedMemory")),
            GrantedKb = ParseLong(info.Attribute("GrantedMemory")),
            MaxUsedKb = ParseLong(info.Attribute("MaxUsedMemory")),
            GrantWaitSeconds = ParseLong(info.Attribute("GrantWaitTime")),
            FeedbackAdjusted = info.Attribute("IsMemoryGrantFeedbackAdjusted")?.Value
        };

        // The grant is dropped only when both AskedKb and GrantedKb are null or zero. A grant with
        // just one of them set is kept.
        return (grant.AskedKb is null or 0) && (grant.GrantedKb is null or 0) ? null : grant;
    }

    // Each operator's own elapsed time as a share of the statement's, capped
    // at 100%.
    private static void SetTimeShares(List<PlanOperator> operators, int from, long? statementElapsedMs)
    {
        // A missing, zero or negative statement time leaves every share unset, which also avoids
        // dividing by zero.
        if (statementElapsedMs is not > 0) return;

        // Starting at from leaves earlier statements' operators untouched, since they were already
        // scored against their own statement's time.
        for (var i = from; i < operators.Count; i++)
        {
            // Operators without an own time get no share. Example: 30 ms of own time in a 120 ms
            // statement gives 25, and 150 ms in a 120 ms statement is capped at 100.
            if (operators[i].OwnElapsedMs is { } own)
                operators[i].OwnElapsedPercent = Math.Min(100, own * 100.0 / statementElapsedMs.Value);
        }
    }

    // The actual executed text carries the statement's own layout. Trim the
    // leading semicolons and collapse every run of whitespace to one space.
    private static string CleanStatementText(string? statementText)
    {
        if (string.IsNullOrWhiteSpace(statementText)) return string.Empty;
        // Trimming on both sides of TrimStart also removes whitespace around the semicolons, so "
        // ;; SELECT 1" becomes "SELECT 1". A semicolon after a space, as in "; ;", is kept from
        // the second one on.
        var stripped = statementText.Trim().TrimStart(';').Trim();
        // Splitting on a null separator array splits on every whitespace character, so tabs and
        // line breaks inside the text also become single spaces.
        return string.Join(" ", stripped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    // A named warning keeps its structured detail — the spill amounts and the
    // converted expression — for the finding the rule can phrase well, instead
    // of a bare element name.
    private static PlanWarning ReadWarning(XElement warning)
    {
        // Kind is the element's local name, the same string ParseRelOpTree adds to the operator's
        // plain warning list.
        var kind = warning.Name.LocalName;
        var expression = warning.Attribute("Expression")?.Value;
        // The column comes from a ColumnReference inside the warning when there is one, otherwise
        // from a CONVERT_IMPLICIT expression. Spill and memory figures that are absent or do not
        // parse stay null.
        return new PlanWarning
        {
            Kind = kind,
            ConvertIssue = warning.Attribute("ConvertIssue")?.Value,
            Expression = expression,
            Column = ColumnOf(warning) ?? ColumnFromConvert(expression),
            SpillLevel = int.TryParse(warning.Attribute("SpillLevel")?.Value, out var level) ? level : null,
            SpilledThreadCount = long.TryParse(warning.Attribute("SpilledThreadCount")?.Value, out var threads) ? threads
                                 : null,
            GrantedMemoryKb = long.TryParse(warning.Attribute("GrantedMemory")?.Value, out var granted) ? granted : null,
            UsedMemoryKb = long.TryParse(warning.Attribute("MaxUsedMemory")?.Value, out var used) ? used : null
        };
    }

    // The column a warning is about, when the plan emits a ColumnReference:
    // SpillToTempDb carries one; ConvertIssue does not, which is why the
    // implicit-conversion rule recovers the column from the expression.
    private static string? ColumnOf(XElement warning)
    {
        // Descendants searches the warning at any depth, and only the first reference found is
        // used.
        var reference = warning.Descendants(Ns + "ColumnReference").FirstOrDefault();
        if (reference is null) return null;
        var table = reference.Attribute("Table")?.Value?.Trim('[', ']');
        var column = reference.Attribute("Column")?.Value?.Trim('[', ']');
        if (string.IsNullOrEmpty(column)) return null;
        // Brackets are trimmed from both ends of each part, so Table [t] and Column [c] give t.c.
        // A reference without a table gives the column alone.
        return string.IsNullOrEmpty(table) ? column : table + "." + column;
    }

    // CONVERT_IMPLICIT's first operand names the column itself as a bracketed
    // path: CONVERT_IMPLICIT(int,[tenant].[user_id],0). The last two segments
    // give Table.Column; a single segment is the column alone.
    private static string? ColumnFromConvert(string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression)) return null;
        // The pattern skips the type argument up to the first comma, then captures one or more
        // bracketed segments joined by dots. A first operand that is not bracketed does not match
        // and gives null.
        var match = Regex.Match(expression,
            @"CONVERT_IMPLICIT\s*\([^,]+,\s*(?<path>(\[[^\]]+\]\.)*\[[^\]]+\])", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        // Example: a four-part path [db].[dbo].[t].[c] splits into four segments and gives t.c.
        var parts = match.Groups["path"].Value.Split('.')
            .Select(p => p.Trim('[', ']')).Where(p => p.Length > 0).ToList();
        if (parts.Count < 2) return parts.LastOrDefault();
        return parts[^2] + "." + parts[^1];
    }

    /// <summary>
    /// Returns the schema-qualified table of the first Object owned by this operator, with brackets
    /// trimmed. It gives the table alone when Schema is absent and null when the operator has no
    /// Object of its own.
    /// </summary>
    public static string? ObjectNameOf(XElement relOp)
    {
        var obj = OwnDescendants(relOp, Ns + "Object").FirstOrDefault();
        if (obj is null) return null;

        var schema = obj.Attribute("Schema")?.Value?.Trim('[', ']') ?? "";
        var table = obj.Attribute("Table")?.Value?.Trim('[', ']') ?? "";

        return string.IsNullOrEmpty(schema) ? table : schema + "." + table;
    }

    // Descendants whose nearest RelOp ancestor is this operator, so elements
    // that belong to a child operator are not attributed to its parent.
    private static IEnumerable<XElement> OwnDescendants(XElement relOp, XName name) =>
        relOp.Descendants(name)
            .Where(e => e.Ancestors(Ns + "RelOp").FirstOrDefault() == relOp);

    /// <summary>
    /// Builds one PlanOperator from a RelOp and recurses into child RelOps. Each operator is added
    /// to the shared list before its children, which keeps the list in pre-order. Cost and time
    /// figures that depend on the children are computed after the recursion returns. totalCost is
    /// the statement's cost and is the base for CostPercent.
    /// </summary>
    private static PlanOperator ParseRelOpTree(XElement relOp, List<PlanOperator> operators, int depth,
        double totalCost, int statementIndex, string statementText, bool exclusiveTimes)
    {
        // Missing attributes give Unknown operator names, NodeId 0 and estimates of 0.
        var op = new PlanOperator
        {
            PhysicalOp = relOp.Attribute("PhysicalOp")?.Value ?? "Unknown",
            LogicalOp = relOp.Attribute("LogicalOp")?.Value ?? "Unknown",
            NodeId = int.TryParse(relOp.Attribute("NodeId")?.Value, out var nid) ? nid : 0,
            Depth = depth,
            StatementIndex = statementIndex,
            StatementText = statementText,
            EstimatedSubtreeCost = ParseInvariant(relOp.Attribute("EstimatedTotalSubtreeCost")?.Value),
            EstimatedCpuCost = ParseInvariant(relOp.Attribute("EstimateCPU")?.Value),
            EstimatedIoCost = ParseInvariant(relOp.Attribute("EstimateIO")?.Value),
            EstimatedRows = ParseInvariant(relOp.Attribute("EstimateRows")?.Value),
            EstimatedRowSize = ParseInvariant(relOp.Attribute("AvgRowSize")?.Value)
        };

        // Without runtime counters the actual figures are not set here, and both reported times
        // stay null, so SplitTime leaves this operator's times null.
        var counters = relOp.Element(Ns + "RunTimeInformation")?
            .Elements(Ns + "RunTimeCountersPerThread").ToList();
        long? reportedElapsedMs = null;
        long? reportedCpuMs = null;
        if (counters is { Count: > 0 })
        {
            // Rows and executions are summed over threads. A value that does not parse adds 0
            // through ParseInvariant.
            op.ActualRows = counters.Sum(c => ParseInvariant(c.Attribute("ActualRows")?.Value));
            op.ActualExecutions = counters.Sum(c => ParseInvariant(c.Attribute("ActualExecutions")?.Value));
            (reportedElapsedMs, reportedCpuMs) = ReadRuntimeCounters(op, counters);
        }

        op.ObjectName = ObjectNameOf(relOp);

        // An IndexScan owned by this operator is preferred over a TableScan. The index name comes
        // from the first Object under that element with brackets trimmed, and it is null when
        // there is no scan element or no Index attribute.
        var scanElement = OwnDescendants(relOp, Ns + "IndexScan").FirstOrDefault()
                       ?? OwnDescendants(relOp, Ns + "TableScan").FirstOrDefault();
        var indexObject = scanElement?.Descendants(Ns + "Object").FirstOrDefault();
        op.IndexName = indexObject?.Attribute("Index")?.Value?.Trim('[', ']');

        var warningsEl = relOp.Element(Ns + "Warnings");
        if (warningsEl is not null)
        {
            // This warning is an attribute rather than a child element, so it gets a readable
            // label in Warnings and no entry in WarningDetails.
            if (warningsEl.Attribute("NoJoinPredicate")?.Value == "true")
                op.Warnings.Add("No Join Predicate");

            // Every child element of Warnings is recorded twice: by bare name in Warnings and,
            // with its attributes, in WarningDetails. The two lists line up position by position
            // only when the NoJoinPredicate label was not added.
            foreach (var w in warningsEl.Elements())
            {
                op.Warnings.Add(w.Name.LocalName);
                op.WarningDetails.Add(ReadWarning(w));
            }
        }

        var outputEl = relOp.Element(Ns + "OutputList");
        if (outputEl is not null)
        {
            // Unlike predicate columns, output columns keep the raw attribute text with no
            // brackets removed, written as Table.Column or as the column alone.
            foreach (var col in outputEl.Elements(Ns + "ColumnReference"))
            {
                var colName = col.Attribute("Column")?.Value ?? "";
                var colTable = col.Attribute("Table")?.Value ?? "";
                op.OutputColumns.Add(string.IsNullOrEmpty(colTable) ? colName : colTable + "." + colName);
            }
        }

        ReadPredicateColumns(relOp, op);
        ReadPredicateValues(relOp, op);

        // Adding before the recursion puts the parent ahead of its subtree, so the firstOperator
        // index saved by ReadOperatorTree marks the start of this statement's operators.
        operators.Add(op);

        // Child RelOps are searched for one wrapper element below this one rather than as direct
        // children, and each is parsed one level deeper.
        foreach (var child in relOp.Elements().SelectMany(e => e.Elements(Ns + "RelOp")))
            op.Children.Add(ParseRelOpTree(child, operators, depth + 1, totalCost, statementIndex, statementText,
                exclusiveTimes));

        // Exclusive cost is the subtree cost minus the children's subtree costs, floored at 0.
        // Example: subtree 10.0 with children 6.0 and 3.0 gives 1.0, which is a CostPercent of 5
        // in a statement costing 20.0.
        var childrenCost = op.Children.Sum(child => child.EstimatedSubtreeCost);
        var exclusiveCost = op.EstimatedSubtreeCost - childrenCost;
        op.EstimatedOperatorCost = exclusiveCost > 0 ? exclusiveCost : 0;
        op.CostPercent = totalCost > 0 ? op.EstimatedOperatorCost / totalCost * 100.0 : 0;

        // Exclusive profile times and batch-mode operators report the
        // operator's own time; otherwise the reported value covers the subtree.
        var reportedIsOwn = exclusiveTimes || op.IsBatchMode;
        (op.SubtreeElapsedMs, op.OwnElapsedMs) = SplitTime(reportedElapsedMs, reportedIsOwn,
            op.Children.Select(c => c.SubtreeElapsedMs).ToList());
        (op.SubtreeCpuMs, op.OwnCpuMs) = SplitTime(reportedCpuMs, reportedIsOwn,
            op.Children.Select(c => c.SubtreeCpuMs).ToList());
        return op;
    }

    /// <summary>
    /// Each MissingIndex element becomes one suggestion, taking the Impact of its enclosing
    /// MissingIndexGroup as both query-specific and average impact. Suggestions from different
    /// statements are not merged. The CREATE INDEX text is built last, from the filled-in
    /// suggestion.
    /// </summary>
    public static List<MissingIndexSuggestion> ReadMissingIndexes(string planXml)
    {
        var suggestions = new List<MissingIndexSuggestion>();
        var document = TryParse(planXml);
        if (document is null) return suggestions;

        foreach (var group in document.Descendants(Ns + "MissingIndexGroup"))
        {
            var impact = ParseInvariant(group.Attribute("Impact")?.Value);
            foreach (var index in group.Descendants(Ns + "MissingIndex"))
            {
                var suggestion = new MissingIndexSuggestion
                {
                    DatabaseName = Unbracket(index.Attribute("Database")?.Value),
                    SchemaName = Unbracket(index.Attribute("Schema")?.Value),
                    TableName = Unbracket(index.Attribute("Table")?.Value),
                    EqualityColumns = Columns(index, "EQUALITY"),
                    InequalityColumns = Columns(index, "INEQUALITY"),
                    IncludedColumns = Columns(index, "INCLUDE"),
                    IsQuerySpecific = true,
                    QuerySpecificImpact = impact,
                    AvgUserImpact = impact,
                    AnalysisContext = "ExecutionPlan"
                };
                suggestion.CreateIndexSql = MissingIndexScriptBuilder.BuildCreateIndex(suggestion);
                suggestions.Add(suggestion);
            }
        }

        return suggestions;
    }

    /// <summary>
    /// Sorts the table-qualified columns in this operator's predicates into equality and inequality
    /// lists, each kept without duplicates regardless of case.
    /// </summary>
    private static void ReadPredicateColumns(XElement relOp, PlanOperator op)
    {
        // Predicates on the operator's own child elements only — deeper ones
        // belong to a child RelOp.
        foreach (var compare in relOp.Elements().Elements(Ns + "Predicate").Descendants(Ns + "Compare"))
        {
            // Only a CompareOp of EQ counts as equality. Any other value sends the column to the
            // inequality list.
            var equality = compare.Attribute("CompareOp")?.Value == "EQ";
            foreach (var column in compare.Descendants(Ns + "ColumnReference"))
            {
                // References without a Table attribute, such as parameter references, are skipped.
                if (column.Attribute("Table") is null) continue;
                var name = Unbracket(column.Attribute("Column")?.Value);
                if (name.Length == 0) continue;
                var target = equality ? op.EqualityPredicateColumns : op.InequalityPredicateColumns;
                if (!target.Contains(name, StringComparer.OrdinalIgnoreCase)) target.Add(name);
            }
        }
    }

    // The column = literal facts on this operator: seek terms (with their bound
    // expressions) and Compare predicates. Pairs where both sides are plain
    // columns (joins) add nothing.
    private static void ReadPredicateValues(XElement relOp, PlanOperator op)
    {
        // In each Prefix, StartRange and EndRange term, the nth range column is paired with the
        // nth range expression. Extra items on either side are ignored, and the term's ScanType is
        // recorded as the comparison.
        foreach (var seek in OwnDescendants(relOp, Ns + "SeekPredicates"))
        {
            foreach (var term in seek.Descendants().Where(e =>
                         e.Name == Ns + "Prefix" || e.Name == Ns + "StartRange" || e.Name == Ns + "EndRange"))
            {
                var scanType = term.Attribute("ScanType")?.Value ?? string.Empty;
                var columns = term.Element(Ns + "RangeColumns")?.Elements(Ns + "ColumnReference").ToList()
                              ?? new List<XElement>();
                var expressions = term.Element(Ns + "RangeExpressions")?.Elements(Ns + "ScalarOperator").ToList()
                                  ?? new List<XElement>();
                var pairs = Math.Min(columns.Count, expressions.Count);
                for (var i = 0; i < pairs; i++)
                    AddPredicateValue(op, columns[i], scanType, expressions[i]);
            }
        }

        // Only Compare elements owned by this operator that sit inside some Predicate are read.
        // One with other than two operands is skipped.
        foreach (var compare in OwnDescendants(relOp, Ns + "Compare")
                     .Where(e => e.Ancestors(Ns + "Predicate").Any()))
        {
            var operands = compare.Elements(Ns + "ScalarOperator").ToList();
            if (operands.Count != 2) continue;
            var compareOp = compare.Attribute("CompareOp")?.Value ?? string.Empty;
            var left = DirectColumn(operands[0]);
            var right = DirectColumn(operands[1]);
            // Exactly one side must be a direct column, and the other side is the value. When the
            // column is on the right, the operator is mirrored so the stored fact always reads
            // column first.
            if (left is not null && right is null)
                AddPredicateValue(op, left, compareOp, operands[1]);
            else if (right is not null && left is null)
                AddPredicateValue(op, right, Mirror(compareOp), operands[0]);
        }
    }

    // A predicate operand that is just a column reference (qualified by table):
    // null for computed expressions, whose catalog type is no longer certain.
    private static XElement? DirectColumn(XElement scalar)
    {
        var column = scalar.Element(Ns + "Identifier")?.Element(Ns + "ColumnReference");
        return column?.Attribute("Table") is null ? null : column;
    }

    /// <summary>
    /// Records a value only when it is a constant or a bare @ parameter, and any other expression
    /// is dropped. A parameter reference must have no Table and at least one character after the @.
    /// </summary>
    private static void AddPredicateValue(PlanOperator op, XElement column, string compareOp, XElement valueScalar)
    {
        string? literal = null;
        string? parameter = null;

        var constant = valueScalar.Element(Ns + "Const");
        if (constant is not null)
        {
            // ConstValue is kept as unparsed text. If the attribute is missing, literal stays null
            // and the fact is dropped.
            literal = constant.Attribute("ConstValue")?.Value;
        }
        else
        {
            var reference = valueScalar.Element(Ns + "Identifier")?.Element(Ns + "ColumnReference");
            var name = reference?.Attribute("Column")?.Value;
            if (reference?.Attribute("Table") is null && name is { Length: > 1 } && name[0] == '@')
                parameter = name;
        }

        if (literal is null && parameter is null)
            return;

        var value = new PlanPredicateValue
        {
            Database = Unbracket(column.Attribute("Database")?.Value),
            Schema = Unbracket(column.Attribute("Schema")?.Value),
            Table = Unbracket(column.Attribute("Table")?.Value),
            Column = Unbracket(column.Attribute("Column")?.Value),
            CompareOp = compareOp,
            Literal = literal,
            ParameterName = parameter
        };
        // Facts are kept only for columns that have both a table and a name.
        if (value.Column.Length == 0 || value.Table.Length == 0)
            return;
        // Duplicates are skipped. Table and column are compared ignoring case, while operator,
        // literal and parameter must match exactly, so the same fact reached twice is stored once.
        if (!op.PredicateValues.Any(v => string.Equals(v.Table, value.Table, StringComparison.OrdinalIgnoreCase)
                                         && string.Equals(v.Column, value.Column, StringComparison.OrdinalIgnoreCase)
                                         && v.CompareOp == value.CompareOp
                                         && v.Literal == value.Literal
                                         && v.ParameterName == value.ParameterName))
            op.PredicateValues.Add(value);
    }

    // "5 > [t].[c]" reads as "[t].[c] < 5".
    private static string Mirror(string compareOp) => compareOp switch
    {
        "GT" => "LT",
        "LT" => "GT",
        "GE" => "LE",
        "LE" => "GE",
        _ => compareOp
    };

    // The three column groups of a MissingIndex element, joined as quoted
    // names. Unbracketing first is idempotent, so a name that somehow carries
    // brackets is not doubled by the quoting step.
    private static string Columns(XElement missingIndex, string usage) => string.Join(", ",
        missingIndex.Descendants(Ns + "ColumnGroup")
            .Where(group => group.Attribute("Usage")?.Value == usage)
            .SelectMany(group => group.Descendants(Ns + "Column"))
            .Select(column => column.Attribute("Name")?.Value)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => MissingIndexScriptBuilder.Quote(Unbracket(name)!)));

    /// <summary>
    /// Blank or null input gives an empty string rather than null, which is why callers test Length
    /// directly.
    /// </summary>
    private static string? Unbracket(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : MissingIndexScriptBuilder.Unquote(value);

    // Per-thread counters: reads and CPU are summed over the threads, elapsed
    // is the longest thread. A counter no thread reports stays null.
    private static (long? ElapsedMs, long? CpuMs) ReadRuntimeCounters(
        PlanOperator op, List<XElement> counters)
    {
        // Only threads that report the counter are summed. If no thread reports it, the counter
        // stays null rather than 0.
        var logical = Values(counters, "ActualLogicalReads");
        op.ActualLogicalReads = logical.Count > 0 ? logical.Sum() : null;
        var physical = Values(counters, "ActualPhysicalReads");
        op.ActualPhysicalReads = physical.Count > 0 ? physical.Sum() : null;

        // The operator counts as batch mode if any thread reports Batch.
        op.IsBatchMode = counters.Any(c => c.Attribute("ActualExecutionMode")?.Value == "Batch");

        // Which workers did the work; thread 0 is left out of the split.
        var workers = counters.Where(c => c.Attribute("Thread")?.Value != "0").ToList();
        // Skew is measured only with at least two worker threads. Example: workers with 900 and
        // 100 rows give a busiest-thread share of 90.
        if (workers.Count >= 2)
        {
            var workerRows = workers.Select(c => ParseInvariant(c.Attribute("ActualRows")?.Value)).ToList();
            var totalRows = workerRows.Sum();
            op.ActualThreadCount = workers.Count;
            // When all workers report zero rows, the percentage stays unset, which avoids dividing
            // by zero.
            if (totalRows > 0)
                op.BusiestThreadRowPercent = workerRows.Max() * 100 / totalRows;
        }

        var elapsed = Values(counters, "ActualElapsedms");
        var cpu = Values(counters, "ActualCPUms");
        // Example: three threads with elapsed 40, 55 and 50 give 55, while CPU of 30, 45 and 40
        // gives 115.
        long? elapsedMs = elapsed.Count > 0 ? elapsed.Max() : null;
        long? cpuMs = cpu.Count > 0 ? cpu.Sum() : null;
        return (elapsedMs, cpuMs);
    }

    // A reported own value gets the children's subtree time added for the
    // subtree; a cumulative one has it taken off for the operator's own share.
    // When any child figure is missing, the derived value stays null.
    internal static (long? Subtree, long? Own) SplitTime(long? reported, bool reportedIsOwn,
        IReadOnlyList<long?> childSubtrees)
    {
        // Without a reported value, neither figure can be derived.
        if (reported is not { } value) return (null, null);

        var childrenKnown = childSubtrees.All(c => c.HasValue);
        var childrenTotal = childSubtrees.Sum(c => c ?? 0);

        // Example with child subtrees 30 and 50: a reported own 20 gives subtree 100 and own 20. A
        // reported cumulative 100 gives subtree 100 and own 20. When the children add up to more
        // than a cumulative value, own is floored at 0.
        if (reportedIsOwn) return (childrenKnown ? value + childrenTotal : null, value);
        return (value, childrenKnown ? Math.Max(0, value - childrenTotal) : null);
    }

    // Missing or unparsable counters are left out rather than counted as zero.
    private static List<long> Values(IEnumerable<XElement> counters, string attribute) =>
        counters.Select(c => ParseLong(c.Attribute(attribute))).Where(v => v.HasValue).Select(v => v!.Value).ToList();

    /// <summary>
    /// Parses integers only, with the invariant culture. A decimal such as 12.5, a missing
    /// attribute or unparsable text gives null.
    /// </summary>
    private static long? ParseLong(XAttribute? attribute) =>
        long.TryParse(attribute?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Missing or malformed text gives 0 rather than an error. NumberStyles.Float accepts an
    /// exponent, so text such as 1.5E+2 parses as 150.
    /// </summary>
    internal static double ParseInvariant(string? value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;

    /// <summary>
    /// Blank text and any exception from parsing give null, which each caller turns into its empty
    /// result.
    /// </summary>
    private static XDocument? TryParse(string planXml)
    {
        if (string.IsNullOrWhiteSpace(planXml))
            return null;
        try { return XDocument.Parse(planXml); }
        catch { return null; }
    }
}
