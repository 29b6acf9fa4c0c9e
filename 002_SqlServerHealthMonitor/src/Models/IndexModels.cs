using QueryAnalysis.Core.Models;

namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One index of a monitored server as a live index query reads it. Values a query does not read
/// keep their defaults (usage, columns and recommendations are filled only where loaded).
/// </summary>
public class IndexInfo
{
    public string DatabaseName { get; set; } = string.Empty;
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string IndexName { get; set; } = string.Empty;
    /// <summary>sys.indexes.type_desc, e.g. CLUSTERED or NONCLUSTERED.</summary>
    public string IndexType { get; set; } = string.Empty;
    public bool IsUnique { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsDisabled { get; set; }
    public double FragmentationPercent { get; set; }
    public long PageCount { get; set; }
    public long RowCount { get; set; }
    public double IndexSizeMB { get; set; }
    /// <summary>Page density; null where the scan did not measure it (LIMITED mode).</summary>
    public double? AvgPageSpaceUsed { get; set; }
    public bool RequiresMaintenance { get; set; }
    /// <summary>REBUILD, REORGANIZE, NONE or CONSIDER_DROP.</summary>
    public string MaintenanceAction { get; set; } = string.Empty;
    public IndexUsageStats? UsageStats { get; set; }
    /// <summary>Key columns in key order.</summary>
    public List<(byte KeyOrdinal, string ColumnName, bool IsDescending)> KeyColumns { get; set; } = new();
    public List<string> IncludedColumns { get; set; } = new();
    public List<IndexRecommendation> Recommendations { get; set; } = new();

    /// <summary>The key columns as one list, "A, B".</summary>
    public string KeyColumnsText => string.Join(", ", KeyColumns.Select(k => k.ColumnName));
    public string IncludedColumnsText => string.Join(", ", IncludedColumns);
}

/// <summary>An index's row of sys.dm_db_index_usage_stats (counters since the last restart).</summary>
public class IndexUsageStats
{
    public long UserSeeks { get; set; }
    public long UserScans { get; set; }
    public long UserLookups { get; set; }
    public long UserUpdates { get; set; }
    public DateTime? LastUserSeek { get; set; }
    public DateTime? LastUserScan { get; set; }
    public DateTime? LastUserLookup { get; set; }
    public DateTime? LastUserUpdate { get; set; }
    public long TotalReads => UserSeeks + UserScans + UserLookups;
}

/// <summary>One column of an index (sys.index_columns with its sys.columns type).</summary>
public class IndexColumn
{
    public byte KeyOrdinal { get; set; }
    public string ColumnName { get; set; } = string.Empty;
    public bool IsDescending { get; set; }
    public bool IsIncludedColumn { get; set; }
    public int ColumnId { get; set; }
    public short MaxLength { get; set; }
    public byte Precision { get; set; }
    public byte Scale { get; set; }
    public string DataType { get; set; } = string.Empty;
}

/// <summary>The index counts and score of one server (or of a list of indexes).</summary>
public class IndexHealthSummary
{
    public int TotalIndexes { get; set; }
    public int HealthyIndexes { get; set; }
    public int FragmentedIndexes { get; set; }
    public int UnusedIndexes { get; set; }
    public int DisabledIndexes { get; set; }
    /// <summary>Missing-index suggestions of the whole instance.</summary>
    public int MissingIndexes { get; set; }
    public double TotalIndexSizeMB { get; set; }
    public double AvgFragmentation { get; set; }
    public int RecommendationsCount { get; set; }
    /// <summary>0–100, higher is healthier.</summary>
    public double OverallHealthScore { get; set; }
    public List<IndexInfo> MostFragmented { get; set; } = new();
    public List<IndexInfo> LargestIndexes { get; set; } = new();
    public List<IndexInfo> Unused_Indexes { get; set; } = new();
    public List<IndexInfo> MostUpdated { get; set; } = new();
}

/// <summary>One index maintenance run (rebuild, reorganize, statistics update).</summary>
public class IndexMaintenanceHistory
{
    public long Id { get; set; }
    public string ServerId { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string IndexName { get; set; } = string.Empty;
    public string MaintenanceType { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public long DurationSeconds { get; set; }
    public double FragmentationBefore { get; set; }
    public double FragmentationAfter { get; set; }
    /// <summary>SUCCESS, FAILED or CANCELLED.</summary>
    public string Status { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public bool IsAutomated { get; set; }
    public string InitiatedBy { get; set; } = string.Empty;
}
