/*
 * Shows capacity projections for one enabled SQL Server instance. It lists the enabled servers by
 * name, selects the requested one or the first in that list when none is given, and asks the
 * capacity service for projections over the chosen history and projection periods. A failing
 * service call is logged and turned into a message on the page rather than an error response.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Reports;

public class CapacityPlanningModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly ICapacityPlanningService _capacityService;
    private readonly ILogger<CapacityPlanningModel> _logger;

    public CapacityPlanningModel(
        MonitoringDbContext context,
        ICapacityPlanningService capacityService,
        ILogger<CapacityPlanningModel> logger)
    {
        _context = context;
        _capacityService = capacityService;
        _logger = logger;
    }

    public List<SqlServerInstance> Servers { get; set; } = new();
    public string SelectedServerId { get; set; } = string.Empty;
    public List<CapacityProjection> Projections { get; set; } = new();
    public int HistoryDays { get; set; } = 30;
    public int ProjectionDays { get; set; } = 90;
    public string ErrorMessage { get; set; } = string.Empty;

    public async Task OnGetAsync(string serverId, int historyDays = 30, int projectionDays = 90)
    {
        HistoryDays = historyDays;
        ProjectionDays = projectionDays;

        Servers = await _context.SqlServerInstances
            .Where(s => s.IsEnabled)
            .OrderBy(s => s.Name)
            .ToListAsync();

        // With no serverId and no enabled servers, nothing is selected and no projections are
        // requested, so Projections stays empty.
        if (string.IsNullOrEmpty(serverId) && Servers.Any())
        {
            serverId = Servers.First().Id;
        }

        SelectedServerId = serverId ?? string.Empty;

        if (!string.IsNullOrEmpty(serverId))
        {
            try
            {
                Projections = await _capacityService.GetProjectionsAsync(serverId, historyDays, projectionDays);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting capacity projections");
                // The page shows the exception's own message after a German prefix; the full
                // exception goes to the log.
                ErrorMessage = $"Fehler: {ex.Message}";
            }
        }
    }
}
