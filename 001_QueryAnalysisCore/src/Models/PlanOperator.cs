namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// Represents a single operator in an execution plan tree
    /// </summary>
    public class PlanOperator
    {
        /// <summary>
        /// OperatorIcon and IsProblematic match this by exact, case-sensitive text, so an unlisted
        /// or differently cased name gets the default icon and only the "Scan" substring test.
        /// </summary>
        public string PhysicalOp { get; set; } = string.Empty;
        public string LogicalOp { get; set; } = string.Empty;
        
        // Cost estimates
        public double EstimatedSubtreeCost { get; set; }
        public double EstimatedOperatorCost { get; set; }
        public double EstimatedCpuCost { get; set; }
        public double EstimatedIoCost { get; set; }
        
        // Row estimates
        public double EstimatedRows { get; set; }
        public double EstimatedRowSize { get; set; }
        
        // Actual execution stats (from actual execution plan)
        public double? ActualRows { get; set; }
        /// <summary>
        /// When ActualExecutions is null or zero, ActualRowsPerExecution falls back to the raw
        /// ActualRows total instead of dividing; 5,000 rows over 10 executions reads as 500 per
        /// execution.
        /// </summary>
        public double? ActualExecutions { get; set; }
        
        /// <summary>
        /// Calculated properties based on actuals
        /// </summary>
        public double? ActualRowsPerExecution => 
            ActualRows.HasValue && ActualExecutions.HasValue && ActualExecutions > 0
                ? ActualRows.Value / ActualExecutions.Value
                : ActualRows;

        /// <summary>
        /// How far the optimizer's estimate is from what actually happened, as a symmetric
        /// factor: 10.0 means actual was 10× the estimate *or* 1/10th of it. Geometric rather
        /// than absolute — an estimate of 1 row against an actual of 1,000 isn't meaningfully
        /// "more wrong" than an estimate of 1,000,000 against an actual of 1,000,000,000, even
        /// though the latter differs by a far larger absolute amount.
        /// </summary>
        public double? RowEstimateFactor
        {
            get
            {
                double? actual = ActualRowsPerExecution;
                // No actual-plan data means there is no factor at all, not a factor of 1.
                if (actual == null)
                    return null;

                // Both sides are clamped to at least 1 row, so a zero estimate or zero actual
                // never divides by zero; estimate 0.3 against actual 0 reads as factor 1.
                double estimated = Math.Max(EstimatedRows, 1);
                double actualRows = Math.Max(actual.Value, 1);

                // Larger over smaller keeps the factor at or above 1 in both directions: estimate
                // 1,000 with actual 10 gives 100, and estimate 10 with actual 1,000 also gives
                // 100.
                return actualRows >= estimated
                    ? actualRows / estimated
                    : estimated / actualRows;
            }
        }
        public long? SubtreeElapsedMs { get; set; }
        public long? OwnElapsedMs { get; set; }
        public long? SubtreeCpuMs { get; set; }
        public long? OwnCpuMs { get; set; }
        public double? OwnElapsedPercent { get; set; }
        public long? ActualLogicalReads { get; set; }
        public long? ActualPhysicalReads { get; set; }
        public bool IsBatchMode { get; set; }
        public int ActualThreadCount { get; set; }
        public double? BusiestThreadRowPercent { get; set; }
        
        // Object references
        public string? ObjectName { get; set; }
        public string? IndexName { get; set; }
        
        // Tree structure
        public int NodeId { get; set; }
        public int StatementIndex { get; set; }
        public int Depth { get; set; }
        /// <summary>
        /// Leaves carry an empty list rather than null, so tree walks can iterate without a null
        /// check.
        /// </summary>
        public List<PlanOperator> Children { get; set; } = new();
        
        // Cost percentage of total query
        public double CostPercent { get; set; }
        
        // Warnings and issues
        public List<PlanWarning> WarningDetails { get; set; } = new();

        /// <summary>
        /// Full text of the statement this operator belongs to.
        /// </summary>
        public string StatementText { get; set; } = string.Empty;
        
        // All output columns from the plan (from OutputList element)
        // Used for missing index INCLUDE suggestions - ALL columns needed by the query
        public List<string> OutputColumns { get; set; } = new();
        
        // Columns with equality predicates (=) - for index KEY columns
        public List<string> EqualityPredicateColumns { get; set; } = new();

        /// <summary>
        /// Actual literal/parameter behind each predicate column.
        /// </summary>
        public List<PlanPredicateValue> PredicateValues { get; set; } = new();

        /// <summary>
        /// Only "EQ" counts as equality here; "NE" does not.
        /// </summary>
        public bool HasEqualityPredicateValues =>
            PredicateValues.Any(v => v.IsEquality);

        /// <summary>
        /// Only these five comparison codes count, so a predicate made only of "NE" or any other
        /// code reports false.
        /// </summary>
        public bool HasHistogramPredicates =>
            PredicateValues.Any(v => v.CompareOp is "EQ" or "GT" or "GE" or "LT" or "LE");

        // Columns with inequality predicates (>, <, >=, <=, LIKE) - for index KEY columns after equality
        public List<string> InequalityPredicateColumns { get; set; } = new();
        
        /// <summary>
        /// Risky optimizer patterns that may cause problems.
        /// Examples: Table Scan, RID Lookup, large Hash Match, etc.
        /// </summary>
        public List<string> Warnings { get; set; } = new();
        
        /// <summary>
        /// Operator-specific icons for visualization
        /// </summary>
        public string OperatorIcon => PhysicalOp switch
        {
            "Table Scan" => "fa-table text-danger",
            "Clustered Index Scan" => "fa-database text-warning",
            "Index Scan" => "fa-search text-warning",
            "Clustered Index Seek" => "fa-bullseye text-success",
            "Index Seek" => "fa-bullseye text-success",
            "Nested Loops" => "fa-retweet text-info",
            "Hash Match" => "fa-hashtag text-info",
            "Merge Join" => "fa-code-branch text-info",
            "Sort" => "fa-sort text-warning",
            "Key Lookup" => "fa-key text-warning",
            "RID Lookup" => "fa-key text-danger",
            "Parallelism" => "fa-arrows-alt text-info",
            "Compute Scalar" => "fa-calculator text-muted",
            "Stream Aggregate" => "fa-layer-group text-info",
            "Filter" => "fa-filter text-muted",
            "Top" => "fa-arrow-up text-muted",
            _ => "fa-cog text-secondary"
        };
        
        /// <summary>
        /// Color coding based on cost percentage
        /// </summary>
        public string CostBadgeClass => CostPercent switch
        {
            >= 50 => "bg-danger",
            >= 25 => "bg-warning text-dark",
            >= 10 => "bg-info text-dark",
            _ => "bg-success"
        };
        
        /// <summary>
        /// Whether this operator is problematic (table scan, rid lookup, etc.)
        /// </summary>
        public bool IsProblematic => 
            PhysicalOp is "Table Scan" or "RID Lookup" ||
            (PhysicalOp.Contains("Scan") && EstimatedRows > 10000) ||
            Warnings.Count > 0;
    }
}
