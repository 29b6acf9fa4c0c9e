/*
 * Declares blocking monitoring: live blocking chains come straight from a connection string, while
 * saved events and their history are keyed by server id.
 */
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public interface IBlockingMonitoringService
{
    Task<List<BlockingChainInfo>> GetCurrentBlockingAsync(string connectionString);
    Task<List<BlockingHistory>> GetBlockingHistoryAsync(string serverId, DateTime fromDate, DateTime toDate);
    Task SaveBlockingEventAsync(string serverId, BlockingChainInfo blockingChain);
    /// <summary>
    /// Removes stored blocking data older than the given number of days.
    /// </summary>
    Task CleanupOldBlockingDataAsync(int retentionDays);
}
