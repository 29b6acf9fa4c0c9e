using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// One row in the Index Alert List — a persisted scan-result row
/// tagged with the scan type it came from, so a mixed worklist can group/filter/order.
/// </summary>
public class IndexWorklistItem
{
    /// <summary>
    /// Starts null-forgiven, so the creator must assign it before use.
    /// </summary>
    public IndexScanIndexResult Row { get; set; } = null!;
    public IndexScanType ScanType { get; set; }
}

/// <summary>One page of the Alert List plus the latest-run summary for its header.</summary>
public class IndexWorklistPage
{
    /// <summary>
    /// Holds only the current page, while TotalCount counts all matching rows for paging.
    /// </summary>
    public List<IndexWorklistItem> Items { get; set; } = new();
    public int TotalCount { get; set; }
    /// <summary>Latest run per scan type, keyed by type.</summary>
    public Dictionary<IndexScanType, IndexScanRun> Runs { get; set; } = new();
}
