/*
 * Declares the SQL Server reads a caller makes with a connection string: health metrics, database
 * sizes, wait statistics and currently running queries. GetAlertsAsync instead takes metrics
 * already fetched, so it follows GetHealthMetricsAsync.
 */
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public interface ISqlServerMonitoringService
{
    /// <summary>
    /// By default this collects slow queries but skips fragmentation unless the caller asks for it.
    /// </summary>
    Task<DatabaseHealthMetrics> GetHealthMetricsAsync(string connectionString, bool includeSlowQueries = true, bool includeFragmentation = false);
    Task<List<DatabaseSize>> GetDatabaseSizesAsync(string connectionString);
    Task<List<AlertInfo>> GetAlertsAsync(DatabaseHealthMetrics metrics);
    Task<SqlServerMonitoringService.QueryParameterExtractionResult> GetQueryParameterValuesAsync(string connectionString, string queryHash);

    // Waits
    Task<List<WaitStatistic>> GetWaitStatsDeltaAsync(string connectionString, int sampleSeconds, bool excludeIdleWaits);
    Task<List<WaitingTaskInfo>> GetCurrentlyWaitingTasksAsync(string connectionString, bool excludeIdleWaits);

    // Currently executing queries
    Task<List<QueryAnalysis.Core.Models.ActiveQueryInfo>> GetActiveExpensiveQueriesAsync(string connectionString, long minElapsedMs, long minCpuMs, bool includeSystemSessions);
}
