using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using QueryAnalysis.Core.Services;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using System.Linq;

namespace SqlServerHealthMonitor.Pages.Servers;

/// <summary>Server detail page — shows matrix cell, dashboard snapshot and drill-down links.</summary>
public class DetailModel : PageModel
{
    private readonly IMultiServerService _multiServerService;
    private readonly IDashboardCacheService _dashboardCache;
    private readonly ISqlServerMonitoringService _monitoringService;
    private readonly ILogger<DetailModel> _logger;

    public DetailModel(
        IMultiServerService multiServerService,
        IDashboardCacheService dashboardCache,
        ISqlServerMonitoringService monitoringService,
        ILogger<DetailModel> logger)
    {
        _multiServerService = multiServerService;
        _dashboardCache = dashboardCache;
        _monitoringService = monitoringService;
        _logger = logger;
    }

    public SqlServerInstance? Server { get; private set; }
    public ServerDashboardSnapshot? Snapshot { get; private set; }
    public ServerHealthMatrixRow? Matrix { get; private set; }

    /// <summary>Most recent errors (last 48 hours) raised by THIS server, fresh from SQL.</summary>
    public List<RecentErrorRow> RecentErrors { get; private set; } = new();

    public string? ErrorMessage { get; private set; }

    public async Task<IActionResult> OnGetAsync(string id)
    {
        // Both a missing id and an unknown id return 404.
        if (string.IsNullOrEmpty(id)) return NotFound();

        // Loads the full server list and filters it here, so the lookup matches on Id exactly.
        var servers = await _multiServerService.GetServersAsync();
        Server = servers.FirstOrDefault(s => s.Id == id);
        if (Server == null) return NotFound();

        // Best-effort — snapshot may not exist if server never produced one this round
        Snapshot = _dashboardCache.GetAll()
            .FirstOrDefault(s => s.ServerId == id);

        // Standardized health matrix row (uniform across all servers).
        // Wrapped in try/catch so a single bad server doesn't break the page.
        try
        {
            // The matrix is built for every server and then narrowed to this one, so the cost
            // grows with the number of monitored servers.
            var matrix = await _multiServerService.BuildHealthMatrixAsync();
            Matrix = matrix.FirstOrDefault(r => r.ServerId == id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to build health matrix for server {ServerId}", id);
        }

        // Pull the most recent error events that THIS server raised in the
        // last 48 h so the user gets them in the single-server view.
        try
        {
            // A null source set takes every source; the server filter limits the 48-hour window
            // to this server.
            RecentErrors = await _multiServerService.GetRecentErrorsAsync(
                hours: 48,
                sources: null,
                serverIdFilter: id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load recent errors for server {ServerId}", id);
            // Don't bubble up — the rest of the page is still useful without this block.
        }

        return Page();
    }

    /// <summary>
    /// AJAX: queries currently executing on this server.
    /// Used by the "Active queries" panel on the detail page.
    /// </summary>
    public async Task<IActionResult> OnGetActiveQueriesAsync(
        string id,
        long minElapsedMs = 1000,
        long minCpuMs = 0)
    {
        // The AJAX handlers report failures inside a JSON body with success false instead of an
        // HTTP error status, so the panel script has to check that flag.
        if (string.IsNullOrEmpty(id))
            return new JsonResult(new { success = false, error = "no id" });

        try
        {
            var servers = await _multiServerService.GetServersAsync();
            var server = servers.FirstOrDefault(s => s.Id == id);
            if (server == null)
                return new JsonResult(new { success = false, error = "Server not found" });

            var activeQueries = await _monitoringService.GetActiveExpensiveQueriesAsync(
                server.ConnectionString,
                minElapsedMs: minElapsedMs,
                minCpuMs: minCpuMs,
                includeSystemSessions: false);

            return new JsonResult(new
            {
                success = true,
                timestampUtc = DateTime.UtcNow,
                count = activeQueries.Count,
                queries = activeQueries
            });
        }
        catch (Exception ex)
        {
            // Any exception message, including one from the target server, is passed straight to
            // the client.
            return new JsonResult(new { success = false, error = ex.Message });
        }
    }
}
