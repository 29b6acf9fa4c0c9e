namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One Query Store collection on one server. Its skipped databases and regressions are deleted
/// with it (cascade).
/// </summary>
public class QueryStoreCollectionRun
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public QueryStoreRunStatus Status { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    public bool TriggeredManually { get; set; }

    /// <summary>The window the run read, in hours.</summary>
    public int LookbackHours { get; set; }

    /// <summary>Number of regressions the run stored.</summary>
    public int ItemCount { get; set; }

    public int DatabasesScanned { get; set; }

    public int DatabasesSkipped { get; set; }

    /// <summary>Failure text (the service caps it at 1900 characters).</summary>
    public string? ErrorMessage { get; set; }

    public List<QueryStoreSkip> Skips { get; set; } = new();

    public List<QueryStoreRegression> Regressions { get; set; } = new();
}

/// <summary>
/// Lifecycle of one Query Store collection run.
/// </summary>
public enum QueryStoreRunStatus
{
    /// <summary>
    /// Running is 0, so a run reads as Running until a final status is assigned.
    /// </summary>
    Running = 0,
    Succeeded = 1,
    /// <summary>
    /// At least one branch failed while another succeeded - some work was collected, but not
    /// the whole run.
    /// </summary>
    Partial = 2,
    Failed = 3
}

/// <summary>
/// Why a collection run was skipped or found no usable data.
/// </summary>
public enum QueryStoreSkipReason
{
    /// <summary>
    /// Unknown is 0, the value of a run that has no recorded reason.
    /// </summary>
    Unknown = 0,
    NotEnabled = 1,
    ReadOnly = 2,
    VersionTooOld = 3,
    PermissionDenied = 4,
    Timeout = 5,
    Error = 6,
    /// <summary>
    /// Collectible but nothing material, so no rows were written.
    /// </summary>
    NoData = 7,
}
