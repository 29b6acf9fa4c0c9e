namespace SqlServerHealthMonitor.Services;

/// <summary>Settings section "IndexScan": the scheduled index scans and how long their runs are kept.</summary>
public class IndexScanSettings
{
    /// <summary>Whether the background service starts scans; stale runs are reaped either way.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Minutes between two scans of one type on a server without its own schedule; 0 or less means manual only.</summary>
    public int IntervalMinutes { get; set; } = 1440;
    /// <summary>A run still Running after this many minutes is marked Failed (0 or less means 120).</summary>
    public int StaleRunTimeoutMinutes { get; set; } = 120;
    public int RetentionDays { get; set; } = 30;
}
