namespace SqlServerHealthMonitor.Models;

/// <summary>One backup of a database as msdb records it.</summary>
public class BackupHistoryEntry
{
    /// <summary>Full, Differential, Log, …</summary>
    public string Type { get; set; } = string.Empty;

    public DateTime FinishedAt { get; set; }

    public double SizeMB { get; set; }

    /// <summary>Null when msdb has no compressed size.</summary>
    public double? CompressedSizeMB { get; set; }

    public int DurationSeconds { get; set; }

    public bool IsCopyOnly { get; set; }

    public string? UserName { get; set; }

    /// <summary>File or device the backup was written to; empty when not recorded.</summary>
    public string Device { get; set; } = string.Empty;
}
