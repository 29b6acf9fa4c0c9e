namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One database file of a monitored server as read live: size and use, growth, I/O latency and
/// the free space of the volume it lives on.
/// </summary>
public class StorageFileInfo
{
    public string DatabaseName { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    /// <summary>"ROWS" or "LOG" (also "FILESTREAM" or "FULLTEXT").</summary>
    public string FileType { get; set; } = string.Empty;

    public string PhysicalName { get; set; } = string.Empty;

    public long SizeMB { get; set; }

    public long UsedMB { get; set; }

    /// <summary>Unused share of the file, 0–100.</summary>
    public double FreeSpacePercent { get; set; }

    /// <summary>Growth step in MB, or in percent when <see cref="IsPercentGrowth"/>; 0 = no autogrowth.</summary>
    public int AutoGrowthMB { get; set; }

    public bool IsPercentGrowth { get; set; }

    /// <summary>Average stall per read since the instance started.</summary>
    public double ReadLatencyMs { get; set; }

    /// <summary>Average stall per write since the instance started.</summary>
    public double WriteLatencyMs { get; set; }

    /// <summary>Free space of the volume holding the file, in percent; null when not reported.</summary>
    public double? DiskFreePercent { get; set; }

    /// <summary>Mount point (or drive) of the volume holding the file; null when not reported.</summary>
    public string? VolumeMountPoint { get; set; }
}
