/*
 * Holds one flat row of health figures for one server at one moment; it has no logic, so each
 * value is exactly what the code that stores the sample set.
 */
namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One stored health sample of a monitored server. Deleted with its server (cascade).
/// </summary>
public class PerformanceHistory
{
    /// <summary>
    /// An int key, so the table can number at most int.MaxValue (about 2.1 billion) rows.
    /// </summary>
    public int Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public double CpuUsagePercent { get; set; }

    public long MemoryUsageMB { get; set; }

    public long DiskUsageMB { get; set; }

    public double DiskUsagePercent { get; set; }

    public int ActiveConnections { get; set; }

    public int BlockedProcesses { get; set; }

    public double AvgQueryDurationMs { get; set; }

    public double MaxQueryDurationMs { get; set; }

    public int SlowQueryCount { get; set; }

    public int HighCpuQueryCount { get; set; }

    public int HighIoQueryCount { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null, which keeps the column non-null when no wait
    /// type is set.
    /// </summary>
    public string TopWaitType { get; set; } = string.Empty;

    public double TopWaitTimeMs { get; set; }

    public int WaitTypesCount { get; set; }

    public int FragmentedIndexCount { get; set; }

    public double AvgFragmentationPercent { get; set; }

    public int PerformanceScore { get; set; }
}
