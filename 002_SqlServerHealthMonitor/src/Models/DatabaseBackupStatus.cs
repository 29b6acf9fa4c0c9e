using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Models;

/// <summary>
/// The latest backup verdict for one database of a monitored server; one row per server and
/// database, replaced on every check. Backup times are the server's local times, as msdb stores
/// them.
/// </summary>
public class DatabaseBackupStatus
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public string DatabaseName { get; set; } = string.Empty;

    /// <summary>SIMPLE, FULL or BULK_LOGGED.</summary>
    public string RecoveryModel { get; set; } = string.Empty;

    /// <summary>state_desc, e.g. ONLINE.</summary>
    public string State { get; set; } = string.Empty;

    public DateTime? CreatedAt { get; set; }

    public DateTime? LastFull { get; set; }

    /// <summary>Newest full backup that is not copy-only, i.e. one a differential can be based on.</summary>
    public DateTime? LastFullChainBase { get; set; }

    public DateTime? LastDiff { get; set; }

    public DateTime? LastLog { get; set; }

    public BackupStatusLevel Level { get; set; }

    public string Reason { get; set; } = string.Empty;

    /// <summary>Age of the newest restorable backup; null when there is none.</summary>
    public double? RecoveryPointAgeMinutes { get; set; }

    /// <summary>UTC time of the check.</summary>
    public DateTime CheckedAt { get; set; }
}
