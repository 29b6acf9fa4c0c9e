/*
 * Loads slow-query statistics for one SQL Server instance, narrows them with query-string filters,
 * and sorts and pages them for display. It can also export the filtered rows as CSV or return a
 * query's parameter values as JSON. Every page handler starts with LoadData, which builds the
 * server dropdown, picks a server, and fetches health metrics. It then runs ProcessQueryData
 * before CalculateQueryCategories, because the categories are computed from FilteredQueries.
 * GetQueryType classifies each query by its leading keyword and is shared by filtering, the
 * category counts and the CSV export.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc.Rendering;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using QueryAnalysis.Core.Models;
using QueryAnalysis.Core.Services;
using System.Text;
using System.Linq;

namespace SqlServerHealthMonitor.Pages.Performance;

public class QueriesModel : PageModel
{
    private readonly ISqlServerMonitoringService _monitoringService;
    private readonly IMultiServerService _multiServerService;

    public QueriesModel(ISqlServerMonitoringService monitoringService, IMultiServerService multiServerService)
    {
        _monitoringService = monitoringService;
        _multiServerService = multiServerService;
    }

    /// <summary>
    /// Bound on GET as well as POST, so filter, sort and paging state lives in the query string. An
    /// unrecognised SortBy value falls back to average-duration order.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? SortBy { get; set; } = "Duration";

    [BindProperty(SupportsGet = true)]
    public int PageSize { get; set; } = 20;

    [BindProperty(SupportsGet = true)]
    public int CurrentPage { get; set; } = 1;

    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }

    /// <summary>
    /// With the default of 100, queries averaging under 100 ms are hidden unless the request lowers
    /// the limit.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public double MinDuration { get; set; } = 100;

    [BindProperty(SupportsGet = true)]
    public double MinCpuTime { get; set; } = 0;

    [BindProperty(SupportsGet = true)]
    public int MinExecutionCount { get; set; } = 1;

    [BindProperty(SupportsGet = true)]
    public string? QueryFilter { get; set; }

    [BindProperty(SupportsGet = true)]
    public string? QueryTypeFilter { get; set; }

    public DatabaseHealthMetrics? HealthMetrics { get; set; }
    /// <summary>
    /// Holds every matching query without paging, while SortedQueries holds only the current page.
    /// </summary>
    public List<QueryPerformanceInfo> FilteredQueries { get; set; } = new();
    public List<QueryPerformanceInfo> SortedQueries { get; set; } = new();
    public Dictionary<string, int> QueryCategories { get; set; } = new();
    public List<SqlServerInstance> AvailableServers { get; set; } = new();
    public SelectList ServerSelectList { get; set; } = new(new List<SelectListItem>());

    public int TotalQueries { get; set; }
    public int TotalPages { get; set; }
    public bool HasPreviousPage => CurrentPage > 1;
    /// <summary>
    /// TotalPages is 0 when nothing matches, so both navigation flags are false then.
    /// </summary>
    public bool HasNextPage => CurrentPage < TotalPages;

    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }

    public async Task OnGetAsync()
    {
        await LoadData();
    }

    public async Task<IActionResult> OnPostExportDataAsync()
    {
        try
        {
            // Reloads the data so that the posted filter values decide which rows are exported. If
            // LoadData recorded an error, the page is shown instead of a file.
            await LoadData();
            if (!string.IsNullOrEmpty(ErrorMessage))
                return Page();

            var csv = new StringBuilder();
            csv.AppendLine("Query Text,Query Type,Avg Duration (ms),Max Duration (ms),Execution Count,Avg CPU Time (ms),Avg Logical Reads,Avg Physical Reads,Last Executed");

            foreach (var query in FilteredQueries)
            {
                // Doubles embedded quotes and flattens line breaks to spaces, so each query stays
                // in one quoted CSV cell on one row. For example, say "hi" becomes say ""hi"".
                var cleanQuery = query.QueryText.Replace("\"", "\"\"").Replace("\r\n", " ").Replace("\n", " ");
                var queryType = GetQueryType(query.QueryText);

                // Invariant formatting keeps decimals as '.' so they cannot clash with the comma
                // separator. Rows follow the filtered order and are neither sorted nor paged.
                csv.AppendLine(FormattableString.Invariant($"\"{cleanQuery}\",{queryType},{query.AvgDurationMs:F2},{query.MaxDurationMs:F2},{query.ExecutionCount},{query.AvgCpuTimeMs:F2},{query.AvgLogicalReads},{query.AvgPhysicalReads},{query.LastExecuted:yyyy-MM-dd HH:mm:ss}"));
            }

            var fileName = $"query_analysis_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            SuccessMessage = "Query analysis exported successfully.";

            return File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", fileName);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to export query data: " + ex.Message;
            // Reloads the data so the page has content to render alongside the error.
            await LoadData();
            return Page();
        }
    }

    /// <summary>
    /// Unlike LoadData, this handler does not fall back to the first server, so SelectedServerId
    /// must be supplied. Every outcome, including failures, is returned as JSON with a success
    /// flag.
    /// </summary>
    public async Task<IActionResult> OnGetParameterValuesAsync(string queryHash)
    {
        try
        {
            if (string.IsNullOrEmpty(SelectedServerId))
            {
                return new JsonResult(new { success = false, message = "No server selected" });
            }

            var servers = await _multiServerService.GetServersAsync();
            var server = servers.FirstOrDefault(s => s.Id == SelectedServerId);

            if (server == null)
            {
                return new JsonResult(new { success = false, message = "Server not found" });
            }

            var parameterResult = await _monitoringService.GetQueryParameterValuesAsync(server.ConnectionString, queryHash);

            // The declare block and the parameter list are both built from the same
            // Parameters.Values collection, so they describe the same parameters.
            return new JsonResult(new
            {
                success = true,
                declareBlock = PlanParameterScriptBuilder.BuildDeclareBlock(parameterResult.Parameters.Values),
                parameters = parameterResult.Parameters.Values.Select(p => new
                {
                    name = p.Name,
                    type = p.DataType,
                    value = p.CompiledValue,
                    hasValue = p.HasValue
                }),
                reason = parameterResult.Reason
            });
        }
        catch (Exception ex)
        {
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    private async Task LoadData()
    {
        try
        {
            AvailableServers = await _multiServerService.GetServersAsync();

            // The placeholder item has an empty value and is marked selected only when no server
            // was chosen.
            var serverItems = new List<SelectListItem>
            {
                new() { Value = "", Text = "Select Server", Selected = string.IsNullOrEmpty(SelectedServerId) }
            };

            serverItems.AddRange(AvailableServers.Select(s => new SelectListItem
            {
                Value = s.Id,
                Text = s.Name,
                Selected = s.Id == SelectedServerId
            }));

            ServerSelectList = new SelectList(serverItems, "Value", "Text", SelectedServerId);

            // Falls back to the first configured server. When the list is empty this is null and
            // no metrics are loaded.
            var targetServerId = SelectedServerId ?? AvailableServers.FirstOrDefault()?.Id;
            if (!string.IsNullOrEmpty(targetServerId))
            {
                var selectedServer = AvailableServers.FirstOrDefault(s => s.Id == targetServerId);
                if (selectedServer != null)
                {
                    HealthMetrics = await _monitoringService.GetHealthMetricsAsync(selectedServer.ConnectionString, includeSlowQueries: true, includeFragmentation: false);

                    // Order matters here: CalculateQueryCategories reads the FilteredQueries that
                    // ProcessQueryData sets.
                    if (HealthMetrics?.SlowQueries != null)
                    {
                        ProcessQueryData();
                        CalculateQueryCategories();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is shown through ErrorMessage, and properties set before the failure
            // keep their values.
            ErrorMessage = "Failed to load query data: " + ex.Message;
        }
    }

    private void ProcessQueryData()
    {
        if (HealthMetrics?.SlowQueries == null) return;

        // All filters must pass together. The text filter is a case-insensitive substring match,
        // and an empty text or type filter lets every query through.
        FilteredQueries = HealthMetrics.SlowQueries
            .Where(q => q.AvgDurationMs >= MinDuration)
            .Where(q => q.AvgCpuTimeMs >= MinCpuTime)
            .Where(q => q.ExecutionCount >= MinExecutionCount)
            .Where(q => string.IsNullOrEmpty(QueryFilter) ||
                       q.QueryText.Contains(QueryFilter, StringComparison.OrdinalIgnoreCase))
            .Where(q => string.IsNullOrEmpty(QueryTypeFilter) ||
                       GetQueryType(q.QueryText).Equals(QueryTypeFilter, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var sortedQueries = SortBy switch
        {
            "Duration" => FilteredQueries.OrderByDescending(q => q.AvgDurationMs),
            "CpuTime" => FilteredQueries.OrderByDescending(q => q.AvgCpuTimeMs),
            "LogicalReads" => FilteredQueries.OrderByDescending(q => q.AvgLogicalReads),
            "ExecutionCount" => FilteredQueries.OrderByDescending(q => q.ExecutionCount),
            "MaxDuration" => FilteredQueries.OrderByDescending(q => q.MaxDurationMs),
            "LastExecuted" => FilteredQueries.OrderByDescending(q => q.LastExecuted),
            _ => FilteredQueries.OrderByDescending(q => q.AvgDurationMs)
        };

        TotalQueries = sortedQueries.Count();
        // For example, 45 matches with PageSize 20 gives ceil(2.25) = 3 pages.
        TotalPages = (int)Math.Ceiling((double)TotalQueries / PageSize);
        // Clamps the requested page into 1..TotalPages. A request for page 7 of 3 shows page 3,
        // and with no matches TotalPages is 0 but the page becomes 1.
        CurrentPage = Math.Max(1, Math.Min(CurrentPage, Math.Max(TotalPages, 1)));

        // On page 3 with PageSize 20, this skips 40 rows and takes the remaining 5.
        SortedQueries = sortedQueries
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToList();
    }

    private void CalculateQueryCategories()
    {
        // Counts queries per type, then rebuilds the dictionary from pairs ordered by descending
        // count.
        QueryCategories = FilteredQueries
            .GroupBy(q => GetQueryType(q.QueryText))
            .ToDictionary(g => g.Key, g => g.Count())
            .OrderByDescending(kvp => kvp.Value)
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }

    private static string GetQueryType(string queryText)
    {
        // Leading whitespace is ignored and matching is case-insensitive. The match is a plain
        // prefix test, so text beginning with a parenthesis or WITH is classed as OTHER. For
        // example, "  exec dbo.p" yields PROC.
        var upperText = queryText.TrimStart().ToUpperInvariant();

        return upperText switch
        {
            var t when t.StartsWith("SELECT") => "SELECT",
            var t when t.StartsWith("INSERT") => "INSERT",
            var t when t.StartsWith("UPDATE") => "UPDATE",
            var t when t.StartsWith("DELETE") => "DELETE",
            var t when t.StartsWith("EXEC") || t.StartsWith("EXECUTE") => "PROC",
            var t when t.StartsWith("CREATE") => "DDL",
            var t when t.StartsWith("ALTER") => "DDL",
            var t when t.StartsWith("DROP") => "DDL",
            _ => "OTHER"
        };
    }
}
