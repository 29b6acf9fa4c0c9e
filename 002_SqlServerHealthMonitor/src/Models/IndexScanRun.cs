namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One index scan of one type on one server. Its skipped databases and result rows are deleted
/// with it (cascade).
/// </summary>
public class IndexScanRun
{
    public Guid Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public IndexScanType ScanType { get; set; }

    public IndexScanStatus Status { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    public bool TriggeredManually { get; set; }

    /// <summary>Number of findings (result rows) of the run.</summary>
    public int ItemCount { get; set; }

    public int DatabasesScanned { get; set; }

    public int DatabasesSkipped { get; set; }

    /// <summary>Average fragmentation of a fragmented-index scan; null when nothing was measured.</summary>
    public double? AverageFragmentation { get; set; }

    /// <summary>Start of the index-usage counters (last restart) for unused-index scans.</summary>
    public DateTime? UsageStatsSince { get; set; }

    /// <summary>Failure text (callers cap it at 1900 characters).</summary>
    public string? ErrorMessage { get; set; }

    public List<IndexScanSkip> Skips { get; set; } = new();

    public List<IndexScanIndexResult> Results { get; set; } = new();
}
