using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// App-side run lifecycle/query API for SQL Server Query Store plan regressions.
/// </summary>
public interface IQueryStoreService
{
    /// <summary>
    /// Runs one full collection from Query Store into the app DB.
    /// </summary>
    /// <param name="serverId">The monitored SQL Server instance whose Query Store to collect.</param>
    /// <param name="triggeredManually">Whether the run was requested manually.</param>
    Task<QueryStoreCollectionRun> CollectAsync(string serverId, bool triggeredManually, CancellationToken ct = default);

    /// <summary>
    /// The most recent completed run for this server, or <c>null</c> if no collection has ever
    /// finished for it.
    /// </summary>
    Task<QueryStoreCollectionRun?> GetLatestCompletedRunAsync(string serverId, CancellationToken ct = default);

    /// <summary>
    /// The currently running collection for this server, or <c>null</c> if none is in flight.
    /// </summary>
    Task<QueryStoreCollectionRun?> GetRunningRunAsync(string serverId, CancellationToken ct = default);

    /// <summary>
    /// One page of regressions from the latest completed run, plus its total count and the
    /// run itself.
    /// </summary>
    Task<(List<QueryStoreRegression> Regressions, int TotalCount, QueryStoreCollectionRun? LatestRun)>
        GetLatestRegressionsPagedAsync(string serverId, int pageSize, int currentPage, string? databaseFilter,
            CancellationToken ct = default);

    /// <summary>
    /// Returns the regressions with the given ids, scoped to <paramref name="serverId"/>.
    /// </summary>
    Task<List<QueryStoreRegression>> GetRegressionsByIdAsync(string serverId, IReadOnlyCollection<long> ids,
        CancellationToken ct = default);

    /// <summary>
    /// A plan's XML read from the target server's own Query Store, or <c>null</c> when unavailable.
    /// </summary>
    Task<string?> GetPlanXmlAsync(string serverId, string databaseName, long planId,
        CancellationToken ct = default);
}
