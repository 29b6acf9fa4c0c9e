/*
 * Serves a Razor page where a user picks a monitored SQL Server instance and then fetches that
 * server's currently running expensive requests as JSON. The plain GET only loads the server list
 * and builds the dropdown. The "Active" GET handler looks up the selected id in a freshly fetched
 * server list and passes the bound filter values to the monitoring service. It then flattens each
 * result into a camelCase JSON object. Failures come back in the JSON body with success set to
 * false, not as HTTP error statuses.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Performance;

public class ActiveQueriesModel : PageModel
{
    private readonly ISqlServerMonitoringService _monitoringService;
    private readonly IMultiServerService _multiServerService;

    /// <summary>
    /// Bound from the query string on GET as well as POST, and passed as the elapsed-time
    /// threshold. When the request omits it, 1000 is used.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public long MinElapsedMs { get; set; } = 1000;

    public List<Models.SqlServerInstance> AvailableServers { get; set; } = new();
    public SelectList ServerSelectList { get; set; } = new(new List<SelectListItem>());

    public ActiveQueriesModel(
        ISqlServerMonitoringService monitoringService,
        IMultiServerService multiServerService)
    {
        _monitoringService = monitoringService;
        _multiServerService = multiServerService;
    }

    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }

    [BindProperty(SupportsGet = true)]
    public long MinCpuMs { get; set; } = 0;

    [BindProperty(SupportsGet = true)]
    public bool IncludeSystemSessions { get; set; } = false;

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// No queries are fetched here. SelectedServerId is bound before this runs, so a reload with
    /// ?SelectedServerId=x keeps that server selected in the dropdown.
    /// </summary>
    public async Task OnGetAsync()
    {
        AvailableServers = await _multiServerService.GetServersAsync();
        BuildServerSelectList();
    }

    public async Task<IActionResult> OnGetActiveAsync()
    {
        // Checked first, so a missing or empty id returns a failure without calling either
        // service.
        if (string.IsNullOrEmpty(SelectedServerId))
        {
            return new JsonResult(new { success = false, error = "No server selected" });
        }

        try
        {
            // Each request gets a new page model, so the list is fetched again here. The match is
            // case-sensitive, and the first server with that id wins.
            var servers = await _multiServerService.GetServersAsync();
            var server = servers.FirstOrDefault(s => s.Id == SelectedServerId);
            
            if (server == null)
            {
                return new JsonResult(new { success = false, error = "Server not found" });
            }

            var activeQueries = await _monitoringService.GetActiveExpensiveQueriesAsync(
                server.ConnectionString,
                MinElapsedMs,
                MinCpuMs,
                IncludeSystemSessions);

            return new JsonResult(new
            {
                success = true,
                sampledAt = DateTime.UtcNow,
                count = activeQueries.Count,
                queries = activeQueries.Select(q => new
                {
                    sessionId = q.SessionId,
                    requestId = q.RequestId,
                    startTime = q.StartTime,
                    elapsedMs = q.ElapsedMs,
                    cpuMs = q.CpuMs,
                    logicalReads = q.LogicalReads,
                    physicalReads = q.PhysicalReads,
                    writes = q.Writes,
                    blockingSessionId = q.BlockingSessionId,
                    waitType = q.WaitType,
                    waitTimeMs = q.WaitTimeMs,
                    lastWaitType = q.LastWaitType,
                    status = q.Status,
                    command = q.Command,
                    databaseName = q.DatabaseName,
                    loginName = q.LoginName,
                    hostName = q.HostName,
                    programName = q.ProgramName,
                    statementText = q.StatementText,
                    queryHash = q.QueryHash,
                    queryPlanHash = q.QueryPlanHash,
                    grantedMemoryKb = q.GrantedMemoryKb,
                    requestedMemoryKb = q.RequestedMemoryKb,
                    openTransactionCount = q.OpenTransactionCount,
                    percentComplete = q.PercentComplete,
                    estimatedCompletionTime = q.EstimatedCompletionTime
                })
            });
        }
        catch (Exception ex)
        {
            // Any exception from the lookup or the monitoring call is reported with its message,
            // still inside an HTTP 200 JSON response.
            return new JsonResult(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// With servers A and B and SelectedServerId "B", the items are the placeholder, A and B, with
    /// B selected. With no selection, the empty-valued placeholder is selected instead.
    /// </summary>
    private void BuildServerSelectList()
    {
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

        ServerSelectList = new SelectList(items, "Value", "Text", SelectedServerId);
    }
}
