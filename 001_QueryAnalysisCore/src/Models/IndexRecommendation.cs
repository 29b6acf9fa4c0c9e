namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// Index recommendation for a specific status
    /// </summary>
    public class IndexRecommendation
    {
        /// <summary>
        /// Numeric, unlike the string priorities on the other suggestion types, so ascending order
        /// puts the most urgent first.
        /// </summary>
        public int Priority { get; set; } // 1 = Critical, 2 = High, 3 = Medium, 4 = Low
        public string Type { get; set; } = string.Empty; // "CLUSTERED INDEX", "NONCLUSTERED INDEX", "UNIQUE INDEX"
        public string RecommendationType { get; set; } = string.Empty; // "CREATE", "ALTER", "DROP", "BEST_PRACTICE"
        public string Reason { get; set; } = string.Empty; // "MISSING_STATISTICS", "HIGH_FRAGMENTATION", "COVERAGE_ISSUE", etc.
        public string Description { get; set; } = string.Empty;
        public string? DatabaseName { get; set; }
        public string? SchemaName { get; set; }
        public string TableName { get; set; } = string.Empty;
        /// <summary>
        /// Kept separate from EstimatedImprovementPercent; nothing here keeps the two consistent.
        /// </summary>
        public double EstimatedImpact { get; set; } // Estimated impact on query performance (0-100)
        public double EstimatedImprovementPercent { get; set; } // Expected improvement after implementation
        public string SuggestedKeyColumns { get; set; } = string.Empty; // e.g., "Col1, Col2"
        public string SuggestedIncludedColumns { get; set; } = string.Empty; // e.g., "Col3, Col4"
        public string ReasoningText { get; set; } = string.Empty; // Explanation of why this is recommended
        /// <summary>
        /// Independent of MaintenanceWindow; nothing ties the flag to the window text.
        /// </summary>
        public bool RequiresDowntime { get; set; } // Does implementing require maintenance window?
        public string MaintenanceWindow { get; set; } = string.Empty; // e.g., "ONLINE", "OFFLINE", "SORT_DATABASE_FILE"
        public string SqlCommand { get; set; } = string.Empty; // The actual SQL script to run
    }
}
