using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Samples live TempDB usage and keeps its history.
/// </summary>
public interface ITempDbMonitoringService
{
    /// <summary>
    /// The status returned here is the same type the snapshot method saves.
    /// </summary>
    Task<TempDbStatus> GetTempDbStatusAsync(string connectionString);
    Task<List<TempDbUsageHistory>> GetTempDbHistoryAsync(string serverId, DateTime fromDate, DateTime toDate);
    Task SaveTempDbSnapshotAsync(string serverId, TempDbStatus status);
    /// <summary>
    /// Retention is given in days, like the other cleanup methods.
    /// </summary>
    Task CleanupOldTempDbDataAsync(int retentionDays);
}
