using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public interface IMultiServerService
{
    Task<MultiServerSummary> GetMultiServerSummaryAsync();
    Task<List<SqlServerInstance>> GetAllServersAsync();
    Task<List<SqlServerInstance>> GetEnabledServersAsync();
    Task<List<SqlServerInstance>> GetServersAsync();
    Task UpdateServerStatusAsync(string serverId, ServerStatus status);
    Task RefreshAllServerStatusAsync();
    /// <summary>
    /// The default window is 24 hours, and the result is an array, not a list.
    /// </summary>
    Task<PerformanceTrend[]> GetPerformanceTrendsAsync(string serverId, int hours = 24);
    Task<bool> DeleteServerAsync(string serverId);

    /// <summary>Builds the dashboard snapshot.</summary>
    DashboardSnapshotDto BuildDashboardSnapshot();

    /// <summary>
    /// Builds the health-matrix read model, one row per server.
    /// </summary>
    Task<List<ServerHealthMatrixRow>> BuildHealthMatrixAsync();

    /// <summary>
    /// Recent error rows fleet-wide over the last <paramref name="hours"/> hours.
    /// </summary>
    Task<List<RecentErrorRow>> GetRecentErrorsAsync(int hours, HashSet<string>? sources = null);
    /// <summary>
    /// This is the same as the overload above plus serverIdFilter; that overload passes no server
    /// filter.
    /// </summary>
    Task<List<RecentErrorRow>> GetRecentErrorsAsync(int hours, HashSet<string>? sources, string? serverIdFilter);
}
