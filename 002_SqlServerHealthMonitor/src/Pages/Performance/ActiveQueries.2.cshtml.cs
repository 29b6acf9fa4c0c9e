using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Localization;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Resources;
using System.Data;

namespace SqlServerHealthMonitor.Pages.Performance;

/// <summary>
/// Live view of currently-running queries via sys.dm_exec_requests joined to sys.dm_exec_sessions.
/// Counterpart to /Pages/Performance/Queries.cshtml, which analyzes the Query Store
/// (post-execution aggregates). This page is for "what's happening RIGHT NOW" — blocking,
/// long-running statements, runaway queries.
/// </summary>
[IgnoreAntiforgeryToken]  // Initial load is GET-only; row actions POST to other pages.
public class ActiveQueriesModel : PageModel
{
    private readonly ServerRepository _repository;
    private readonly QueryAnalysisRepository _queryAnalysisRepository;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<ActiveQueriesModel> _logger;

    public List<ServerConnection> Servers { get; set; } = new();

    public List<SelectListItem> ServerSelectList { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }

    [BindProperty(SupportsGet = true)]
    public int MinElapsedMs { get; set; } = 0;

    [BindProperty(SupportsGet = true)]
    public int MinCpuMs { get; set; } = 0;

    // System sessions (background tasks, replication, AG, broker) are filtered out by default
    // since they're typically not what users want to see when triaging "what's running".
    [BindProperty(SupportsGet = true)]
    public bool IncludeSystemSessions { get; set; } = false;

    public string? ErrorMessage { get; set; }

    public ActiveQueriesModel(
        ServerRepository repository,
        QueryAnalysisRepository queryAnalysisRepository,
        IStringLocalizer<SharedResource> localizer,
        ILogger<ActiveQueriesModel> logger)
    {
        _repository = repository;
        _queryAnalysisRepository = queryAnalysisRepository;
        _localizer = localizer;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        try
        {
            Servers = await _repository.GetServersAsync();
            // Selection compares the string form of each Id, so a null or unmatched
            // SelectedServerId leaves no item preselected.
            ServerSelectList = Servers.Select(s => new SelectListItem
            {
                Value = s.Id.ToString(),
                Text = s.Name,
                Selected = s.Id.ToString() == SelectedServerId
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading servers");
            // When GetServersAsync throws, both lists keep their empty defaults and the page still
            // renders with ErrorMessage.
            ErrorMessage = $"{_localizer["ErrorLoadingServers"]}: {ex.Message}";
        }
    }

    /// <summary>
    /// JSON endpoint to poll the select-server's currently-running queries. Hits
    /// sys.dm_exec_requests on the target SQL Server (not the monitoring DB) — these
    /// DMVs aren't synced; they reflect the live state of the target instance only.
    /// </summary>
    public async Task<IActionResult> OnGetActiveAsync()
    {
        try
        {
            // A null or empty id returns before the repository is called, so nothing touches a
            // target instance until a server is chosen.
            if (string.IsNullOrEmpty(SelectedServerId))
            {
                return new JsonResult(new
                {
                    success = false,
                    error = _localizer["PleaseSelectServerAndDatabase"].ToString()
                });
            }

            // The thresholds and flag are bound from the query string and passed on as-is; this
            // method does no range check, so negative values reach the repository unchanged.
            var result = await _queryAnalysisRepository.GetActiveQueriesAsync(
                SelectedServerId,
                MinElapsedMs,
                MinCpuMs,
                IncludeSystemSessions);

            return new JsonResult(new
            {
                success = true,
                sampledAt = result.SampledAt,
                count = result.ActiveCount,
                queries = result.Queries
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading active queries");
            // Failures come back as a normal JSON body with success=false rather than an HTTP
            // error status, so the poller must check the flag and not the status code.
            return new JsonResult(new
            {
                success = false,
                error = $"{_localizer["ErrorLoading"]}: {ex.Message}"
            });
        }
    }
}
