using QueryAnalysis.Core.Models;

namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One live reading of a server, as <c>SqlServerMonitoringService.GetHealthMetricsAsync</c> takes it.
/// </summary>
public class DatabaseHealthMetrics
{
    public string DatabaseName { get; set; } = string.Empty;
    public double CpuUsagePercent { get; set; }
    public long MemoryUsageMB { get; set; }
    public long DiskUsageMB { get; set; }
    public double DiskUsagePercent { get; set; }
    public int ActiveConnections { get; set; }
    public int BlockedProcesses { get; set; }
    public DateTime LastUpdated { get; set; }
    public List<QueryPerformanceInfo> SlowQueries { get; set; } = new();
    public List<IndexFragmentationInfo> FragmentedIndexes { get; set; } = new();
    public List<WaitStatistic> WaitStats { get; set; } = new();

    /// <summary>
    /// 100 less capped penalties: CPU over 80 % (10) or 90 % (20), 5 per blocked process (at most
    /// 15), 3 per query averaging over a second (at most 15), 2 per fragmented index (at most 20).
    /// </summary>
    public int CalculatePerformanceScore()
    {
        var score = 100;
        if (CpuUsagePercent > 90) score -= 20;
        else if (CpuUsagePercent > 80) score -= 10;
        score -= Math.Min(BlockedProcesses * 5, 15);
        score -= Math.Min(SlowQueries.Count(q => q.AvgDurationMs > 1000) * 3, 15);
        score -= Math.Min(FragmentedIndexes.Count * 2, 20);
        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Critical above 90 % CPU or with five or more blocked processes; Warning above 80 % CPU or
    /// with any blocked process; Online otherwise. A server that cannot be read never gets here.
    /// </summary>
    public ServerStatus DetermineServerStatus()
    {
        if (CpuUsagePercent > 90 || BlockedProcesses >= 5) return ServerStatus.Critical;
        if (CpuUsagePercent > 80 || BlockedProcesses > 0) return ServerStatus.Warning;
        return ServerStatus.Online;
    }
}

/// <summary>One wait type from sys.dm_os_wait_stats, cumulative or as a sampled delta.</summary>
public class WaitStatistic
{
    public string WaitType { get; set; } = string.Empty;
    public long WaitingTasksCount { get; set; }
    public double WaitTimeMs { get; set; }
    public double MaxWaitTimeMs { get; set; }
    public double SignalWaitTimeMs { get; set; }
}

/// <summary>A task waiting right now (sys.dm_os_waiting_tasks).</summary>
public class WaitingTaskInfo
{
    public int SessionId { get; set; }
    public int? BlockingSessionId { get; set; }
    public string WaitType { get; set; } = string.Empty;
    public long WaitDurationMs { get; set; }
    public string ResourceDescription { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string LoginName { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string QueryText { get; set; } = string.Empty;
}

public class DatabaseSize
{
    public string DatabaseName { get; set; } = string.Empty;
    public double DataSizeMB { get; set; }
    public double LogSizeMB { get; set; }
    public double DataUsedMB { get; set; }
    public double LogUsedMB { get; set; }
    public double DataFreeSpacePercent { get; set; }
    public double LogFreeSpacePercent { get; set; }
}

public class IndexFragmentationInfo
{
    public string DatabaseName { get; set; } = string.Empty;
    public string SchemaName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string IndexName { get; set; } = string.Empty;
    public double FragmentationPercent { get; set; }
    public long PageCount { get; set; }
}

/// <summary>A threshold breach found in one reading (<c>GetAlertsAsync</c>).</summary>
public class AlertInfo
{
    public string Type { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}

/// <summary>One point of a stored metric over time.</summary>
public class PerformanceTrend
{
    public DateTime Timestamp { get; set; }
    public double Value { get; set; }
    public string MetricName { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;
}
