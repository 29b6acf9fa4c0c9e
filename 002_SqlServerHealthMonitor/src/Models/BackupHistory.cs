/*
 * Plain record of one backup taken on a monitored server, as read from msdb backup history: its
 * type, start and finish times, size, target device and outcome. It holds no logic.
 */
namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One backup taken on a monitored server (from msdb backup history).
/// </summary>
public class BackupHistory
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public string BackupType { get; set; } = string.Empty;

    public DateTime BackupStartDate { get; set; }

    public DateTime BackupFinishDate { get; set; }

    public double DurationSeconds { get; set; }

    /// <summary>
    /// Sizes are whole megabytes, kept side by side so the uncompressed and compressed sizes can be
    /// compared.
    /// </summary>
    public long BackupSizeMB { get; set; }

    public long CompressedSizeMB { get; set; }

    public bool IsCompressed { get; set; }

    public string DeviceType { get; set; } = string.Empty;

    public string PhysicalDeviceName { get; set; } = string.Empty;

    public bool IsSuccessful { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;
}
