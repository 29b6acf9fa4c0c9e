namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// Statistics metadata for one (table, statistics) combination — everything
    /// needed to judge freshness and sample coverage without touching the data.
    /// </summary>
    public sealed class TableStatisticsInfo
    {
        /// <summary>
        /// When the statistics were last updated.
        /// Null means the statistics have never been computed.
        /// </summary>
        public DateTime? LastUpdated { get; init; }

        /// <summary>
        /// Zero makes SampleRate null rather than dividing by zero; 50,000 sampled of 2,000,000
        /// rows gives 0.025.
        /// </summary>
        public long RowsInTable { get; init; }

        /// <summary>How many rows the statistics were actually computed from —
        /// the denominator for the sampling rate.</summary>
        public long RowsSampled { get; init; }

        /// <summary>sys.dm_db_stats_properties.modification_counter: rows
        /// modified in the table since the statistics were last updated.</summary>
        public long ModificationCounter { get; init; }

        public string TableName { get; init; } = string.Empty;
        public string StatisticsName { get; init; } = string.Empty;
        public string Columns { get; init; } = string.Empty;

        /// <summary>
        /// AgeInDays is null too when this is true. It truncates, so 47 hours is 1 day, and it
        /// subtracts from UtcNow, so LastUpdated must be UTC or the age shifts by the offset.
        /// </summary>
        public bool NeverUpdated => LastUpdated == null;

        /// <summary>Age in whole days at UTC now, or null if never updated.</summary>
        public int? AgeInDays => LastUpdated.HasValue
            ? (int)(DateTime.UtcNow - LastUpdated.Value).TotalDays
            : null;

        /// <summary>Fraction of the table the statistics were computed from —
        /// a full-scan stat reads close to 1.0, a default sample reads tiny.</summary>
        public double? SampleRate => RowsInTable > 0
            ? (double)RowsSampled / RowsInTable
            : null;
    }

    /// <summary>
    /// Aggregate read counters for one table.
    /// </summary>
    public sealed class TableIoStatistics
    {
        public string TableName { get; init; } = string.Empty;

        /// <summary>How many scans read from this table.</summary>
        public long ScanCount { get; init; }
        /// <summary>
        /// Excludes LOB reads, which sit in LobLogicalReads; a table's full read cost needs both.
        /// </summary>
        public long LogicalReads { get; init; }
        public long PhysicalReads { get; init; }
        public long ReadAheadReads { get; init; }

        /// <summary>LOB reads are tracked separately by SQL Server from ordinary
        /// page reads — a query whose main cost is fetching overflow/LOB data
        /// looks misleadingly cheap without this.</summary>
        public long LobLogicalReads { get; init; }
    }
}
