/*
 * Declares stored performance history per server: snapshots, metric trends, query and wait
 * statistics, with save, read, top-N, cleanup, size and aggregation operations.
 */
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public interface IHistoricalDataService
{
    Task<List<PerformanceHistory>> GetHistoricalDataAsync(string serverId, DateTime fromDate, DateTime toDate);
    /// <summary>
    /// Reads the last given number of hours, 24 unless stated.
    /// </summary>
    Task<List<PerformanceHistory>> GetRecentHistoryAsync(string serverId, int hours = 24);
    Task SavePerformanceHistoryAsync(string serverId, DatabaseHealthMetrics metrics);
    Task<List<PerformanceTrend>> GetPerformanceTrendsAsync(string serverId, string metricName, DateTime fromDate, DateTime toDate);
    /// <summary>
    /// Same trend query as the single-server method, across a list of server ids.
    /// </summary>
    Task<List<PerformanceTrend>> GetMultiServerTrendsAsync(List<string> serverIds, string metricName, DateTime fromDate, DateTime toDate);
    Task<List<QueryPerformanceHistory>> GetQueryHistoryAsync(string serverId, DateTime fromDate, DateTime toDate);
    /// <summary>
    /// Returns at most topCount queries for the period, 10 unless stated.
    /// </summary>
    Task<List<QueryPerformanceHistory>> GetTopQueriesByPeriodAsync(string serverId, DateTime fromDate, DateTime toDate, int topCount = 10);
    /// <summary>
    /// Query rows arrive as the QueryAnalysis.Core model and are stored per server.
    /// </summary>
    Task SaveQueryPerformanceHistoryAsync(string serverId, List<QueryAnalysis.Core.Models.QueryPerformanceInfo> queries);
    Task<List<WaitStatisticsHistory>> GetWaitStatsHistoryAsync(string serverId, DateTime fromDate, DateTime toDate);
    Task<List<WaitStatisticsHistory>> GetTopWaitsByPeriodAsync(string serverId, DateTime fromDate, DateTime toDate, int topCount = 10);
    Task SaveWaitStatisticsHistoryAsync(string serverId, List<WaitStatistic> waitStats);
    /// <summary>
    /// Removes history older than the given number of days, 90 unless stated.
    /// </summary>
    Task CleanupOldDataAsync(int retentionDays = 90);
    /// <summary>
    /// Returns the size of the stored history as a long.
    /// </summary>
    Task<long> GetHistoryDataSizeAsync();
    /// <summary>
    /// Hourly and daily roll-ups take no arguments and act on all servers.
    /// </summary>
    Task AggregateHourlyDataAsync();
    Task AggregateDailyDataAsync();
}
