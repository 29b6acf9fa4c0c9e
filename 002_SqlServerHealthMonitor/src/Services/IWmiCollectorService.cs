/*
 * Declares OS metric collection: ResolveHostNameAsync may return null, otherwise its host name
 * feeds CollectAsync, whose result SaveSnapshotAsync stores per server id.
 */
namespace SqlServerHealthMonitor.Services;

public interface IWmiCollectorService
{
    Task<string?> ResolveHostNameAsync(string connectionString, CancellationToken ct = default);
    Task<OsMetricsResult> CollectAsync(string hostName, CancellationToken ct = default);
    Task SaveSnapshotAsync(string serverId, OsMetricsResult result, CancellationToken ct = default);
    Task CleanupOldAsync(int retentionDays, CancellationToken ct = default);
}
