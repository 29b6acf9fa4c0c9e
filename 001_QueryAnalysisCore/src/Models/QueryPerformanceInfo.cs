namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// Represents query performance information from Query Store or DMVs
    /// </summary>
    public class QueryPerformanceInfo
    {
        public string QueryText { get; set; } = string.Empty;
        /// <summary>
        /// TotalDurationMs multiplies this by AvgDurationMs: 400 runs at 12.5 ms average gives
        /// 5,000 ms, which ranks a frequent fast query against a rare slow one.
        /// </summary>
        public long ExecutionCount { get; set; }
        public double AvgDurationMs { get; set; }
        public double MaxDurationMs { get; set; }
        public double AvgCpuTimeMs { get; set; }
        public double AvgLogicalReads { get; set; }
        public long AvgPhysicalReads { get; set; }
        public double AvgGrantedMemoryKb { get; set; }
        /// <summary>
        /// DateTime.MinValue here, or an unset ServerTimeAtSample, makes SinceLastExecution null.
        /// Both should come from the same server clock, or the subtraction can go negative.
        /// </summary>
        public DateTime LastExecuted { get; set; }

        /// <summary>
        /// Current SQL Server clock captured alongside this sample — exists so the UI
        /// can show how long it's been since the query last ran without needing a
        /// second independent round-trip just to get "now" (and so any minor clock
        /// skew between this web server and the database doesn't matter).
        /// </summary>
        public DateTime ServerTimeAtSample { get; set; }
        
        /// <summary>
        /// Total cost in ms (Avg * Count)
        /// </summary>
        public double TotalDurationMs => AvgDurationMs * ExecutionCount;
        
        /// <summary>
        /// Age of this stat — null when the clock wasn't available to compute it.
        /// </summary>
        public TimeSpan? SinceLastExecution =>
            ServerTimeAtSample == default || LastExecuted == DateTime.MinValue
                ? null
                : ServerTimeAtSample - LastExecuted;

        /// <summary>
        /// The actual execution plan for this query (if available)
        /// </summary>
        public string? QueryPlanXml { get; set; }

        /// <summary>
        /// Query hash - same for similar queries with different literals
        /// Use this for baseline tracking and regression detection
        /// </summary>
        public string? QueryHash { get; set; }

        /// <summary>
        /// Query plan hash - same for identical execution plans
        /// Changes when the plan changes (useful for plan regression detection)
        /// </summary>
        public string? QueryPlanHash { get; set; }

        /// <summary>
        /// Database where the query was executed
        /// </summary>
        public string? DatabaseName { get; set; }
    }
}
