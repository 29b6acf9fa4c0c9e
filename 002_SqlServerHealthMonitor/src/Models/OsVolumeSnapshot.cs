namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One local fixed disk in an <see cref="OsMetricSnapshot"/>.
/// </summary>
public class OsVolumeSnapshot
{
    public long Id { get; set; }

    public long OsMetricSnapshotId { get; set; }

    /// <summary>Drive name, e.g. "C:".</summary>
    public string Name { get; set; } = string.Empty;

    public double TotalGB { get; set; }

    public double FreeGB { get; set; }

    public double FreePercent { get; set; }

    /// <summary>Null when the disk perf counter was not available.</summary>
    public double? AvgDiskQueueLength { get; set; }
}
