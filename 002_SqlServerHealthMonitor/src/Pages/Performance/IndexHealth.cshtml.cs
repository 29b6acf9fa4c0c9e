/*
 * Serves an index-health page for one chosen SQL Server. The initial GET fills the server and
 * database pickers. The fragmented, unused, duplicate, worklist and history handlers answer as
 * JSON from stored scan results, while the summary, maintenance and CSV export handlers call the
 * monitoring service with the server's connection string. LoadServerListAsync fills
 * AvailableServers, and ResolveServerAsync reuses that list within the same request; most handlers
 * resolve the posted server id against the configured servers before reading anything. The
 * scan-now and maintenance posts check for the Admin role before doing any work.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Performance;

public class IndexHealthModel : PageModel
{
    /// <summary>
    /// Called with a server's connection string: summary counters, the live index lists behind the
    /// CSV export, and the single maintenance command.
    /// </summary>
    private readonly IIndexMonitoringService _indexService;
    /// <summary>
    /// Called with a server id rather than a connection string: reads stored scan runs and their
    /// rows, reports a scan in progress, and starts new scans.
    /// </summary>
    private readonly IIndexScanService _scanService;
    private readonly IMultiServerService _multiServerService;
    /// <summary>
    /// Gets one entry per generated script, manual scan and maintenance command, each with a
    /// success flag.
    /// </summary>
    private readonly IAuditLogger _audit;
    private readonly ILogger<IndexHealthModel> _logger;

    /// <summary>
    /// Picks the CSV layout in OnPostExportReportAsync: "unused" and "duplicates" have their own
    /// layouts, and any other value, including the default "worklist", gives the fragmented layout.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string ViewType { get; set; } = "worklist";

    // Shared table state bound to controls in the view. The load handlers take
    // their parameters straight from the query string (column filters included),
    // so these only need the list-level controls plus the paging readouts.
    [BindProperty(SupportsGet = true)]
    public int PageSize { get; set; } = 20;

    [BindProperty(SupportsGet = true)]
    public int CurrentPage { get; set; } = 1;

    /// <summary>
    /// Read only by the export's fragmented branch; the JSON handlers take their own
    /// minFragmentation argument.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public double MinFragmentation { get; set; } = 10;

    /// <summary>
    /// When it arrives empty, OnGetAsync fills it with every available database, so a first visit
    /// starts with all of them ticked.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public List<string> SelectedDatabases { get; set; } = new List<string>();

    // Server selection
    public List<string> AvailableDatabases { get; set; } = new List<string>();
    /// <summary>
    /// Filled by LoadServerListAsync; while it is non-empty, ResolveServerAsync uses it instead of
    /// fetching the server list a second time.
    /// </summary>
    public List<SqlServerInstance> AvailableServers { get; set; } = new List<SqlServerInstance>();
    public SelectList ServerSelectList { get; set; } = new SelectList(new List<SelectListItem>());
    [BindProperty(SupportsGet = true)]
    public string SelectedServerId { get; set; }

    [BindProperty(SupportsGet = true)]
    public string DatabaseFilter { get; set; }

    /// <summary>
    /// Set only by the export handler, just before it falls back to rendering the page.
    /// </summary>
    public string ErrorMessage { get; set; }

    public IndexHealthModel(IIndexMonitoringService indexService, IIndexScanService scanService, IMultiServerService multiServerService, IAuditLogger audit, ILogger<IndexHealthModel> logger)
    {
        _indexService = indexService;
        _scanService = scanService;
        _multiServerService = multiServerService;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// LoadServerListAsync must run first, because the fallback below looks the server up in
    /// AvailableServers. With no server chosen, both database lists are left as they were bound.
    /// </summary>
    public async Task OnGetAsync()
    {
        await LoadServerListAsync();
        if (!string.IsNullOrEmpty(SelectedServerId))
        {
            // Populate the database picker from what the scans actually covered, so it can
            // never drift out of step with them. Falls back to a live listing when the
            // server has no completed scan yet.
            AvailableDatabases = await _scanService.GetScannedDatabasesAsync(SelectedServerId);
            if (AvailableDatabases.Count == 0)
            {
                // An id missing from the configured list finds no server here, and the database
                // picker then stays empty.
                var server = AvailableServers.FirstOrDefault(s => s.Id == SelectedServerId);
                if (server != null)
                {
                    AvailableDatabases = await GetAvailableDatabasesAsync(server.ConnectionString);
                }
            }

            // Select all available databases by default
            if (SelectedDatabases == null || SelectedDatabases.Count == 0)
            {
                if (AvailableDatabases != null && AvailableDatabases.Any())
                {
                    // ToList gives SelectedDatabases a list of its own, so the two properties do
                    // not share one instance.
                    SelectedDatabases = AvailableDatabases.ToList();
                }
            }
        }
    }

    // Lightweight counters for the KPI cards — a single cached query, no per-table data.
    public async Task<IActionResult> OnGetSummaryAsync(string selectedServerId)
    {
        try
        {
            // An unknown or empty id returns a JSON object with an error field, not an error
            // status code, so callers tell failure apart by that field.
            var server = await ResolveServerAsync(selectedServerId);
            if (server == null)
            {
                return new JsonResult(new { error = "Server not found" });
            }

            var summary = await _indexService.GetIndexHealthSummaryAsync(server.ConnectionString);
            return new JsonResult(new
            {
                totalIndexes = summary.TotalIndexes,
                fragmentedIndexes = summary.FragmentedIndexes,
                unusedIndexes = summary.UnusedIndexes,
                missingIndexes = summary.MissingIndexes,
                avgFragmentation = summary.AvgFragmentation,
                healthScore = summary.OverallHealthScore
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading index summary");
            // The exception text goes back to the browser as well as to the log.
            return new JsonResult(new { error = ex.Message });
        }
    }

    // Reads back the freshest completed scan. Nothing is computed here — the scan job
    // wrote these rows — so the request returns quickly no matter how large the host is.
    public Task<IActionResult> OnGetFragmentedAsync(string selectedServerId,
        double minFragmentation = 10, string? databaseFilter = null, List<string>? selectedDatabases = null, int pageSize = 20, int currentPage = 1)
    {
        // Only the fragmented view forwards a threshold; the unused and duplicate handlers below
        // pass 0, which lets every row through that filter.
        return LoadScanResultsAsync(selectedServerId, IndexScanType.Fragmented, minFragmentation,
            databaseFilter, selectedDatabases, pageSize, currentPage);
    }

    public Task<IActionResult> OnGetUnusedAsync(string selectedServerId,
        string? databaseFilter = null, List<string>? selectedDatabases = null, int pageSize = 20, int currentPage = 1)
    {
        return LoadScanResultsAsync(selectedServerId, IndexScanType.Unused, 0,
            databaseFilter, selectedDatabases, pageSize, currentPage);
    }

    public Task<IActionResult> OnGetDuplicatesAsync(string selectedServerId,
        string? databaseFilter = null, List<string>? selectedDatabases = null, int pageSize = 20, int currentPage = 1)
    {
        return LoadScanResultsAsync(selectedServerId, IndexScanType.Duplicate, 0,
            databaseFilter, selectedDatabases, pageSize, currentPage);
    }

    /// <summary>
    /// Shared by the three per-type table handlers: it resolves the server, reads one page of the
    /// newest completed run plus any scan in progress, and shapes the rows into the columns for
    /// that type. Recommendations are added only for the fragmented type's first page. Any
    /// exception becomes a JSON error object.
    /// </summary>
    private async Task<IActionResult> LoadScanResultsAsync(string selectedServerId,
        IndexScanType scanType, double minFragmentation, string? databaseFilter,
        List<string>? selectedDatabases, int pageSize, int currentPage)
    {
        try
        {
            var server = await ResolveServerAsync(selectedServerId);
            if (server == null)
            {
                return new JsonResult(new { error = "Server not found" });
            }

            // The returned run describes the completed scan the page came from; a null run is
            // taken to mean no scan has completed for this server and type.
            var (items, totalCount, run) = await _scanService.GetLatestResultsPagedAsync(
                selectedServerId, scanType, pageSize, currentPage,
                databaseFilter, selectedDatabases, minFragmentation);
            // Checked separately, so a scan in progress can be reported while the rows of the
            // older completed run are still shown.
            var running = await _scanService.GetRunningRunAsync(selectedServerId, scanType);

            // With no completed run, status is "running" if a scan is under way and "never"
            // otherwise, and paging falls back to a single empty page.
            if (run == null)
            {
                // No completed scan yet for this server.
                return new JsonResult(new
                {
                    data = Array.Empty<object>(),
                    totalCount = 0,
                    totalPages = 1,
                    currentPage = 1,
                    pageSize,
                    status = running != null ? "running" : "never",
                    runningStartedAt = running?.StartedAt
                });
            }

            // Rounds up and never drops below 1: 41 rows at 20 per page gives ceil(2.05) = 3
            // pages, and 0 rows gives 1.
            var totalPages = Math.Max(1, (int)Math.Ceiling(totalCount / (double)pageSize));

            // Shape the page explicitly rather than letting Json() serialise the
            // entity as-is — the view's columns line up with this shape, not with
            // whatever travels best across the wire.
            List<object> paged;
            switch (scanType)
            {
                case IndexScanType.Fragmented:
                    // When IndexSizeMB is missing, the size is worked out from 8 KB pages: 12,800
                    // pages times 8 divided by 1024 gives 100 MB.
                    paged = items.Select(i => new
                    {
                        databaseName = i.DatabaseName,
                        schemaName = i.SchemaName,
                        tableName = i.TableName,
                        indexName = i.IndexName,
                        fragmentationPercent = i.FragmentationPercent ?? 0.0,
                        pageCount = i.PageCount ?? 0L,
                        rowCount = i.RowCount ?? 0L,
                        indexSizeMB = i.IndexSizeMB ?? ((i.PageCount ?? 0L) * 8.0 / 1024.0),
                        impactScore = i.ImpactScore,
                        action = MaintenanceRecommendation(i.FragmentationPercent ?? 0.0)
                    }).Cast<object>().ToList();
                    break;
                case IndexScanType.Unused:
                    paged = items.Select(i => new
                    {
                        databaseName = i.DatabaseName,
                        schemaName = i.SchemaName,
                        tableName = i.TableName,
                        indexName = i.IndexName,
                        indexSizeMB = i.IndexSizeMB ?? 0.0,
                        pageCount = i.PageCount ?? 0L,
                        impactScore = i.ImpactScore,
                        userSeeks = i.UserSeeks ?? 0L,
                        userScans = i.UserScans ?? 0L,
                        userLookups = i.UserLookups ?? 0L,
                        userUpdates = i.UserUpdates ?? 0L
                    }).Cast<object>().ToList();
                    break;
                case IndexScanType.Duplicate:
                    paged = items.Select(i => new
                    {
                        databaseName = i.DatabaseName,
                        schemaName = i.SchemaName,
                        tableName = i.TableName,
                        indexName = i.IndexName,
                        keyColumns = i.KeyColumns,
                        includedColumns = i.IncludedColumns,
                        indexSizeMB = i.IndexSizeMB ?? 0.0,
                        impactScore = i.ImpactScore
                    }).Cast<object>().ToList();
                    break;
                default:
                    // Any other scan type, such as Missing, yields an empty data array here, while
                    // totalCount still comes from the query.
                    paged = new List<object>();
                    break;
            }

            // Top 20 from the same run for the recommendations panel, on the first page only.
            object recommendations = null;
            // currentPage below 1 also counts as the first page.
            if (scanType == IndexScanType.Fragmented && currentPage <= 1)
            {
                // Scoped to run.Id and given the same filters, so the panel ranks rows from the
                // run the table shows.
                var top = await _scanService.GetTopResultsForRunAsync(
                    run.Id, scanType, 20, databaseFilter, selectedDatabases, minFragmentation);
                recommendations = top.Select(i => new
                {
                    tableName = i.TableName,
                    databaseName = i.DatabaseName,
                    fragmentation = i.FragmentationPercent ?? 0.0,
                    pageCount = i.PageCount ?? 0L,
                    sizeMB = i.IndexSizeMB ?? 0.0,
                    impactScore = i.ImpactScore
                }).ToList();
            }

            // A scan in progress overrides the stored run's status. Trustworthiness is judged
            // against the current UTC time, and staleAfterDays is a fixed 7 sent for the view to
            // use.
            return new JsonResult(new
            {
                data = paged,
                recommendations,
                totalCount,
                totalPages,
                currentPage,
                pageSize,
                status = running != null ? "running" : run.Status.ToString().ToLowerInvariant(),
                scannedAt = run.StartedAt,
                completedAt = run.CompletedAt,
                triggeredManually = run.TriggeredManually,
                averageFragmentation = run.AverageFragmentation,
                databasesScanned = run.DatabasesScanned,
                usageStatsSince = run.UsageStatsSince,
                usageStatsTrustworthy = IndexImpactScorer.UsageStatsAreTrustworthy(run.UsageStatsSince, DateTime.UtcNow),
                staleAfterDays = 7,
                skippedDatabases = run.Skips.Select(s => new
                {
                    databaseName = s.DatabaseName,
                    reason = s.Reason,
                    elapsedMs = s.ElapsedMs
                })
            });
        }
        catch (Exception ex)
        {
            // The scan type is logged as a structured property, so failures can be grouped by
            // type.
            _logger.LogError(ex, "Error loading {ScanType} index scan results", scanType);
            return new JsonResult(new { error = ex.Message });
        }
    }

    // The latest completed rows from all four scans combined, one table, one export.
    //   types        optional comma-separated scan types; defaults to all four
    public async Task<IActionResult> OnGetWorklistAsync(string selectedServerId,
        string? types = null, double minFragmentation = 0, string? databaseFilter = null,
        List<string>? selectedDatabases = null, int pageSize = 25, int currentPage = 1)
    {
        try
        {
            var server = await ResolveServerAsync(selectedServerId);
            if (server == null)
                return new JsonResult(new { error = "Server not found" });

            // A null, blank or wholly unparseable types string widens to every IndexScanType
            // member.
            var typeList = ParseTypes(types);

            // Each returned item pairs a stored row with its scan type, and Runs maps each scan
            // type to the run its rows came from.
            var page = await _scanService.GetWorklistPagedAsync(
                selectedServerId, typeList, pageSize, currentPage,
                databaseFilter, selectedDatabases, minFragmentation);

            // rowId is what the page posts back to OnPostGenerateScriptAsync. A missing priority
            // shows as Low, and the action comes from the scan type plus fragmentation, not from
            // stored text.
            var data = page.Items.Select(i => new
            {
                rowId = i.Row.Id,
                type = i.ScanType.ToString().ToLowerInvariant(),
                priority = (i.Row.Priority ?? IndexActionPriority.Low).ToString(),
                action = IndexImpactScorer.RecommendedAction(i.ScanType, i.Row.FragmentationPercent).ToString(),
                databaseName = i.Row.DatabaseName,
                schemaName = i.Row.SchemaName,
                tableName = i.Row.TableName,
                indexName = i.Row.IndexName,
                impactScore = i.Row.ImpactScore,

                // missing-index rows rank by expected-cost score, not by megabytes
                impactUnit = i.ScanType == IndexScanType.Missing ? "score" : "mb",
                fragmentation = i.Row.FragmentationPercent,
                sizeMB = i.Row.IndexSizeMB,
                userUpdates = i.Row.UserUpdates,
                keyColumns = i.Row.KeyColumns,
                includedColumns = i.Row.IncludedColumns
            }).ToList();

            // Per-type headers: counts + freshness for the summary row above the table.
            var headers = Enum.GetValues<IndexScanType>().Select(t =>
            {
                // For a type with no run, TryGetValue leaves run null, so that header reports zero
                // databases, no dates and the status "never".
                page.Runs.TryGetValue(t, out var run);
                return new
                {
                    type = t.ToString().ToLowerInvariant(),
                    databasesScanned = run?.DatabasesScanned ?? 0,
                    databasesSkipped = run?.DatabasesSkipped ?? 0,
                    completedAt = run?.CompletedAt,
                    status = run?.Status.ToString().ToLowerInvariant() ?? "never",
                    usageStatsSince = run?.UsageStatsSince,
                    usageStatsTrustworthy = IndexImpactScorer.UsageStatsAreTrustworthy(run?.UsageStatsSince, DateTime.UtcNow)
                };
            }).ToList();

            // Same rounding as the per-type tables: 26 rows at the default 25 per page gives 2
            // pages.
            var totalPages = Math.Max(1, (int)Math.Ceiling(page.TotalCount / (double)pageSize));

            // Skips from all runs are merged per database and reason. If two runs both skipped
            // database A for a timeout, at 900 ms and 1,400 ms, one entry is sent, carrying 1,400
            // ms.
            return new JsonResult(new
            {
                data,
                headers,
                totalCount = page.TotalCount,
                totalPages,
                currentPage,
                pageSize,
                skippedDatabases = page.Runs.Values
                    .SelectMany(r => r.Skips)
                    .GroupBy(s => new { s.DatabaseName, s.Reason })
                    .Select(g => new
                    {
                        databaseName = g.Key.DatabaseName,
                        reason = g.Key.Reason,
                        elapsedMs = g.Max(x => x.ElapsedMs)
                    })
                    .ToList()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading the index action list");
            return new JsonResult(new { error = ex.Message });
        }
    }

    // Build a T-SQL maintenance script for the ticked rows. Packs them into one
    // batch, so the count is bounded — see IndexMaintenanceScriptBuilder.
    public async Task<IActionResult> OnPostGenerateScriptAsync([FromBody] GenerateScriptRequest request)
    {
        try
        {
            // Checked before the lookup, so a missing body or server id never reaches the store.
            if (request == null || string.IsNullOrEmpty(request.SelectedServerId))
                return new JsonResult(new { error = "Missing parameters" });

            var server = await ResolveServerAsync(request.SelectedServerId);
            if (server == null)
                return new JsonResult(new { error = "Server not found" });

            // Duplicates are removed before the 2,000 cap. For example, 2,500 ids holding 600
            // repeats leave 1,900 distinct ids, and all of them are kept.
            var ids = (request.Ids ?? Array.Empty<long>()).Distinct().Take(2000).ToList();
            // Only ids are taken from the request; every other value in the script comes from the
            // stored rows returned here, each tagged with its scan type.
            var rows = await _scanService.GetResultsByIdAsync(request.SelectedServerId, ids);

            // A blank schema name becomes "dbo", so the script never names an object with an empty
            // schema.
            var items = rows.Select(r => new IndexScriptItem
            {
                ScanType = r.ScanType,
                DatabaseName = r.Row.DatabaseName,
                SchemaName = string.IsNullOrWhiteSpace(r.Row.SchemaName) ? "dbo" : r.Row.SchemaName,
                TableName = r.Row.TableName,
                IndexName = r.Row.IndexName,
                FragmentationPercent = r.Row.FragmentationPercent,
                ImpactScore = r.Row.ImpactScore,
                IndexSizeMB = r.Row.IndexSizeMB,
                KeyColumns = r.Row.KeyColumns,
                IncludedColumns = r.Row.IncludedColumns
            }).ToList();

            // The script is stamped with the server's display name and the current UTC time.
            var script = IndexMaintenanceScriptBuilder.Build(items, server.Name, DateTime.UtcNow);

            // The logged count is the number of rows found, which can be lower than the number of
            // ids sent.
            await _audit.LogAsync("IndexMaintenanceScriptGenerated", server.Name,
                $"{items.Count} statement(s) requested", true);

            return new JsonResult(new { script, count = items.Count });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating the index maintenance script");
            return new JsonResult(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Splits on commas, trims entries, parses without regard to case and drops unknown names and
    /// repeats. For example, "fragmented, Unused,bogus,unused" gives [Fragmented, Unused].
    /// </summary>
    private static List<IndexScanType> ParseTypes(string? types)
    {
        if (string.IsNullOrWhiteSpace(types))
            return Enum.GetValues<IndexScanType>().ToList();

        var parsed = types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => Enum.TryParse<IndexScanType>(t, true, out var v) ? (IndexScanType?)v : null)
            .Where(t => t.HasValue)
            .Select(t => t!.Value)
            .Distinct()
            .ToList();

        // If nothing parses, as with "bogus" alone, the result is every type rather than an empty
        // filter.
        return parsed.Count > 0 ? parsed : Enum.GetValues<IndexScanType>().ToList();
    }

    // History of index-scan runs for the current server and view: when each ran, how
    // many databases skipped, average fragmentation, and whether it ended Partial.
    //   days = 30  how far back to read
    public async Task<IActionResult> OnGetRunHistoryAsync(string selectedServerId, string viewType, int days = 30)
    {
        try
        {
            // Unlike the other handlers, this one sends the server id straight to the store
            // without resolving it.
            var scanType = ParseViewType(viewType);

            var runs = await _scanService.GetRunHistoryAsync(selectedServerId, scanType, days);

            // Only Succeeded and Partial runs are kept, oldest first. A run without a completion
            // time is plotted at its start time.
            var data = runs
                .Where(r => r.Status == IndexScanStatus.Succeeded || r.Status == IndexScanStatus.Partial)
                .OrderBy(r => r.StartedAt)
                .Select(r => new
                {
                    scannedAt = r.CompletedAt ?? r.StartedAt,
                    itemCount = r.ItemCount,
                    databasesSkipped = r.DatabasesSkipped,
                    averageFragmentation = r.AverageFragmentation,
                    isPartial = r.Status == IndexScanStatus.Partial
                })
                .ToList();

            return new JsonResult(new { data });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading index scan run history");
            return new JsonResult(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Matching ignores case: "Duplicate" and "duplicates" both map to Duplicate, while null,
    /// "worklist" or anything unknown maps to Fragmented.
    /// </summary>
    private static IndexScanType ParseViewType(string viewType) => (viewType ?? string.Empty).ToLowerInvariant() switch
    {
        "unused" => IndexScanType.Unused,
        "duplicates" or "duplicate" => IndexScanType.Duplicate,
        _ => IndexScanType.Fragmented
    };

    // Kick off a scan now rather than waiting for the schedule. Refuses when a scan
    // of the same type is already running for this server.
    public async Task<IActionResult> OnPostScanNowAsync([FromBody] ScanNowRequest request)
    {
        // The role check comes first, so a user without Admin learns nothing about whether the
        // server or scan type exists.
        if (!User.IsInRole("Admin"))
            return new JsonResult(new { success = false, error = "Administrator role required." });

        if (request == null || string.IsNullOrEmpty(request.SelectedServerId))
            return new JsonResult(new { success = false, error = "Missing parameters" });

        // Parsing ignores case, so "unused" and "Unused" both pick the Unused scan.
        if (!Enum.TryParse<IndexScanType>(request.ScanType, true, out var scanType))
            return new JsonResult(new { success = false, error = "Invalid scan type" });

        var server = await ResolveServerAsync(request.SelectedServerId);
        if (server == null)
            return new JsonResult(new { success = false, error = "Server not found" });

        // The already-running check happens before starting, and the reply carries the start time
        // of the scan in progress.
        var running = await _scanService.GetRunningRunAsync(request.SelectedServerId, scanType);
        if (running != null)
        {
            return new JsonResult(new
            {
                success = false,
                error = $"A {scanType} scan is already running for this server (started {running.StartedAt:HH:mm:ss} UTC).",
                startedAt = running.StartedAt
            });
        }

        try
        {
            // The scan is awaited inside the request, so the reply is sent only after RunScanAsync
            // returns.
            var run = await _scanService.RunScanAsync(request.SelectedServerId, scanType, triggeredManually: true);
            // In the audit, the run counts as successful when it Succeeded or ended Partial.
            await _audit.LogAsync("IndexScanManualTrigger", $"{server.Name}/{scanType}",
                $"Status={run.Status}, ItemCount={run.ItemCount}, Skipped={run.DatabasesSkipped}",
                run.Status == IndexScanStatus.Succeeded || run.Status == IndexScanStatus.Partial);

            // Here success = true only means the call returned; the run's own outcome is in
            // status, and error carries its ErrorMessage.
            return new JsonResult(new
            {
                success = true,
                status = run.Status.ToString().ToLowerInvariant(),
                itemCount = run.ItemCount,
                databasesSkipped = run.DatabasesSkipped,
                startedAt = run.StartedAt,
                completedAt = run.CompletedAt,
                error = run.ErrorMessage
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manual index scan failed: {ServerName} {ScanType}", server.Name, scanType);
            return new JsonResult(new { success = false, error = ex.Message });
        }
    }

    // Executes the maintenance a row's Action button asks for.
    public async Task<IActionResult> OnPostMaintenanceAsync([FromBody] MaintenanceRequest request)
    {
        // The role check sits outside the try, so it runs before any body validation or server
        // lookup.
        if (!User.IsInRole("Admin"))
            return new JsonResult(new { success = false, error = "Administrator role required." });

        try
        {
            if (request == null || string.IsNullOrEmpty(request.SelectedServerId))
                return new JsonResult(new { success = false, error = "Missing parameters" });

            var server = await ResolveServerAsync(request.SelectedServerId);
            if (server == null)
                return new JsonResult(new { success = false, error = "Server not found" });

            // The maintenance type and object names from the request go to the monitoring service
            // as sent; this handler only checks that the server id resolves.
            var success = await _indexService.ExecuteIndexMaintenanceAsync(
                server.ConnectionString,
                request.DatabaseName, request.SchemaName, request.TableName,
                request.IndexName, request.MaintenanceType);

            // Audited whether or not it succeeded, with the full four-part object name as the
            // target.
            await _audit.LogAsync("IndexMaintenance",
                $"{request.DatabaseName}.{request.SchemaName}.{request.TableName}.{request.IndexName}",
                "Server=" + server.Name + ", Type=" + request.MaintenanceType,
                success);

            // The message travels in the error field in both outcomes, with wording chosen by
            // success.
            return new JsonResult(new
            {
                success,
                error = success
                    ? $"{request.MaintenanceType} on {request.IndexName} executed."
                    : "Maintenance failed — see server log."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing index maintenance");
            return new JsonResult(new { success = false, error = ex.Message });
        }
    }

    public async Task<IActionResult> OnPostExportReportAsync()
    {
        try
        {
            // Loading the list first gives Page() a filled server picker if the export has to fall
            // back, and it lets ResolveServerAsync reuse the list.
            await LoadServerListAsync();
            var server = await ResolveServerAsync(SelectedServerId ?? string.Empty);

            if (server == null)
            {
                ErrorMessage = "Select a server first.";
                return Page();
            }

            var csv = new System.Text.StringBuilder();

            // Only the exact lowercase "unused" or "duplicates" picks these branches; unlike
            // ParseViewType, "duplicate" falls through to the fragmented export.
            if (ViewType == "unused")
            {
                csv.AppendLine("Database,Schema,Table,Index Name,Size MB,Page Count,User Seeks,User Scans,User Lookups,User Updates");
                var indexes = await _indexService.GetUnusedIndexesAsync(server.ConnectionString, SelectedDatabases);
                foreach (var index in indexes)
                {
                    var stats = index.UsageStats;
                    // FormattableString.Invariant keeps '.' as the decimal mark in every culture,
                    // so sizes never add extra commas to a row. A missing usage-stats object
                    // writes zeros.
                    csv.AppendLine(FormattableString.Invariant($"{index.DatabaseName},{index.SchemaName},{index.TableName},{index.IndexName},{index.IndexSizeMB:F1},{index.PageCount},{(stats?.UserSeeks ?? 0)},{(stats?.UserScans ?? 0)},{(stats?.UserLookups ?? 0)},{(stats?.UserUpdates ?? 0)}"));
                }
            }
            else if (ViewType == "duplicates")
            {
                csv.AppendLine("Database,Schema,Table,Index Name,Key Columns,Included Columns,Size MB");
                var duplicates = await _indexService.GetDuplicateIndexesAsync(server.ConnectionString, SelectedDatabases);
                foreach (var index in duplicates)
                {
                    // The key and included column lists are quoted so that commas inside a list
                    // stay in one cell.
                    csv.AppendLine(FormattableString.Invariant($"{index.DatabaseName},{index.SchemaName},{index.TableName},{index.IndexName},\"{index.KeyColumnsText}\",\"{index.IncludedColumnsText}\",{index.IndexSizeMB:F1}"));
                }
            }
            else
            {
                csv.AppendLine("Database,Schema,Table,Index Name,Fragmentation %,Page Count,Size MB,Recommendation");
                var fragmented = await _indexService.GetFragmentedIndexesAsync(server.ConnectionString, MinFragmentation, SelectedDatabases);
                foreach (var index in fragmented)
                {
                    // PageCount * 8 is computed before the division by 1024.0, so 1,280 pages
                    // gives 10.0 MB.
                    var sizeMB = index.PageCount * 8 / 1024.0;
                    csv.AppendLine(FormattableString.Invariant($"{index.DatabaseName},{index.SchemaName},{index.TableName},{index.IndexName},{index.FragmentationPercent:F1},{index.PageCount},{sizeMB:F1},{MaintenanceRecommendation(index.FragmentationPercent)}"));
                }
            }

            // The file name carries the view and the server's local time, down to the second.
            var fileName = $"index_health_{ViewType}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            return File(System.Text.Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", fileName);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to export: " + ex.Message;
            return Page();
        }
    }

    /// <summary>
    /// Rebuilds AvailableServers and the picker on every call, with the placeholder first and one
    /// entry per configured server.
    /// </summary>
    private async Task LoadServerListAsync()
    {
        AvailableServers = await _multiServerService.GetServersAsync();
        
        // The placeholder's empty value is selected only when no server id was bound.
        var items = new List<SelectListItem>
        {
            new SelectListItem { Value = "", Text = "Select Server", Selected = string.IsNullOrEmpty(SelectedServerId) }
        };
        items.AddRange(AvailableServers.Select(s => new SelectListItem
        {
            Value = s.Id,
            Text = s.Name,
            Selected = s.Id == SelectedServerId
        }));
        // Passing SelectedServerId as the selected value keeps the bound server chosen when the
        // page renders again.
        ServerSelectList = new SelectList(items, "Value", "Text", SelectedServerId);
    }

    private async Task<SqlServerInstance> ResolveServerAsync(string serverId)
    {
        // An empty id returns null at once, and callers turn that into "Server not found".
        if (string.IsNullOrEmpty(serverId)) return null;

        // Reject server ids not in the configured estate, so this can never be
        // turned into a generic "connect and read" primitive against an arbitrary host.
        var servers = AvailableServers.Any() ? AvailableServers : await _multiServerService.GetServersAsync();
        // Ids are compared with ordinal, case-sensitive string equality.
        return servers.FirstOrDefault(s => s.Id == serverId);
    }

    // Recommended maintenance for a fragmented index. Reorganize
    // is the online, lock-light option; rebuild is stronger but blocking, so it is
    // reserved for genuinely high fragmentation.
    private static string MaintenanceRecommendation(double fragmentation)
    {
        // The boundaries are strict: 45% gives REBUILD, exactly 30% gives REORGANIZE, and exactly
        // 5% gives UPDATE STATISTICS.
        if (fragmentation > 30) return "REBUILD";
        if (fragmentation > 5) return "REORGANIZE";
        return "UPDATE STATISTICS";
    }

    /// <summary>
    /// Opens a short direct connection to list databases when a server has no scanned databases
    /// yet. Errors are logged, not thrown.
    /// </summary>
    private async Task<List<string>> GetAvailableDatabasesAsync(string connectionString)
    {
        var databases = new List<string>();
        try
        {
            using var connection = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
            await connection.OpenAsync();

            // database_id above 4 leaves out the system databases, and state 0 keeps only online
            // ones. Names are returned sorted.
            using var command = new Microsoft.Data.SqlClient.SqlCommand(@"
                    SELECT name
                    FROM sys.databases
                    WHERE database_id > 4
                      AND state = 0
                    ORDER BY name", connection);
            // Ten seconds keeps an unreachable server from stalling the first page load for long.
            command.CommandTimeout = 10;

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                databases.Add(reader.GetString(0));
            }
        }
        catch (Exception ex)
        {
            // On failure, the databases read so far are returned, often none, so OnGetAsync then
            // has nothing to preselect.
            _logger.LogError(ex, "Error loading available databases");
        }
        return databases;
    }
}
