using System.Collections.Concurrent;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// In-memory store of the latest snapshot per server; a singleton, so the poll's writes outlive
/// the request that reads them.
/// </summary>
public class DashboardCacheService : IDashboardCacheService
{
    private readonly ConcurrentDictionary<string, ServerDashboardSnapshot> _snapshots = new();

    public DateTime LastUpdated { get; private set; }

    public IReadOnlyCollection<ServerDashboardSnapshot> GetAll() => _snapshots.Values.ToList();

    public ServerDashboardSnapshot? Get(string serverId) => _snapshots.GetValueOrDefault(serverId);

    public void Upsert(ServerDashboardSnapshot snapshot)
    {
        _snapshots[snapshot.ServerId] = snapshot;
        LastUpdated = DateTime.UtcNow;
    }

    /// <summary>
    /// Keeps the last good figures, if any, but marks them stale and the server Offline.
    /// </summary>
    public void MarkError(string serverId, string serverName, string error)
    {
        _snapshots.AddOrUpdate(serverId,
            _ => new ServerDashboardSnapshot { ServerId = serverId, ServerName = serverName, Status = ServerStatus.Offline, CollectedAt = DateTime.UtcNow, IsStale = true, CollectionError = error },
            (_, last) => new ServerDashboardSnapshot
            {
                ServerId = serverId, ServerName = serverName, Status = ServerStatus.Offline, CollectedAt = DateTime.UtcNow,
                IsStale = true, CollectionError = error, CpuUsagePercent = last.CpuUsagePercent, MemoryUsageMB = last.MemoryUsageMB,
                ActiveConnections = last.ActiveConnections, BlockedProcesses = last.BlockedProcesses, WaitStats = last.WaitStats
            });
        LastUpdated = DateTime.UtcNow;
    }

    public void Remove(string serverId)
    {
        _snapshots.TryRemove(serverId, out _);
        LastUpdated = DateTime.UtcNow;
    }
}
