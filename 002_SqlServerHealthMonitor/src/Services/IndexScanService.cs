/*
 * Runs one of four index scans against a monitored SQL Server instance, stores the run with its
 * per-index rows and skipped databases through EF Core, and answers paged read queries over the
 * stored results. RunScanAsync finds the server and saves a Running row. It then hands off to a
 * per-type scanner, which copies diagnostics into run.Results and run.Skips and scores every row.
 * A second save records the final status. Most read methods work from the newest Succeeded or
 * Partial run per server and scan type, and rank rows by Priority, then ImpactScore.
 */
using Microsoft.EntityFrameworkCore;
using QueryAnalysis.Core.Models;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Orchestrates a full per-database scan, persists the result, and serves it back for display.
/// </summary>
public class IndexScanService : IIndexScanService
{
    /// <summary>
    /// The run added in RunScanAsync stays tracked by this context between its two saves, so rows
    /// the scanners add to run.Results and run.Skips are inserted by the second SaveChangesAsync.
    /// </summary>
    private readonly MonitoringDbContext _db;
    private readonly IIndexMonitoringService _indexService;
    private readonly IMultiServerService _multiServerService;
    private readonly ILogger<IndexScanService> _logger;

    public IndexScanService(MonitoringDbContext db, IIndexMonitoringService indexService,
        IMultiServerService multiServerService, ILogger<IndexScanService> logger)
    {
        _db = db;
        _indexService = indexService;
        _multiServerService = multiServerService;
        _logger = logger;
    }

    /// <summary>
    /// An unknown serverId throws before anything is written; failures after the Running row is
    /// saved are caught and recorded on the run, which is returned with its final status instead of
    /// the exception.
    /// </summary>
    public async Task<IndexScanRun> RunScanAsync(string serverId, IndexScanType scanType, bool triggeredManually, CancellationToken ct = default)
    {
        var servers = await _multiServerService.GetServersAsync();
        var server = servers.FirstOrDefault(s => s.Id == serverId)
            ?? throw new InvalidOperationException($"Server {serverId} not found");

        var run = new IndexScanRun
        {
            ServerId = serverId,
            ScanType = scanType,
            StartedAt = DateTime.UtcNow,
            Status = IndexScanStatus.Running,
            TriggeredManually = triggeredManually
        };
        // Saving before the scan makes the run visible as Running to GetRunningRunAsync while the
        // scan is in progress.
        _db.IndexScanRuns.Add(run);
        await _db.SaveChangesAsync(ct);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            switch (scanType)
            {
                case IndexScanType.Fragmented:
                    await ScanFragmentedAsync(server, run, ct);
                    break;
                case IndexScanType.Unused:
                    await ScanUnusedAsync(server, run, ct);
                    break;
                case IndexScanType.Duplicate:
                    await ScanDuplicateAsync(server, run, ct);
                    break;
                case IndexScanType.Missing:
                    await ScanMissingAsync(server, run, ct);
                    break;
                default:
                    // An unrecognised enum value lands in the catch below, so the run is stored as
                    // Failed rather than left Running.
                    throw new ArgumentOutOfRangeException(nameof(scanType));
            }

            run.CompletedAt = DateTime.UtcNow;
            // Any skipped database marks the whole run Partial even when rows were found; for
            // example, 12 databases scanned and 1 skipped gives Partial.
            run.Status = run.DatabasesSkipped > 0 ? IndexScanStatus.Partial : IndexScanStatus.Succeeded;
            _logger.LogInformation("Index scan {Type} for server {ServerId} ({ServerName}) finished in {Ms} ms — {Status}, {Count} items, {Skipped} DB(s) skipped.",
                scanType, serverId, server.Name, sw.ElapsedMilliseconds, run.Status, run.ItemCount, run.DatabasesSkipped);
        }
        catch (Exception ex)
        {
            run.CompletedAt = DateTime.UtcNow;
            run.Status = IndexScanStatus.Failed;
            var message = ex.Message ?? ex.GetType().Name;
            // The message is capped at 1900 characters, so a 2500-character message keeps only its
            // first 1900.
            run.ErrorMessage = message.Length > 1900 ? message[..1900] : message;
            _logger.LogError(ex, "Index scan {Type} for server {ServerId} ({ServerName}) failed after {Ms} ms", scanType, serverId, server.Name, sw.ElapsedMilliseconds);
        }

        // CancellationToken.None lets the final status be written even when ct was cancelled
        // during the scan, which would otherwise leave the row stuck as Running.
        await _db.SaveChangesAsync(CancellationToken.None);
        return run;
    }

    // ---- per-type scanners -------------------------------------------------

    private async Task ScanFragmentedAsync(SqlServerInstance server, IndexScanRun run, CancellationToken ct)
    {
        // AverageFragmentation is taken from the diagnostics as a whole, not recomputed from the
        // rows mapped below.
        var diag = await _indexService.GetFragmentedIndexesWithDiagnosticsAsync(server.ConnectionString, 0, null);
        run.AverageFragmentation = diag.AverageFragmentation;
        run.DatabasesSkipped = diag.SkippedDatabases.Count;

        foreach (var skip in diag.SkippedDatabases)
        {
            run.Skips.Add(new IndexScanSkip
            {
                DatabaseName = skip.DatabaseName,
                Reason = skip.Reason,
                ElapsedMs = skip.ElapsedMs
            });
        }

        foreach (var idx in diag.Indexes)
        {
            // Usage counters and last-use times are copied through null-conditional access, so an
            // index without usage stats gets null values, not zeros.
            run.Results.Add(new IndexScanIndexResult
            {
                DatabaseName = idx.DatabaseName,
                SchemaName = idx.SchemaName,
                TableName = idx.TableName,
                IndexName = idx.IndexName,
                IndexType = idx.IndexType,
                IsUnique = idx.IsUnique,
                IsPrimaryKey = idx.IsPrimaryKey,
                IsDisabled = idx.IsDisabled,
                PageCount = idx.PageCount,
                IndexSizeMB = idx.IndexSizeMB,
                RowCount = idx.RowCount,
                FragmentationPercent = idx.FragmentationPercent,
                AvgPageSpaceUsed = idx.AvgPageSpaceUsed,
                UserSeeks = idx.UsageStats?.UserSeeks,
                UserScans = idx.UsageStats?.UserScans,
                UserLookups = idx.UsageStats?.UserLookups,
                UserUpdates = idx.UsageStats?.UserUpdates,
                LastUserSeek = idx.UsageStats?.LastUserSeek,
                LastUserScan = idx.UsageStats?.LastUserScan
            });
        }

        // Scoring must follow the mapping loops because ScoreResults walks every row already in
        // run.Results.
        ScoreResults(run, IndexScanType.Fragmented);
        // ItemCount comes from the diagnostics list, which matches the row count because each
        // index adds exactly one row.
        run.ItemCount = diag.Indexes.Count;
        run.DatabasesScanned = diag.DatabasesScanned;
    }

    private async Task ScanMissingAsync(SqlServerInstance server, IndexScanRun run, CancellationToken ct)
    {
        var diag = await _indexService.GetMissingIndexSuggestionsWithDiagnosticsAsync(server.ConnectionString);
        run.DatabasesSkipped = diag.SkippedDatabases.Count;

        foreach (var skip in diag.SkippedDatabases)
        {
            run.Skips.Add(new IndexScanSkip
            {
                DatabaseName = skip.DatabaseName,
                Reason = skip.Reason,
                ElapsedMs = skip.ElapsedMs
            });
        }

        foreach (var suggestion in diag.Suggestions)
        {
            // Blank lists are dropped before joining; for example, equality "[A], [B]" and
            // inequality "[C]" give "[A], [B], [C]", and an empty equality list leaves just "[C]".
            var columns = string.Join(", ", new[] { suggestion.EqualityColumns, suggestion.InequalityColumns }
                .Where(c => !string.IsNullOrWhiteSpace(c)));
            // Suggestions are stored as rows with IndexType "MISSING" and column text capped at
            // 2000 characters; the ImpactScore copied here is reassigned by ScoreResults to
            // whatever IndexImpactScorer.Score returns for the row.
            run.Results.Add(new IndexScanIndexResult
            {
                DatabaseName = suggestion.DatabaseName,
                SchemaName = suggestion.SchemaName,
                TableName = suggestion.TableName,
                IndexName = SuggestIndexName(suggestion),
                IndexType = "MISSING",
                KeyColumns = Truncate(columns, 2000),
                IncludedColumns = Truncate(suggestion.IncludedColumns, 2000),
                UserSeeks = suggestion.UserSeeks,
                UserScans = suggestion.UserScans,
                ImpactScore = suggestion.ImpactScore
            });
        }

        ScoreResults(run, IndexScanType.Missing);
        run.ItemCount = diag.Suggestions.Count;
        run.DatabasesScanned = diag.DatabasesScanned;
    }

    /// <summary>
    /// Takes the first equality column, or the first inequality column when there are no equality
    /// columns, then strips brackets and spaces: table Orders with "[Customer Id], [Date]" gives
    /// "IX_Orders_CustomerId". When both lists are empty the split yields "" and the name becomes
    /// "IX_Orders_Missing"; the result is capped at 256 characters.
    /// </summary>
    private static string SuggestIndexName(MissingIndexSuggestion suggestion)
    {
        var firstColumn = (suggestion.EqualityColumns.Length > 0 ? suggestion.EqualityColumns : suggestion.InequalityColumns)
            .Split(',').FirstOrDefault()?.Trim().Trim('[', ']').Replace(" ", string.Empty) ?? string.Empty;
        var candidate = string.IsNullOrEmpty(firstColumn) ? $"IX_{suggestion.TableName}_Missing" : $"IX_{suggestion.TableName}_{firstColumn}";
        return Truncate(candidate, 256);
    }

    /// <summary>
    /// Null passes through unchanged, a value of length max or less is returned as is, and a longer
    /// one keeps its first max characters.
    /// </summary>
    private static string? Truncate(string? value, int max) => value == null || value.Length <= max ? value : value[..max];

    private async Task ScanUnusedAsync(SqlServerInstance server, IndexScanRun run, CancellationToken ct)
    {
        // Unused-index rows carry size and usage counters but no fragmentation, page-space or
        // last-use values.
        var diag = await _indexService.GetUnusedIndexesWithDiagnosticsAsync(server.ConnectionString, null);
        var indexes = diag.Indexes;
        run.DatabasesSkipped = diag.SkippedDatabases.Count;

        foreach (var skip in diag.SkippedDatabases)
        {
            run.Skips.Add(new IndexScanSkip
            {
                DatabaseName = skip.DatabaseName,
                Reason = skip.Reason,
                ElapsedMs = skip.ElapsedMs
            });
        }

        foreach (var idx in indexes)
        {
            run.Results.Add(new IndexScanIndexResult
            {
                DatabaseName = idx.DatabaseName,
                SchemaName = idx.SchemaName,
                TableName = idx.TableName,
                IndexName = idx.IndexName,
                IndexType = idx.IndexType,
                IsUnique = idx.IsUnique,
                IsPrimaryKey = idx.IsPrimaryKey,
                IsDisabled = idx.IsDisabled,
                PageCount = idx.PageCount,
                IndexSizeMB = idx.IndexSizeMB,
                UserSeeks = idx.UsageStats?.UserSeeks,
                UserScans = idx.UsageStats?.UserScans,
                UserLookups = idx.UsageStats?.UserLookups,
                UserUpdates = idx.UsageStats?.UserUpdates
            });
        }

        // Stored on the run so readers know the start of the window the usage counters cover.
        run.UsageStatsSince = diag.UsageStatsSince;
        ScoreResults(run, IndexScanType.Unused);
        run.ItemCount = indexes.Count;
        run.DatabasesScanned = diag.DatabasesScanned;
    }

    private async Task ScanDuplicateAsync(SqlServerInstance server, IndexScanRun run, CancellationToken ct)
    {
        // Duplicate rows carry key and included column text instead of usage counters, since those
        // are what identify the overlap.
        var diag = await _indexService.GetDuplicateIndexesWithDiagnosticsAsync(server.ConnectionString, null);
        var duplicates = diag.Indexes;
        run.DatabasesSkipped = diag.SkippedDatabases.Count;

        foreach (var skip in diag.SkippedDatabases)
        {
            run.Skips.Add(new IndexScanSkip
            {
                DatabaseName = skip.DatabaseName,
                Reason = skip.Reason,
                ElapsedMs = skip.ElapsedMs
            });
        }

        foreach (var idx in duplicates)
        {
            run.Results.Add(new IndexScanIndexResult
            {
                DatabaseName = idx.DatabaseName,
                SchemaName = idx.SchemaName,
                TableName = idx.TableName,
                IndexName = idx.IndexName,
                IndexType = idx.IndexType,
                IsUnique = idx.IsUnique,
                IsPrimaryKey = idx.IsPrimaryKey,
                IsDisabled = idx.IsDisabled,
                IndexSizeMB = idx.IndexSizeMB,
                KeyColumns = idx.KeyColumnsText,
                IncludedColumns = idx.IncludedColumnsText
            });
        }

        ScoreResults(run, IndexScanType.Duplicate);
        run.ItemCount = duplicates.Count;
        run.DatabasesScanned = diag.DatabasesScanned;
    }

    /// <summary>
    /// ImpactScore must be set before Priority, which is derived from it; a null score is treated
    /// as 0 when prioritising.
    /// </summary>
    private static void ScoreResults(IndexScanRun run, IndexScanType scanType)
    {
        foreach (var row in run.Results)
        {
            row.ImpactScore = IndexImpactScorer.Score(scanType, row);
            row.Priority = IndexImpactScorer.Prioritize(scanType, row.ImpactScore.GetValueOrDefault());
        }
    }

    // ---- read side ----------------------------------------------------------

    public Task<IndexScanRun?> GetLatestCompletedRunAsync(string serverId, IndexScanType scanType, CancellationToken ct = default)
    {
        // Running and Failed runs are ignored, so a newer failed scan leaves the previous
        // completed results visible. Skips are loaded with the run, but Results are not, because
        // rows are fetched separately with filtering and paging.
        return _db.IndexScanRuns.AsNoTracking()
            .Include(r => r.Skips)
            .Where(r => r.ServerId == serverId && r.ScanType == scanType &&
                        (r.Status == IndexScanStatus.Succeeded || r.Status == IndexScanStatus.Partial))
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Returns the newest Running row for the server and type, or null, without loading any related
    /// rows.
    /// </summary>
    public Task<IndexScanRun?> GetRunningRunAsync(string serverId, IndexScanType scanType, CancellationToken ct = default)
    {
        return _db.IndexScanRuns.AsNoTracking()
            .Where(r => r.ServerId == serverId && r.ScanType == scanType && r.Status == IndexScanStatus.Running)
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<(List<IndexScanIndexResult> Results, int TotalCount, IndexScanRun? LatestRun)> GetLatestResultsPagedAsync(
        string serverId, IndexScanType scanType, int pageSize, int currentPage,
        string? databaseFilter, List<string>? selectedDatabases, double minFragmentation, CancellationToken ct = default)
    {
        // With no completed run the caller gets an empty list, a count of 0 and a null run instead
        // of an exception.
        var run = await GetLatestCompletedRunAsync(serverId, scanType, ct);
        if (run == null)
            return (new List<IndexScanIndexResult>(), 0, null);

        var query = BuildResultQuery(run.Id, scanType, databaseFilter, selectedDatabases, minFragmentation);
        // The count is taken before paging so the caller can size a pager from the full filtered
        // total.
        var totalCount = await query.CountAsync(ct);
        // currentPage is 1-based: pageSize 50 and page 3 skip 100 rows and take the next 50.
        var items = await query.Skip((currentPage - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return (items, totalCount, run);
    }

    public Task<List<IndexScanIndexResult>> GetTopResultsForRunAsync(Guid runId, IndexScanType scanType, int take,
        string? databaseFilter, List<string>? selectedDatabases, double minFragmentation, CancellationToken ct = default)
    {
        // Uses the same filters and ordering as the paged view, so the first take rows are the
        // highest-priority ones.
        return BuildResultQuery(runId, scanType, databaseFilter, selectedDatabases, minFragmentation)
            .Take(take)
            .ToListAsync(ct);
    }

    /// <summary>
    /// All filters are combined with AND: selectedDatabases must match exactly, databaseFilter
    /// matches as a substring, and an empty list or empty filter means no restriction.
    /// </summary>
    private IQueryable<IndexScanIndexResult> BuildResultQuery(Guid runId, IndexScanType scanType,
        string? databaseFilter, List<string>? selectedDatabases, double minFragmentation)
    {
        var query = _db.IndexScanIndexResults.AsNoTracking().Where(r => r.ScanRunId == runId);

        if (selectedDatabases != null && selectedDatabases.Any())
            query = query.Where(r => selectedDatabases.Contains(r.DatabaseName));
        if (!string.IsNullOrEmpty(databaseFilter))
            query = query.Where(r => r.DatabaseName.Contains(databaseFilter));
        // The fragmentation threshold applies only to Fragmented scans; a value of 0 or below
        // disables it.
        if (scanType == IndexScanType.Fragmented && minFragmentation > 0)
            query = query.Where(r => r.FragmentationPercent >= minFragmentation);

        return query.OrderByDescending(r => r.Priority).ThenByDescending(r => r.ImpactScore);
    }

    /// <summary>
    /// Merges the newest completed run of each requested type into one ranked list, so rows from
    /// different scan types compete on Priority and ImpactScore.
    /// </summary>
    public async Task<IndexWorklistPage> GetWorklistPagedAsync(string serverId, IReadOnlyCollection<IndexScanType> scanTypes,
        int pageSize, int currentPage, string? databaseFilter, List<string>? selectedDatabases, double minFragmentation,
        CancellationToken ct = default)
    {
        var page = new IndexWorklistPage();

        // Latest completed run for each requested type (a type that has never been scanned is simply skipped).
        foreach (var scanType in scanTypes)
        {
            var run = await GetLatestCompletedRunAsync(serverId, scanType, ct);
            if (run != null)
                page.Runs[scanType] = run;
        }

        if (page.Runs.Count == 0)
            return page;

        // Each run has a single ScanType, so run Ids map one-to-one to types and are used to label
        // every returned row.
        var runIdToType = page.Runs.ToDictionary(kv => kv.Value.Id, kv => kv.Key);
        var runIds = runIdToType.Keys.ToList();

        var query = _db.IndexScanIndexResults.AsNoTracking().Where(r => runIds.Contains(r.ScanRunId));

        if (selectedDatabases != null && selectedDatabases.Any())
            query = query.Where(r => selectedDatabases.Contains(r.DatabaseName));
        if (!string.IsNullOrEmpty(databaseFilter))
            query = query.Where(r => r.DatabaseName.Contains(databaseFilter));
        // Unlike BuildResultQuery, this threshold spans all types but keeps rows with no
        // fragmentation value, so it only trims rows that carry one.
        if (minFragmentation > 0)
            query = query.Where(r => r.FragmentationPercent == null || r.FragmentationPercent >= minFragmentation);

        page.TotalCount = await query.CountAsync(ct);

        var rows = await query
            .OrderByDescending(r => r.Priority).ThenByDescending(r => r.ImpactScore)
            .Skip((currentPage - 1) * pageSize).Take(pageSize)
            .ToListAsync(ct);

        // Every row comes from one of the runs in runIds, so the dictionary lookup always finds
        // its type.
        page.Items = rows.Select(r => new IndexWorklistItem { Row = r, ScanType = runIdToType[r.ScanRunId] }).ToList();
        return page;
    }

    public async Task<List<(IndexScanIndexResult Row, IndexScanType ScanType)>> GetResultsByIdAsync(
        string serverId, IReadOnlyCollection<long> ids, CancellationToken ct = default)
    {
        // An empty id list returns at once without querying.
        if (ids.Count == 0)
            return new List<(IndexScanIndexResult, IndexScanType)>();

        // Joining to the runs restricts results to the given server, so ids belonging to another
        // server or not found are dropped silently; the output follows database order, not the
        // order of ids.
        var joined = await _db.IndexScanIndexResults.AsNoTracking()
            .Join(_db.IndexScanRuns.AsNoTracking(),
                result => result.ScanRunId,
                run => run.Id,
                (result, run) => new { result, run })
            .Where(x => ids.Contains(x.result.Id) && x.run.ServerId == serverId)
            .Select(x => new { x.result, x.run.ScanType })
            .ToListAsync(ct);

        return joined.Select(r => (r.result, r.ScanType)).ToList();
    }

    public async Task<List<string>> GetScannedDatabasesAsync(string serverId, CancellationToken ct = default)
    {
        // Distinct database names across the latest completed run of each view type.
        var runIds = new List<Guid>();
        // Each type is looked up the same way GetLatestCompletedRunAsync does, but only the run Id
        // is selected, so no Skips are loaded.
        foreach (var scanType in new[] { IndexScanType.Fragmented, IndexScanType.Unused, IndexScanType.Duplicate, IndexScanType.Missing })
        {
            var runId = await _db.IndexScanRuns.AsNoTracking()
                .Where(r => r.ServerId == serverId && r.ScanType == scanType &&
                            (r.Status == IndexScanStatus.Succeeded || r.Status == IndexScanStatus.Partial))
                .OrderByDescending(r => r.StartedAt)
                .Select(r => (Guid?)r.Id)
                .FirstOrDefaultAsync(ct);
            if (runId.HasValue)
                runIds.Add(runId.Value);
        }

        if (runIds.Count == 0)
            return new List<string>();

        // Database names are deduplicated and sorted across all found runs, so a database present
        // in several scan types appears once.
        return await _db.IndexScanIndexResults.AsNoTracking()
            .Where(r => runIds.Contains(r.ScanRunId))
            .Select(r => r.DatabaseName)
            .Distinct()
            .OrderBy(n => n)
            .ToListAsync(ct);
    }

    public Task<List<IndexScanRun>> GetRunHistoryAsync(string serverId, IndexScanType scanType, int days, CancellationToken ct = default)
    {
        // All statuses are included; days 7 returns runs started in the last 7 days in UTC, while
        // days 0 sets the cutoff to now and so excludes earlier runs.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        return _db.IndexScanRuns.AsNoTracking()
            .Where(r => r.ServerId == serverId && r.ScanType == scanType && r.StartedAt >= cutoff)
            .OrderByDescending(r => r.StartedAt)
            .ToListAsync(ct);
    }
}
