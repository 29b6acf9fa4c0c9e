namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// One statistic the optimizer recorded using for this plan.
    /// </summary>
    public class PlanStatisticsUsage
    {
        /// <summary>
        /// Identifies one statistic by database, schema, table and name; LastUpdate stays null when
        /// no update time is known, so age checks must handle null.
        /// </summary>
        public string Database { get; set; } = string.Empty;
        public string Schema { get; set; } = string.Empty;
        public string Table { get; set; } = string.Empty;
        public string Statistics { get; set; } = string.Empty;
        public long ModificationCount { get; set; }
        public double SamplingPercent { get; set; }

        /// <summary>
        /// When this statistic was last updated, if known.
        /// </summary>
        public DateTime? LastUpdate { get; set; }
    }
}
