namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One tempdb usage sample of a monitored server.
/// </summary>
public class TempDbUsageHistory
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; }

    public long TotalSizeMB { get; set; }

    public long UsedMB { get; set; }

    public double FreeSpacePercent { get; set; }

    public int UserObjectPageCount { get; set; }

    public int InternalObjectPageCount { get; set; }

    public int VersionStorePageCount { get; set; }

    public int FileCount { get; set; }

    public int AllocationContentionCount { get; set; }

    /// <summary>Session ids of the largest consumers, as one string.</summary>
    public string TopConsumerSpids { get; set; } = string.Empty;
}
