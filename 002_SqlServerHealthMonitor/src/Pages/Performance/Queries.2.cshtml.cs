/*
 * Backs the query performance page for the selected server. It holds bound filter, paging and sort
 * inputs, and builds a CSV export of Query Store statistics. It also has a JSON handler that
 * returns captured parameter values for one query hash, and two analysis handlers that pass
 * straight to the base page model. Both data handlers read through the base class's _context and
 * SelectedServerId, so they rely on the base having resolved the server. Export failures redirect
 * to an error page, while the JSON handler reports errors inside its response body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Localization;
using QueryAnalysis.Core.Models;
using QueryAnalysis.Core.Metrics;
using QueryAnalysis.Core.Services;
using QueryAnalysis.Core.Repositories;
using System.ComponentModel.DataAnnotations;
using SqlServerHealthMonitor.Resources;
using ErrorHandling;

namespace SqlServerHealthMonitor.Pages.Performance
{
    public partial class QueriesModel : BasePageModel
    {
        /// <summary>
        /// Only the localizer is kept here; the other injected services are handed to the base page
        /// model.
        /// </summary>
        private readonly IStringLocalizer<SharedResource> _localizer;

        public QueriesModel(IQueryPerformanceAnalyzer agent,
                           ILogger<QueriesModel> logger,
                           IConfiguration configuration,
                           IDbContextFactory<MonitoringDbContext> contextFactory,
                           IStringLocalizer<SharedResource> localizer) : base(agent, logger, configuration, contextFactory)
        {
            _localizer = localizer;
        }

        // Query metrics
        public HealthMetrics? HealthMetrics { get; set; }
        public List<QueryPerformanceInfo> FilteredQueries { get; set; } = new();
        public Dictionary<string, int> QueryCategories { get; set; } = new();

        // Filter properties
        [BindProperty]
        [Range(0, 10000)]
        public int MinDuration { get; set; } = 0;

        [BindProperty]
        [Range(1, 365)]
        public int DaysFilter { get; set; } = 30;

        [BindProperty]
        public string QueryFilter { get; set; } = string.Empty;

        [BindProperty]
        public string QueryTypeFilter { get; set; } = string.Empty; // SELECT, INSERT, UPDATE, DELETE, PROC

        [BindProperty]
        [Range(0, int.MaxValue)]
        public int MinCpuTime { get; set; } = 0;

        [BindProperty]
        [Range(0, int.MaxValue)]
        public int MinExecutionCount { get; set; } = 0;

        // Pagination and sorting
        [BindProperty(SupportsGet = true)]
        public int CurrentPage { get; set; } = 1;

        /// <summary>
        /// SupportsGet lets paging and sorting values come from the query string on GET requests,
        /// whereas the filter properties above bind only on POST.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int PageSize { get; set; } = 20;

        [BindProperty(SupportsGet = true)]
        public string SortBy { get; set; } = "Duration";

        public int TotalPages { get; set; }
        public int TotalQueries { get; set; }

        public async Task<IActionResult> OnPostExportDataAsync()
        {
            try
            {
                // Validate that server ID could be resolved
                if (SelectedServerId == 0)
                {
                    // A zero id is treated as no resolved server, and the user is sent to the
                    // error page instead of getting an empty file.
                    return RedirectToErrorPage(ErrorCodes.SERVER_NOT_FOUND, "No server selected or server not found. Please go back and select a server.");
                }

                // Query Store export
                var queryStoreQueries = await _context.QueryStoreQueries
                    .Join(_context.QueryStoreRuntimeStats, q => q.QueryId, rs => rs.QueryId, (q, rs) => new { q, rs })
                    .Where(x => x.q.ServerId == SelectedServerId)
                    .OrderByDescending(x => x.rs.AvgDurationMs)
                    .Take(1000) // Limit export size
                    .ToListAsync();

                // The header's column order must match the order of values appended for each row
                // below.
                var csv = "Query ID,SQL Text,Executions,Avg Duration (ms),Max Duration (ms),Avg CPU (ms),Avg Logical Reads\n";
                // Each item pairs a query with one runtime-stats row, so a query with several
                // stats rows appears several times. The 1000-row cap counts these joined rows,
                // taken highest average duration first.
                foreach (var item in queryStoreQueries)
                {
                    var runtimeStat = item.rs;
                    var query = item.q;

                    // SQL text is wrapped in quotes, with inner quotes doubled and newlines turned
                    // into spaces, so it stays one field on one line; select "x" becomes "select
                    // ""x""". Durations and CPU are written with two decimals and logical reads
                    // with none.
                    csv += $"{query.QueryId},\"{(query.QueryText?.Replace("\"", "\"\"") ?? "").Replace("\n", " ")}\",{runtimeStat.CountExecutions}," +
                           $"{runtimeStat.AvgDurationMs:F2},{runtimeStat.MaxDurationMs:F2}," +
                           $"{runtimeStat.AvgCpuTimeMs:F2},{runtimeStat.AvgLogicalIoReads:F0}\n";
                }

                // The whole CSV string is sent as UTF-8 bytes, in a file named after the current
                // UTC day.
                return File(System.Text.Encoding.UTF8.GetBytes(csv), "text/csv",
                           $"query_analysis_{DateTime.UtcNow:yyyyMMdd}.csv");
            }
            catch (Exception ex)
            {
                // The exception is handled through the base class before the user is redirected
                // with it.
                HandlePageException(ex, "ExportData");
                return RedirectToErrorPage(ex, "ExportData");
            }
        }

        public async Task<IActionResult> OnGetParameterValuesAsync([FromQuery] string queryHash)
        {
            try
            {
                // A missing hash returns a JSON failure with the default 200 status rather than an
                // HTTP error, so callers must check the success flag.
                if (string.IsNullOrWhiteSpace(queryHash))
                {
                    return new JsonResult(new { success = false, error = "queryHash parameter required" });
                }

                var serverId = base.SelectedServerId;
                // Filtering on both server and hash keeps matching hashes from other servers out
                // of the result. Sorting by name gives a stable order for display.
                var parameters = await _context.QueryStoreParameterValues
                    .Where(p => p.ServerId == serverId && p.QueryHash == queryHash)
                    .OrderBy(p => p.ParameterName)
                    .ToListAsync();

                // Null values are shown as the text NULL, and hasValue lets the client tell them
                // apart from a captured value that really is the string NULL.
                var result = parameters.Select(p => new
                {
                    name = p.ParameterName,
                    type = p.ParameterType,
                    value = p.ParameterValue ?? "NULL",
                    hasValue = p.ParameterValue != null
                }).ToList();

                return new JsonResult(new
                {
                    success = true,
                    queryHash = queryHash,
                    parameterCount = result.Count,
                    parameters = result,
                    message = result.Count > 0
                        ? null // No message needed, parameters are available
                        : "No parameter values available for this query. Parameter values are captured when DBA capture is enabled."
                });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error loading parameter values for query hash {QueryHash}", queryHash);
                // The exception message is returned to the caller in the JSON body after being
                // logged.
                return new JsonResult(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Both overrides forward their arguments unchanged to the base. They declare the binding
        /// sources: form fields for this POST and the query string for the GET below.
        /// </summary>
        public override async Task<IActionResult> OnPostAnalyzeQueryAsync([FromForm] string queryText, [FromForm] string? queryHash = null)
            => await base.OnPostAnalyzeQueryAsync(queryText, queryHash);

        public override async Task<IActionResult> OnGetDeepAnalysisAsync([FromQuery] string queryText, [FromQuery] string? queryHash = null)
            => await base.OnGetDeepAnalysisAsync(queryText, queryHash);
    }
}
