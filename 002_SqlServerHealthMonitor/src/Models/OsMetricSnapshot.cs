namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One WMI sample of the Windows host behind a monitored server. Its volume rows are deleted
/// with it (cascade).
/// </summary>
public class OsMetricSnapshot
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    /// <summary>Host the sample was read from.</summary>
    public string HostName { get; set; } = string.Empty;

    /// <summary>UTC time of the sample.</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>Total CPU use, 0–100.</summary>
    public double CpuUsagePercent { get; set; }

    public double MemoryTotalMB { get; set; }

    public double MemoryFreeMB { get; set; }

    public double MemoryUsedPercent { get; set; }

    /// <summary>Local fixed disks of the host.</summary>
    public List<OsVolumeSnapshot> Volumes { get; set; } = new();
}
