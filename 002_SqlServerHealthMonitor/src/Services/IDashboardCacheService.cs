using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Holds the latest <see cref="ServerDashboardSnapshot"/> per registered server.
/// </summary>
public interface IDashboardCacheService
{
    IReadOnlyCollection<ServerDashboardSnapshot> GetAll();
    ServerDashboardSnapshot? Get(string serverId);
    void Upsert(ServerDashboardSnapshot snapshot);
    /// <summary>
    /// It also takes the server name, so an error entry can exist without a prior snapshot.
    /// </summary>
    void MarkError(string serverId, string serverName, string error);
    void Remove(string serverId);
    DateTime LastUpdated { get; }
}
