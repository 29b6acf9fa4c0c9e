using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Performance
{
    public class QueryStoreModel : PageModel
    {
        private readonly SqlServerHealthMonitor.Services.IQueryStoreService _queryStore;
        private readonly SqlServerHealthMonitor.Services.IMultiServerService _multiServerService;
        private readonly SqlServerHealthMonitor.Services.IAuditLogger _audit;
        private readonly Microsoft.Extensions.Logging.ILogger<QueryStoreModel> _logger;

        [BindProperty(SupportsGet = true)]
        public int PageSize { get; set; } = 20;

        [BindProperty(SupportsGet = true)]
        public int CurrentPage { get; set; } = 1;

        public List<SqlServerInstance> AvailableServers { get; set; } = new();

        public SelectList ServerSelectList { get; set; } = new SelectList(new List<SelectListItem>());

        public QueryStoreModel(
            SqlServerHealthMonitor.Services.IQueryStoreService queryStore,
            SqlServerHealthMonitor.Services.IMultiServerService multiServerService,
            SqlServerHealthMonitor.Services.IAuditLogger audit,
            ILogger<QueryStoreModel> logger)
        {
            _queryStore = queryStore;
            _multiServerService = multiServerService;
            _audit = audit;
            _logger = logger;
        }

        [BindProperty(SupportsGet = true)]
        public string? SelectedServerId { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? DatabaseFilter { get; set; }

        public bool IsAdmin => User.IsInRole("Admin");

        public async Task OnGetAsync()
        {
            var allServers = await _multiServerService.GetServersAsync();
            AvailableServers = allServers
                .Where(s => s.IsEnabled)
                .OrderBy(s => s.Name)
                .ToList();

            if (string.IsNullOrEmpty(SelectedServerId))
            {
                var firstServer = AvailableServers.FirstOrDefault();
                if (firstServer != null)
                {
                    SelectedServerId = firstServer.Id;
                }
            }

            ServerSelectList = new SelectList(AvailableServers, nameof(SqlServerInstance.Id), nameof(SqlServerInstance.Name), SelectedServerId);
        }

        public async Task<IActionResult> OnGetRegressionsAsync(string selectedServerId, string? databaseFilter = null, int pageSize = 20, int currentPage = 1)
        {
            try
            {
                if (string.IsNullOrEmpty(selectedServerId))
                {
                    return new JsonResult(new { error = "No server selected" });
                }

                var running = await _queryStore.GetRunningRunAsync(selectedServerId);
                var (items, totalCount, run) = await _queryStore.GetLatestRegressionsPagedAsync(selectedServerId, pageSize, currentPage, databaseFilter);

                if (run == null)
                {
                    return new JsonResult(new
                    {
                        items = Array.Empty<object>(),
                        totalCount = 0,
                        currentPage = 1,
                        totalPages = 1,
                        pageSize,
                        status = running != null ? "running" : "never",
                        runStartedAt = running?.StartedAt
                    });
                }

                var totalPages = Math.Max(1, (int)Math.Ceiling(totalCount / (double)pageSize));

                return new JsonResult(new
                {
                    items = items.Select(r => new
                    {
                        id = r.Id,
                        databaseName = r.DatabaseName,
                        queryId = r.QueryId,
                        queryHash = r.QueryHash,
                        objectName = r.ObjectName,
                        queryTextSample = r.QueryTextSample,
                        currentPlanId = r.CurrentPlanId,
                        baselinePlanId = r.BaselinePlanId,
                        currentAvgDurationMs = Math.Round(r.CurrentAvgDurationMs, 1),
                        baselineAvgDurationMs = Math.Round(r.BaselineAvgDurationMs, 1),
                        currentAvgCpuMs = Math.Round(r.CurrentAvgCpuMs, 1),
                        baselineAvgCpuMs = Math.Round(r.BaselineAvgCpuMs, 1),
                        currentExecutions = r.CurrentExecutions,
                        baselineExecutions = r.BaselineExecutions,
                        regressionFactor = Math.Round(r.RegressionFactor, 1),
                        estimatedImpactSecondsPerHour = Math.Round(r.EstimatedImpactSecondsPerHour, 1),
                        currentFirstSeenUtc = r.CurrentFirstSeenUtc,
                        currentPlanIsForced = r.CurrentPlanIsForced,
                        forceFailureReason = r.ForceFailureReason
                    }),
                    totalCount,
                    totalPages,
                    currentPage,
                    pageSize,
                    status = running != null ? "running" : run.Status.ToString().ToLowerInvariant(),
                    collectedAt = run.StartedAt,
                    runCompletedAt = run.CompletedAt,
                    lookbackHours = run.LookbackHours,
                    triggeredManually = run.TriggeredManually,
                    databasesScanned = run.DatabasesScanned,
                    databasesSkipped = run.DatabasesSkipped,
                    error = run.ErrorMessage,
                    skipped = run.Skips
                        .GroupBy(s => s.Reason)
                        .OrderByDescending(g => g.Count())
                        .Select(g => new
                        {
                            reason = g.Key.ToString(),
                            count = g.Count(),
                            sampleDatabases = g.OrderBy(s => s.DatabaseName).Take(25).Select(s => s.DatabaseName),
                            errorDetail = g.Select(s => s.Detail).FirstOrDefault(d => !string.IsNullOrEmpty(d))
                        })
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading Query Store regressions");
                return new JsonResult(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Inventory of distinct databases across the latest regressions and skipped databases,
        /// ordered alphabetically.
        /// </summary>
        public async Task<IActionResult> OnGetDatabasesAsync(string selectedServerId)
        {
            try
            {
                var run = await _queryStore.GetLatestCompletedRunAsync(selectedServerId);
                if (run == null) return new JsonResult(Array.Empty<string>());

                // Pull up to 1000 regressions of the most recent run just to enumerate databases.
                // Items + Skips together give the inventory of that run's databases.
                var (allItems, _, _) = await _queryStore.GetLatestRegressionsPagedAsync(selectedServerId, 1000, 1, null);
                var distinct = allItems.Select(i => i.DatabaseName)
                    .Concat(run.Skips.Select(s => s.DatabaseName))
                    .Where(n => !string.IsNullOrEmpty(n) && n != "(server)")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return new JsonResult(distinct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error listing Query Store databases");
                return new JsonResult(Array.Empty<string>());
            }
        }

        public async Task<IActionResult> OnGetPlanAsync(string selectedServerId, string database, long planId)
        {
            var xml = await _queryStore.GetPlanXmlAsync(selectedServerId, database, planId);
            return new JsonResult(new { planId, xml, hasPlan = xml != null });
        }

        // ---------- Manual trigger ----------

        public class CollectNowRequest
        {
            public string SelectedServerId { get; set; } = string.Empty;
        }

        /// <summary>
        /// Admin-only manual collection trigger. Refuses concurrent runs per server.
        /// The collection happens INLINE (synchronously) so the response carries the
        /// real outcome.
        /// </summary>
        public async Task<IActionResult> OnPostCollectNowAsync([FromBody] CollectNowRequest? request)
        {
            if (!User.IsInRole("Admin"))
            {
                return new JsonResult(new { success = false, error = "Administrator role required." });
            }

            if (request == null || string.IsNullOrEmpty(request.SelectedServerId))
            {
                return new JsonResult(new { success = false, error = "Missing parameters" });
            }

            var allServers = await _multiServerService.GetServersAsync();
            var server = allServers.FirstOrDefault(s => s.Id == request.SelectedServerId);
            if (server == null)
            {
                return new JsonResult(new { success = false, error = "Server not found" });
            }

            // A collection may already be running — refuse (don't queue) so the user
            // sees immediate feedback instead of a stuck dialog.
            var running = await _queryStore.GetRunningRunAsync(request.SelectedServerId);
            if (running != null)
            {
                return new JsonResult(new
                {
                    success = false,
                    error = $"A collection is already running for this server (started {running.StartedAt:HH:mm:ss} UTC).",
                    startedAt = running.StartedAt
                });
            }

            try
            {
                var run = await _queryStore.CollectAsync(request.SelectedServerId, true);
                await _audit.LogAsync(
                    "QueryStoreManualCollection",
                    server.Name,
                    $"Status={run.Status}, Regressions={run.ItemCount}, Skipped={run.DatabasesSkipped}",
                    run.Status != QueryStoreRunStatus.Failed);

                return new JsonResult(new
                {
                    success = run.Status != QueryStoreRunStatus.Failed,
                    status = run.Status.ToString(),
                    regressions = run.ItemCount,
                    databasesScanned = run.DatabasesScanned,
                    databasesSkipped = run.DatabasesSkipped,
                    error = run.ErrorMessage
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Manual Query Store collection failed");
                return new JsonResult(new { success = false, error = ex.Message });
            }
        }

        // ---------- Script generation ----------

        public class ScriptRequest
        {
            public string SelectedServerId { get; set; } = string.Empty;
            public List<long> Ids { get; set; } = new();
            public string Mode { get; set; } = "force";
        }

        public async Task<IActionResult> OnPostGenerateScriptAsync([FromBody] ScriptRequest? request)
        {
            try
            {
                if (request == null || string.IsNullOrEmpty(request.SelectedServerId) || request.Ids.Count == 0)
                {
                    return new JsonResult(new { success = false, error = "Nothing selected." });
                }

                var allServers = await _multiServerService.GetServersAsync();
                var server = allServers.FirstOrDefault(s => s.Id == request.SelectedServerId);
                if (server == null)
                {
                    return new JsonResult(new { success = false, error = "Server not found" });
                }

                var regressions = await _queryStore.GetRegressionsByIdAsync(request.SelectedServerId, request.Ids);
                if (regressions.Count == 0)
                {
                    return new JsonResult(new { success = false, error = "No matching rows." });
                }

                var items = regressions.Select(r => new QueryStoreScriptItem
                {
                    DatabaseName = r.DatabaseName,
                    QueryId = r.QueryId,
                    // force the baseline (last known good) plan
                    PlanId = r.BaselinePlanId,
                    CurrentAvgDurationMs = r.CurrentAvgDurationMs,
                    BaselineAvgDurationMs = r.BaselineAvgDurationMs,
                    QueryTextSample = r.QueryTextSample
                }).ToList();

                var isUnforce = string.Equals(request.Mode, "unforce", StringComparison.OrdinalIgnoreCase);

                var script = isUnforce
                    ? QueryStorePlanScriptBuilder.BuildUnforcePlan(items, server.Name, DateTime.UtcNow)
                    : QueryStorePlanScriptBuilder.BuildForcePlan(items, server.Name, DateTime.UtcNow);

                return new JsonResult(new
                {
                    success = true,
                    script,
                    includedCount = items.Count
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Query Store script generation failed");
                return new JsonResult(new { success = false, error = ex.Message });
            }
        }
    }
}
