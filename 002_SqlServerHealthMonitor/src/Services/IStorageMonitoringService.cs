/*
 * Declares live storage reads by connection string and per-server history;
 * SaveStorageSnapshotAsync takes the file list that GetStorageInfoAsync returns.
 */
using SqlServerHealthMonitor.Models;
namespace SqlServerHealthMonitor.Services;

public interface IStorageMonitoringService
{
    Task<List<StorageFileInfo>> GetStorageInfoAsync(string connectionString);
    Task<List<VlfInfo>> GetVlfCountsAsync(string connectionString);
    Task<List<StorageHistory>> GetStorageHistoryAsync(string serverId, DateTime fromDate, DateTime toDate);
    Task SaveStorageSnapshotAsync(string serverId, List<StorageFileInfo> files);
    Task CleanupOldStorageDataAsync(int retentionDays);
}
