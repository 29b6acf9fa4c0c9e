using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// App-side run lifecycle/query API for fragmented/unused/missing/duplicate index findings.
/// Read methods render only from persisted rows.
/// </summary>
public interface IIndexScanService
{
    /// <summary>
    /// Runs one full collection for one scan type against one server's monitored instance.
    /// </summary>
    Task<IndexScanRun> RunScanAsync(string serverId, IndexScanType scanType, bool triggeredManually,
        CancellationToken ct = default);

    /// <summary>
    /// A run still in progress is not returned here, and the result is null when no run of this
    /// scan type has completed for the server.
    /// </summary>
    Task<IndexScanRun?> GetLatestCompletedRunAsync(string serverId, IndexScanType scanType,
        CancellationToken ct = default);

    /// <summary>The running run for this scan type/server, or <c>null</c> when none is running.</summary>
    Task<IndexScanRun?> GetRunningRunAsync(string serverId, IndexScanType scanType,
        CancellationToken ct = default);

    /// <summary>
    /// One page of latest-completed-run results plus its total count plus the run it belongs to.
    /// </summary>
    Task<(List<IndexScanIndexResult> Results, int TotalCount, IndexScanRun? LatestRun)> GetLatestResultsPagedAsync(
        string serverId, IndexScanType scanType, int pageSize, int currentPage, string? databaseFilter,
        List<string>? selectedDatabases, double minFragmentation, CancellationToken ct = default);

    /// <summary>
    /// Top <paramref name="take"/> rows for an explicit run.
    /// </summary>
    Task<List<IndexScanIndexResult>> GetTopResultsForRunAsync(Guid runId, IndexScanType scanType, int take,
        string? databaseFilter, List<string>? selectedDatabases, double minFragmentation,
        CancellationToken ct = default);

    /// <summary>
    /// Worklist for one or more scan types, paginated.
    /// </summary>
    Task<IndexWorklistPage> GetWorklistPagedAsync(string serverId, IReadOnlyCollection<IndexScanType> scanTypes,
        int pageSize, int currentPage, string? databaseFilter, List<string>? selectedDatabases, double minFragmentation,
        CancellationToken ct = default);

    /// <summary>
    /// Explicit-ID read - returns exactly the requested rows.
    /// </summary>
    Task<List<(IndexScanIndexResult Row, IndexScanType ScanType)>> GetResultsByIdAsync(string serverId,
        IReadOnlyCollection<long> ids, CancellationToken ct = default);

    /// <summary>
    /// Distinct scanned database names for one server - feeds the database filter's option list.
    /// </summary>
    Task<List<string>> GetScannedDatabasesAsync(string serverId, CancellationToken ct = default);

    /// <summary>
    /// One server's recent runs of a scan type for the trend panel.
    /// </summary>
    Task<List<IndexScanRun>> GetRunHistoryAsync(string serverId, IndexScanType scanType, int days,
        CancellationToken ct = default);
}
