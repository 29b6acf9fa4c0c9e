/*
 * Declares deadlock handling: reading recent deadlocks live, saving and querying them per server,
 * and pruning old records.
 */
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public interface IDeadlockParserService
{
    Task<List<DeadlockInfo>> GetRecentDeadlocksAsync(string connectionString, int maxCount = 50);
    Task<List<DeadlockHistory>> GetDeadlockHistoryAsync(string serverId, DateTime fromDate, DateTime toDate);
    Task SaveDeadlockAsync(string serverId, DeadlockInfo deadlock);
    /// <summary>
    /// Takes both the server id and its connection string, so it can read deadlocks live and store
    /// them against that server.
    /// </summary>
    Task CollectDeadlocksAsync(string serverId, string connectionString);
    Task CleanupOldDeadlockDataAsync(int retentionDays);
}
