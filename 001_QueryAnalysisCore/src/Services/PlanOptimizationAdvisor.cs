using System.Globalization;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Suggestions that come out of looking at a plan rather than at the SQL text.
/// The rules in <see cref="OptimizationAdvisor"/> read the text; these read what the
/// optimizer decided, rows, columns, operators and ranked missing indexes.
/// </summary>
public static class PlanOptimizationAdvisor
{
    /// <summary>
    /// An operator with less than this share of the statement's cost is not worth a
    /// suggestion on its own.
    /// </summary>
    public const double DominantOperatorCostPercent = 30;

    /// <summary>
    /// A lookup touching fewer rows than this is not worth suggesting a fix for.
    /// </summary>
    public const double LookupRowThreshold = 1000;

    /// <summary>
    /// 100x either way between estimated and actual rows.
    /// </summary>
    public const double RowEstimateFactorThreshold = 100;

    /// <summary>
    /// An estimate off on only a handful of rows is not worth reporting.
    /// </summary>
    public const double RowEstimateMinRows = 1000;

    /// <summary>
    /// 64 MB. Below it the grant is noise; over it the grant can starve concurrent queries.
    /// </summary>
    public const long ExcessiveGrantMinKb = 65536;

    /// <summary>
    /// Used at or below this share of a grant means the query reserved far more than it
    /// ran with.
    /// </summary>
    public const double ExcessiveGrantMaxUsedPercent = 10;

    /// <summary>
    /// The reasons SQL Server reports for not considering a parallel plan for a
    /// statement. Any of these on a statement costing more than
    /// <see cref="ParallelismInhibitorMinCost"/> is reported; the others are normal and
    /// say nothing about this plan.
    /// </summary>
    internal static readonly HashSet<string> ParallelismInhibitors = new(StringComparer.Ordinal)
    {
        "TSQLUserDefinedFunctionsNotParallelizable",
        "CLRUserDefinedFunctionRequiresDataAccess",
        "NonParallelizableIntrinsicFunction",
        "TableVariableTransactionsDoNotSupportParallelNestedTransaction",
        "NoParallelDynamicCursor",
        "NoParallelFastForwardCursor",
        "NoParallelCursorFetchByBookmark",
        "UpdatingWritebackVariable",
        "DMLQueryReturnsOutputToClient",
        "NoParallelWithRemoteQuery"
    };

    /// <summary>
    /// A statement costing less than this is not worth asking for a parallel plan: SQL
    /// Server itself keeps its default threshold there.
    /// </summary>
    public const double ParallelismInhibitorMinCost = 5;

    /// <summary>
    /// Derives optimization suggestions from a (usually estimated) execution plan.
    /// </summary>
    public static List<QueryOptimizationSuggestion> Advise(QueryExecutionPlan plan)
    {
        var suggestions = new List<QueryOptimizationSuggestion>();
        // A null plan or one with no operators yields an empty list. The statement-level checks
        // (memory grants, early aborts, SET options, parallelism) are skipped as well, even though
        // they read Statements rather than Operators.
        if (plan == null || plan.Operators.Count == 0) return suggestions;

        // The estimate that explains the rest. Once it is stale or missing, the cost and
        // operator findings below are unreliable, so it goes first.
        AddRowEstimateSuggestions(plan.Operators, suggestions);

        // The order of these calls is the order the suggestions come out in. Callers that show the
        // list as it stands will show the row-estimate finding first and the parameter-sniffing
        // note last.
        AddDominantScan(plan, suggestions);
        AddLookups(plan, suggestions);
        AddPlanWarnings(plan, suggestions);
        AddMemoryGrantSuggestions(plan.Statements, suggestions);
        AddStatementHeaderSuggestions(plan, suggestions);
        AddMissingIndex(plan, suggestions);
        AddParameterSniffing(plan, suggestions);

        return suggestions;
    }

    /// <summary>
    /// A scan that carries most of the statement's cost, one per table.
    /// </summary>
    private static void AddDominantScan(QueryExecutionPlan plan, List<QueryOptimizationSuggestion> suggestions)
    {
        // Null object names are grouped under the empty string, so every unnamed scan falls into a
        // single group. Only the most expensive scan per table survives, and tables are listed
        // from the highest cost share down.
        var candidates = plan.Operators
            .Where(op => IsScan(op.PhysicalOp) && op.CostPercent >= DominantOperatorCostPercent)
            .GroupBy(op => op.ObjectName ?? string.Empty)
            .Select(group => group.OrderByDescending(op => op.CostPercent).First())
            .OrderByDescending(op => op.CostPercent);

        // One suggestion per table, so a statement with scans on several tables can produce
        // several of these.
        foreach (var op in candidates)
        {
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanDominantScan",
                Arguments = { op.PhysicalOp, Describe(op.ObjectName), op.CostPercent },
                Category = "Index",
                Priority = "High",
                EstimatedImpact = "High",
                Title = $"{op.PhysicalOp} carries {Percent(op.CostPercent)} of the statement",
                Description =
                    $"{op.PhysicalOp} on {Describe(op.ObjectName)} reads far more than it returns and " +
                    $"accounts for most of what this statement costs.",
                RecommendedAction =
                    "Index the columns the WHERE and JOIN clauses filter on, so the operator can seek " +
                    "instead of reading everything."
            });
        }
    }

    /// <summary>
    /// The largest Key or RID Lookup: each row the index finds is fetched a second time.
    /// </summary>
    private static void AddLookups(QueryExecutionPlan plan, List<QueryOptimizationSuggestion> suggestions)
    {
        // Only the single largest lookup is reported, and it is chosen by estimated rows, not
        // actual ones. A lookup estimated at 999 rows is ignored even if it actually ran for
        // millions.
        var lookup = plan.Operators
            .Where(op => op.PhysicalOp == "Key Lookup" || op.PhysicalOp == "RID Lookup")
            .Where(op => op.EstimatedRows >= LookupRowThreshold)
            .OrderByDescending(op => op.EstimatedRows)
            .FirstOrDefault();

        // No lookup at or above LookupRowThreshold means no suggestion at all.
        if (lookup == null) return;

        suggestions.Add(new QueryOptimizationSuggestion
        {
            Key = "PlanLookup",
            Arguments = { lookup.PhysicalOp, Describe(lookup.ObjectName), lookup.EstimatedRows },
            Category = "Index",
            Priority = "High",
            EstimatedImpact = "High",
            Title = $"{lookup.PhysicalOp} for {Rows(lookup.EstimatedRows)} rows",
            Description =
                $"The index used on {Describe(lookup.ObjectName)} finds the rows but not every column " +
                $"the query asks for, so each row is fetched a second time.",
            RecommendedAction =
                "Add the missing columns to the index as INCLUDE columns, making it cover the query."
        });
    }

    /// <summary>
    /// What the optimizer has already noticed about this plan itself.
    /// </summary>
    private static void AddPlanWarnings(QueryExecutionPlan plan, List<QueryOptimizationSuggestion> suggestions)
    {
        // Warning names are collected across all operators into a case-insensitive set. A warning
        // raised by several operators is therefore reported once.
        var warnings = new HashSet<string>(
            plan.Operators.SelectMany(op => op.Warnings),
            StringComparer.OrdinalIgnoreCase);
        // Details are kept as a list because the conversion check below needs the individual
        // entries, not just their names.
        var details = plan.Operators.SelectMany(op => op.WarningDetails).ToList();

        if (warnings.Contains("PlanAffectingConvert"))
        {
            // The column named is taken from the first detail that has one. It need not be the
            // same detail that reported a "Seek Plan" issue.
            var convert = details.FirstOrDefault(w =>
                string.Equals(w.Kind, "PlanAffectingConvert", StringComparison.OrdinalIgnoreCase)
                && w.Column != null);
            // The priority is High if any PlanAffectingConvert detail reports "Seek Plan",
            // whichever column it belongs to.
            var blocksSeek = details.Any(w =>
                string.Equals(w.Kind, "PlanAffectingConvert", StringComparison.OrdinalIgnoreCase)
                && string.Equals(w.ConvertIssue, "Seek Plan", StringComparison.OrdinalIgnoreCase));

            // When the conversion is reported against a concrete expression there is no
            // column to name, so the resource key loses its suffix rather than printing
            // "convert_implicit on nothing".
            var suggestion = new QueryOptimizationSuggestion
            {
                Key = convert?.Column == null ? "PlanImplicitConversion" : "PlanImplicitConversionOn",
                Category = "Index",
                Priority = blocksSeek ? "High" : "Medium",
                EstimatedImpact = blocksSeek ? "High" : "Medium",
                Title = convert?.Column == null
                    ? "Implicit conversion in a predicate"
                    : $"Implicit conversion on {convert.Column}",
                Description =
                    (convert?.Column == null
                        ? "A column is being converted to compare it with a value of another type. "
                        : $"{convert.Column} is being converted to compare it with a value of another type. ")
                    + (blocksSeek
                        ? "The conversion is applied to the column, which is what stopped the index being used."
                        : "The conversion does not prevent a seek here, but it does spoil the estimate."),
                RecommendedAction =
                    "Give the parameter or literal the column's own type -- an nvarchar parameter " +
                    "against a varchar column is the usual cause."
            };
            // The column is added as an argument only with the "On" key, so the argument list
            // always matches the key chosen above.
            if (convert?.Column != null) suggestion.Arguments.Add(convert.Column);
            suggestions.Add(suggestion);
        }

        // Each of these three checks is independent: a plan can produce a spill, a no-statistics
        // finding and a missing-join-predicate finding together.
        if (warnings.Contains("SpillToTempDb"))
        {
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanSpill",
                Category = "Memory",
                Priority = "High",
                EstimatedImpact = "High",
                Title = "Sort or hash spilled to tempdb",
                Description =
                    "The memory granted for a sort or hash was not enough, so the operation finished on disk.",
                RecommendedAction =
                    "Reduce the rows or the columns reaching the operator, or improve the estimate that " +
                    "produced the grant -- statistics are the usual cause."
            });
        }

        if (warnings.Contains("ColumnsWithNoStatistics"))
        {
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanNoStatistics",
                Category = "Performance",
                Priority = "Medium",
                EstimatedImpact = "Medium",
                Title = "Columns without statistics",
                Description =
                    "The optimizer had no distribution data for at least one column it filtered on, so its " +
                    "row estimate is a guess.",
                RecommendedAction =
                    "Create statistics on those columns, or let AUTO_CREATE_STATISTICS do it."
            });
        }

        // The name is matched with its spaces, as it appears in the collected warnings.
        if (warnings.Contains("No Join Predicate"))
        {
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanNoJoinPredicate",
                Category = "Join",
                Priority = "High",
                EstimatedImpact = "High",
                Title = "Join without a predicate",
                Description =
                    "Two inputs are combined with nothing to join them on, which multiplies their row counts.",
                RecommendedAction =
                    "Add the join condition. If the cross join is intended, write it as CROSS JOIN so it is " +
                    "visibly deliberate."
            });
        }
    }

    /// <summary>
    /// The optimizer's own gap report. The figures it comes with are left out on purpose:
    /// they do not combine into a meaningful score.
    /// </summary>
    private static void AddMissingIndex(QueryExecutionPlan plan, List<QueryOptimizationSuggestion> suggestions)
    {
        // Only the first non-blank entry is reported; any further missing-index texts in the plan
        // are ignored.
        var text = plan.MissingIndexes.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        // No missing-index text, or only blank entries, means no suggestion.
        if (text == null) return;

        suggestions.Add(new QueryOptimizationSuggestion
        {
            Key = "PlanMissingIndex",
            Arguments = { text },
            Category = "Index",
            Priority = "High",
            EstimatedImpact = "High",
            Title = "The optimizer names a missing index",
            Description = $"While compiling this plan SQL Server recorded an index it would have used: {text}",
            RecommendedAction =
                "Treat it as a starting point, not a finished design: check it against the indexes already " +
                "on the table before creating another one.",
            CodeExample = text
        });
    }

    /// <summary>
    /// The parameter values the plan was compiled for. Worth saying once: most "slow in
    /// the application, fast in SSMS" questions are this.
    /// </summary>
    private static void AddParameterSniffing(QueryExecutionPlan plan, List<QueryOptimizationSuggestion> suggestions)
    {
        // A plan from SQL text alone has no compiled values, so this finding applies only to plans
        // that came from a run or the cache.
        if (plan.Source == PlanSource.Estimated) return; // Nothing has been run, nothing was sniffed.

        // Parameters without a value are left out, so the list can be shorter than the parameter
        // list itself.
        var known = plan.Parameters.Where(parameter => parameter.HasValue).ToList();
        if (known.Count == 0) return;

        // Produces text such as "@id = 42, @status = 3" from the compiled values, in parameter
        // order.
        var values = string.Join(", ", known.Select(parameter => $"{parameter.Name} = {parameter.CompiledValue}"));
        suggestions.Add(new QueryOptimizationSuggestion
        {
            Key = "PlanParameterSniffing",
            Arguments = { values },
            Category = "Performance",
            Priority = "Low",
            EstimatedImpact = "Medium",
            Title = "This plan was compiled for particular parameter values",
            Description =
                $"The cached plan was built for {values}. Every execution since has reused it, whatever " +
                "values it was given.",
            RecommendedAction =
                "If those values are unusual for this query, compare the plan with one compiled for a " +
                "typical set before reaching for OPTION (RECOMPILE)."
        });
    }

    /// <summary>
    /// Concrete index definitions for the scanned tables, built from the same predicate
    /// columns the dominant-scan finding reads. One suggestion per table, at most.
    /// </summary>
    public static List<MissingIndexSuggestion> ProposeIndexes(QueryExecutionPlan plan)
    {
        var result = new List<MissingIndexSuggestion>();
        // Unlike Advise, an empty operator list is not checked here; it simply produces no groups.
        if (plan == null) return result;

        // The scan filter matches AddDominantScan, with one more condition: a scan with no
        // predicate columns gets the dominant-scan finding but no index proposal, because there is
        // nothing to key an index on.
        var byTable = plan.Operators
            .Where(op => IsScan(op.PhysicalOp) && op.CostPercent >= DominantOperatorCostPercent)
            .Where(op => op.EqualityPredicateColumns.Count > 0 || op.InequalityPredicateColumns.Count > 0)
            .GroupBy(op => op.ObjectName ?? string.Empty)
            .Select(group => group.OrderByDescending(op => op.CostPercent).First());

        foreach (var op in byTable)
        {
            // The split is made at the last dot. "dbo.Orders" gives ("dbo", "Orders"),
            // "Sales.dbo.Orders" gives ("Sales.dbo", "Orders"), and a name with no dot has an
            // empty schema.
            var (schema, table) = SplitObjectName(op.ObjectName);
            // A blank object name, or one ending in a dot, leaves no table name to build an index
            // on, so that group is skipped.
            if (table.Length == 0) continue;

            var suggestion = new MissingIndexSuggestion
            {
                SchemaName = schema,
                TableName = table,
                EqualityColumns = Join(op.EqualityPredicateColumns),
                InequalityColumns = Join(op.InequalityPredicateColumns),
                IsQuerySpecific = true,
                QuerySpecificImpact = op.CostPercent,
                AvgUserImpact = op.CostPercent,
                AnalysisContext = "ScanPredicate"
            };
            // The script is built only after the suggestion is fully populated, because the
            // builder reads the columns and names set above.
            suggestion.CreateIndexSql = MissingIndexScriptBuilder.BuildCreateIndex(suggestion);
            result.Add(suggestion);
        }

        return result;
    }

    /// <summary>
    /// Each column is quoted on its own before joining, so ["A", "B"] becomes the two quoted names
    /// separated by ", ".
    /// </summary>
    private static string Join(IEnumerable<string> columns) =>
        string.Join(", ", columns.Select(MissingIndexScriptBuilder.Quote));

    private static (string Schema, string Table) SplitObjectName(string objectName)
    {
        // Returns two empty strings rather than null, so callers can test Length without a null
        // check.
        if (string.IsNullOrWhiteSpace(objectName)) return (string.Empty, string.Empty);
        var separator = objectName.LastIndexOf('.');
        return separator < 0
            ? (string.Empty, objectName)
            : (objectName[..separator], objectName[(separator + 1)..]);
    }

    /// <summary>
    /// Where the optimizer's row estimate and the rows the operator actually returned
    /// disagree. This is the single finding that explains a plan that performs badly
    /// while every other metric reads fine: the plan was chosen for a row count the query
    /// did not have.
    /// </summary>
    internal static void AddRowEstimateSuggestions(
        IReadOnlyList<PlanOperator> operators,
        List<QueryOptimizationSuggestion> suggestions)
    {
        // A missing actual row count counts as 0 for the size test, so the estimate alone can
        // reach RowEstimateMinRows. Of all operators past both thresholds, only the one with the
        // largest factor is reported.
        var op = operators
            .Where(op => op.RowEstimateFactor >= RowEstimateFactorThreshold)
            .Where(op => Math.Max(op.ActualRowsPerExecution ?? 0, op.EstimatedRows) >= RowEstimateMinRows)
            .OrderByDescending(op => op.RowEstimateFactor)
            .FirstOrDefault();
        if (op == null) return;

        // A missing actual is reported as 0 rows. For example, an operator estimated at 50 rows
        // that returned 12,000 has a factor of 240 and is reported as underestimated.
        var actual = op.ActualRowsPerExecution ?? 0;
        // "over" is true only when the estimate is strictly larger than the actual count, so equal
        // counts fall on the underestimate side.
        var over = op.EstimatedRows > actual;
        suggestions.Add(new QueryOptimizationSuggestion
        {
            Key = over ? "PlanRowsOverestimated" : "PlanRowsUnderestimated",
            Arguments = { op.PhysicalOp, Describe(op.ObjectName), op.EstimatedRows, actual },
            Category = "Statistics",
            Priority = "High",
            EstimatedImpact = "High",
            Title = over
                ? $"{op.PhysicalOp} estimated {Rows(op.EstimatedRows)} rows, returned {Rows(actual)}"
                : $"{op.PhysicalOp} estimated {Rows(op.EstimatedRows)} rows, returned {Rows(actual)}",
            Description =
                "The optimizer chose this plan from the estimate, and the estimate was out by " +
                $"a factor of {op.RowEstimateFactor:F0}. The plan was picked for a query " +
                "shape that did not occur.",
            RecommendedAction = over
                ? "Check the statistics on the filtered columns, and whether the predicate is one SQL Server " +
                  "can reason about — a local variable or a non-sargable expression makes it guess."
                : "Update the statistics on the filtered columns. If they are current, the predicate " +
                  "is probably one the optimizer cannot estimate: a scalar function, a variable, or " +
                  "correlated columns it treats as independent."
        });
    }

    /// <summary>
    /// A memory grant far larger than what the query used. A grant is reserved for the
    /// whole run, so the excess is memory other queries wait for.
    /// </summary>
    internal static void AddMemoryGrantSuggestions(
        IReadOnlyList<PlanStatement> statements,
        List<QueryOptimizationSuggestion> suggestions)
    {
        // The pattern passes only a measured grant of at least 65,536 KB with at most 10 % used; a
        // null grant or null fields fail it. The one with the most unused KB wins. For example,
        // 200,000 KB granted with 8,000 KB used is 4 % and wastes 192,000 KB.
        var grant = statements
            .Select(statement => statement.MemoryGrant)
            .Where(grant => grant is { IsMeasured: true, GrantedKb: >= ExcessiveGrantMinKb, UsedPercent: <= ExcessiveGrantMaxUsedPercent })
            .OrderByDescending(grant => grant.GrantedKb - grant.MaxUsedKb)
            .FirstOrDefault();

        if (grant != null)
        {
            // These are read as non-null on the strength of the IsMeasured filter above; the
            // values shown are in MB while the filter works in KB.
            var granted = grant.GrantedMb!.Value;
            var used = grant.MaxUsedMb!.Value;
            var percent = grant.UsedPercent!.Value;
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanExcessiveGrant",
                Arguments = { granted, used, percent },
                Category = "Memory",
                Priority = "Medium",
                EstimatedImpact = "Medium",
                Title = $"Memory grant of {Megabytes(granted)}, {Megabytes(used)} used",
                Description =
                    $"The query was granted {Megabytes(granted)} and used {Percent(percent)} of it. " +
                    "A grant is reserved for the whole run, so while this one holds memory it does not need, " +
                    "other queries wait for it (RESOURCE_SEMAPHORE). How much that matters depends on how " +
                    "often the query runs alongside others.",
                RecommendedAction =
                    "The grant is sized from the row estimate and the declared width of the rows reaching " +
                    "sorts and hashes: fix an overestimate, and do not carry wide columns such as nvarchar(max) " +
                    "through a sort that does not need them. Where neither is possible, MAX_GRANT_PERCENT caps it."
            });
        }

        // This check is independent of the excessive-grant check, so one plan can produce both.
        // Only the statement with the longest wait is reported.
        var wait = statements
            .Select(statement => statement.MemoryGrant)
            .Where(grant => grant is { HasGrantWait: true })
            .OrderByDescending(grant => grant.GrantWaitSeconds)
            .FirstOrDefault();

        if (wait != null)
        {
            // Read as non-null because HasGrantWait passed the filter above.
            var waited = wait.GrantWaitSeconds!.Value;
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanGrantWait",
                Arguments = { waited },
                Category = "Memory",
                Priority = "High",
                EstimatedImpact = "High",
                Title = $"Waited {waited} s for memory before it could start",
                Description =
                    "The query could not start until the server had memory to grant it, because other " +
                    "queries were holding it. For those seconds it did no work at all -- the plan is not " +
                    "why it was slow.",
                RecommendedAction =
                    "Look at what holds grants while this runs (sys.dm_exec_query_memory_grants): usually " +
                    "a few queries granted far more than they use. A smaller grant for this query also gets " +
                    "it one sooner."
            });
        }
    }

    /// <summary>
    /// Things recorded against the statement header: an optimizer that ran out of time or
    /// memory, set options that change which plans are admissible, and a serial plan SQL
    /// Server refused to parallelise.
    /// </summary>
    internal static void AddStatementHeaderSuggestions(
        QueryExecutionPlan plan,
        List<QueryOptimizationSuggestion> suggestions)
    {
        var statements = plan.Statements;

        // Abort reasons are compared exactly and case-sensitively. Timeout and memory-limit are
        // checked separately, so statements with different reasons can produce both suggestions.
        if (statements.Any(s => s.EarlyAbortReason == "TimeOut"))
        {
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanOptimizerTimeout",
                Category = "Performance",
                Priority = "Medium",
                EstimatedImpact = "Medium",
                Title = "The optimizer ran out of time",
                Description =
                    "The optimizer stopped searching before it had finished (StatementOptmEarlyAbortReason = " +
                    "TimeOut). This plan is the best it found in the time it allowed itself, not necessarily " +
                    "the best there is -- and a small change to the query or its statistics can make it " +
                    "settle on a very different one.",
                RecommendedAction =
                    "Give it less to consider: fewer tables per statement (stage an intermediate result in a " +
                    "temp table), no views nested inside views, no redundant joins. If the plan performs " +
                    "well, nothing needs to change."
            });
        }

        if (statements.Any(s => s.EarlyAbortReason == "MemoryLimitExceeded"))
        {
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanOptimizerMemoryLimit",
                Category = "Memory",
                Priority = "High",
                EstimatedImpact = "High",
                Title = "The optimizer ran out of memory while compiling",
                Description =
                    "Compilation stopped because the optimizer reached its memory limit " +
                    "(StatementOptmEarlyAbortReason = MemoryLimitExceeded). The plan comes from an " +
                    "unfinished search, and compiling statements this large competes with running queries " +
                    "for memory.",
                RecommendedAction =
                    "Break the statement up -- very long IN lists, joins across many tables and deeply " +
                    "nested views are the usual causes."
            });
        }

        // Only the first statement whose SET options block indexes is reported. Null option sets
        // and empty lists are passed over.
        var blocking = statements.Select(s => s.SetOptions).FirstOrDefault(options => options?.IndexBlockingOptions is { Count: > 0 });
        if (blocking != null)
        {
            // Multiple blocking options are joined into one line, for example "ANSI_NULLS OFF,
            // QUOTED_IDENTIFIER OFF".
            var options = string.Join(", ", blocking.IndexBlockingOptions!);
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanSetOptionsBlockIndexes",
                Arguments = { options },
                Category = "Index",
                Priority = "Medium",
                EstimatedImpact = "High",
                Title = $"Compiled with {options}",
                Description =
                    $"This plan was compiled under {options}. With that setting SQL Server cannot use " +
                    "indexed views, filtered indexes or indexes on computed columns -- they are ignored as " +
                    "though they did not exist, and writes to tables that carry them fail (error 1934).",
                RecommendedAction =
                    "Find where the setting comes from: a connection that sets it, or a stored procedure or " +
                    "trigger created with QUOTED_IDENTIFIER or ANSI_NULLS OFF. Those two are captured when a " +
                    "module is created, not when it runs -- fixing them means re-creating the module."
            });
        }

        // Run in SSMS with ARITHABORT ON, the application gets a different plan: a
        // different cache entry, its own parameter sniff, its own regressions.
        if (plan.Source != PlanSource.Estimated
            && statements.Any(s => s.SetOptions is { ArithAbort: false }))
        {
            // This is reported once, however many statements were compiled with ARITHABORT OFF. A
            // null SetOptions does not match the pattern.
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanCompiledForApplicationSession",
                Category = "Performance",
                Priority = "Low",
                EstimatedImpact = "Medium",
                Title = "Compiled for a session with ARITHABORT OFF",
                Description =
                    "Application drivers connect with ARITHABORT OFF, SSMS with " +
                    "ARITHABORT ON. SET options are part of the plan cache key, so the same query run from " +
                    "SSMS compiles a plan of its own, sniffing its own parameter values -- which is how a " +
                    "query can be fast in SSMS and slow in the application.",
                RecommendedAction =
                    "To see what the application gets, run SET ARITHABORT OFF in SSMS before testing -- or " +
                    "run the query from here: this tool connects with the driver defaults, as an application " +
                    "does. Changing ARITHABORT is not the fix; it only chooses which of the two plans you " +
                    "look at."
            });
        }

        // The cost bound is inclusive, so a cost of exactly 5 qualifies. Reasons are matched
        // ordinally against ParallelismInhibitors, and the most expensive qualifying statement is
        // the one reported.
        var serial = statements
            .Where(s => s.EstimatedCost >= ParallelismInhibitorMinCost
                        && s.NonParallelPlanReason != null
                        && ParallelismInhibitors.Contains(s.NonParallelPlanReason))
            .OrderByDescending(s => s.EstimatedCost)
            .FirstOrDefault();
        if (serial != null)
        {
            // Not null here, because the filter above required it.
            var reason = serial.NonParallelPlanReason!;
            suggestions.Add(new QueryOptimizationSuggestion
            {
                Key = "PlanParallelismInhibited",
                Arguments = { reason, serial.EstimatedCost },
                Category = "CPU",
                Priority = "Medium",
                EstimatedImpact = "Medium",
                Title = $"Serial plan: {reason}",
                Description =
                    $"SQL Server could not consider a parallel plan for this statement ({reason}), although " +
                    $"at an estimated cost of {serial.EstimatedCost.ToString("F1", CultureInfo.InvariantCulture)} " +
                    "it is above the default threshold for parallelism.",
                RecommendedAction =
                    "The usual causes are a scalar user-defined function (rewrite it as an inline table-valued " +
                    "function, or rely on scalar UDF inlining from SQL Server 2019), writes to a table " +
                    "variable (use a temp table), and cursors (rewrite set-based)."
            });
        }
    }

    /// <summary>
    /// Only these exact, case-sensitive names count as scans. Seeks, lookups and any other spelling
    /// of an operator name are excluded.
    /// </summary>
    internal static bool IsScan(string physicalOp) =>
        physicalOp == "Table Scan"
        || physicalOp == "Clustered Index Scan"
        || physicalOp == "Index Scan"
        || physicalOp == "Columnstore Index Scan";

    /// <summary>
    /// A null or whitespace-only name reads as "the table" in the message text.
    /// </summary>
    private static string Describe(string? objectName) =>
        string.IsNullOrWhiteSpace(objectName) ? "the table" : objectName;

    /// <summary>
    /// Always uses one decimal and a dot, whatever the culture: 42.06 becomes "42.1 %".
    /// </summary>
    private static string Percent(double value) => value.ToString("F1", CultureInfo.InvariantCulture) + " %";

    /// <summary>
    /// Rounds to whole megabytes with comma grouping, so 1536.4 becomes "1,536 MB".
    /// </summary>
    private static string Megabytes(double value) => value.ToString("N0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// Rounds to whole rows with comma grouping, so 12000.4 becomes "12,000".
    /// </summary>
    private static string Rows(double value) => value.ToString("N0", CultureInfo.InvariantCulture);
}
