namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One finding (fragmented, unused, duplicate or missing index) of an <see cref="IndexScanRun"/>.
/// Values a scan type does not measure stay null.
/// </summary>
public class IndexScanIndexResult
{
    public long Id { get; set; }

    public Guid ScanRunId { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public string SchemaName { get; set; } = string.Empty;

    public string TableName { get; set; } = string.Empty;

    public string IndexName { get; set; } = string.Empty;

    /// <summary>Index type description; "MISSING" for missing-index suggestions.</summary>
    public string IndexType { get; set; } = string.Empty;

    public bool IsUnique { get; set; }

    public bool IsPrimaryKey { get; set; }

    public bool IsDisabled { get; set; }

    public long? PageCount { get; set; }

    public double? IndexSizeMB { get; set; }

    public long? RowCount { get; set; }

    public double? FragmentationPercent { get; set; }

    public double? AvgPageSpaceUsed { get; set; }

    public long? UserSeeks { get; set; }

    public long? UserScans { get; set; }

    public long? UserLookups { get; set; }

    public long? UserUpdates { get; set; }

    public DateTime? LastUserSeek { get; set; }

    public DateTime? LastUserScan { get; set; }

    /// <summary>Key columns (duplicate and missing indexes), at most 2000 characters.</summary>
    public string? KeyColumns { get; set; }

    /// <summary>Included columns (duplicate and missing indexes), at most 2000 characters.</summary>
    public string? IncludedColumns { get; set; }

    /// <summary>Ranking score: megabytes, or the DMV impact score for missing indexes.</summary>
    public double? ImpactScore { get; set; }

    public IndexActionPriority? Priority { get; set; }
}
