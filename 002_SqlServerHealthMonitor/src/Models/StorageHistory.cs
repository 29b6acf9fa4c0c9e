namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One sample of one database file on a monitored server.
/// </summary>
public class StorageHistory
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    /// <summary>"ROWS" or "LOG".</summary>
    public string FileType { get; set; } = string.Empty;

    public string PhysicalName { get; set; } = string.Empty;

    public long SizeMB { get; set; }

    public long UsedMB { get; set; }

    public double FreeSpacePercent { get; set; }

    public int AutoGrowthMB { get; set; }

    public bool IsPercentGrowth { get; set; }

    public int VlfCount { get; set; }

    public double ReadLatencyMs { get; set; }

    public double WriteLatencyMs { get; set; }

    /// <summary>Free space of the volume holding the file, in percent; null when not measured.</summary>
    public double? DiskFreePercent { get; set; }

    /// <summary>Mount point (or drive) of the volume holding the file; null when not measured.</summary>
    public string? VolumeMountPoint { get; set; }
}
