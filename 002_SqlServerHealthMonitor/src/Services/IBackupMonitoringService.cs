using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Fleet backup visibility: <see cref="RefreshAsync"/> persists a server's backup status,
/// <see cref="GetStatusAsync"/> reads the persisted snapshot back, and <see cref="GetHistoryAsync"/>
/// is the drill-in's backup timeline for one database.
/// </summary>
public interface IBackupMonitoringService
{
    /// <summary>
    /// Recomputes and persists one server's backup status.
    /// </summary>
    Task<int> RefreshAsync(string serverId, string connectionString, CancellationToken ct = default);

    /// <summary>Reads the persisted backup status (no monitored-instance call).</summary>
    Task<List<DatabaseBackupStatus>> GetStatusAsync(string serverId, CancellationToken ct = default);

    /// <summary>
    /// Drill-in backup timeline for one database, bounded to <paramref name="take"/> rows.
    /// </summary>
    Task<List<BackupHistoryEntry>> GetHistoryAsync(string connectionString, string databaseName, int take,
        CancellationToken ct = default);
}
