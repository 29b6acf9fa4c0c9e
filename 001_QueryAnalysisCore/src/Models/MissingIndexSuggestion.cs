namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// Represents a missing index suggestion from the execution plan or DMVs
    /// </summary>
    public class MissingIndexSuggestion
    {
        public string DatabaseName { get; set; } = string.Empty;
        public string SchemaName { get; set; } = string.Empty;
        public string TableName { get; set; } = string.Empty;
        public string EqualityColumns { get; set; } = string.Empty;
        public string InequalityColumns { get; set; } = string.Empty;
        public string IncludedColumns { get; set; } = string.Empty;

        /// <summary>
        /// Whether this suggestion came from the actual plan we just captured, or is a
        /// table-level historical entry from the DMV that happened to match this plan.
        /// </summary>
        public bool IsQuerySpecific { get; set; }

        /// <summary>
        /// For query-specific suggestions: the optimizer's own estimated improvement.
        /// </summary>
        public double QuerySpecificImpact { get; set; }
        
        // From DMV sys.dm_db_missing_index_group_stats
        public double UniqueCompiles { get; set; }
        /// <summary>
        /// Not nullable, so an entry that never saw a scan or seek holds DateTime.MinValue here.
        /// </summary>
        public DateTime LastUserScan { get; set; }
        public DateTime LastUserSeek { get; set; }
        public double AvgUserImpact { get; set; } // Improvement percentage
        public double AvgTotalUserCost { get; set; } // Total relative cost
        public long UserScans { get; set; }
        public long UserSeeks { get; set; }
        
        // Calculated impact score
        public double ImpactScore => AvgTotalUserCost * AvgUserImpact * (UserSeeks + UserScans);
        
        public string Priority
        {
            get
            {
                // A plan-only suggestion has no DMV counters, so ImpactScore is 0 and it is graded
                // by the optimizer's own figure instead; thresholds are strict, so exactly 80 is
                // Medium.
                if (IsQuerySpecific && ImpactScore == 0)
                {
                    return QuerySpecificImpact switch
                    {
                        > 80 => "High",
                        > 40 => "Medium",
                        _ => "Low"
                    };
                }
                
                // Thresholds are strict. Cost 50 × impact 80 × (20 seeks + 10 scans) = 120,000,
                // which is Critical; exactly 100,000 is only High.
                return ImpactScore switch
                {
                    > 100000 => "Critical",
                    > 10000 => "High",
                    > 1000 => "Medium",
                    _ => "Low"
                };
            }
        }
        
        public string CreateIndexSql { get; set; } = string.Empty;

        /// <summary>
        /// Human-readable context explaining the suggestion.
        /// </summary>
        public string AnalysisContext { get; set; } = string.Empty;
    }
}
