/*
 * Builds the TempDB view for one monitored SQL Server. OnGetAsync loads the enabled servers for
 * the picker and takes the id from either query parameter. It then fetches the live TempDB status
 * through the TempDB service, using that server's connection string. Any exception from the status
 * query is logged and shown as ErrorMessage, leaving Status null.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages;

public class TempDbModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly ITempDbMonitoringService _tempDbService;
    private readonly ILogger<TempDbModel> _logger;

    public List<SqlServerInstance> Servers { get; set; } = new();
    public string SelectedServerId { get; set; } = string.Empty;
    public TempDbStatus? Status { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;

    public TempDbModel(
        MonitoringDbContext context, 
        ITempDbMonitoringService tempDbService,
        ILogger<TempDbModel> logger)
    {
        _context = context;
        _tempDbService = tempDbService;
        _logger = logger;
    }

    public async Task OnGetAsync(string? serverId, string? selectedServerId)
    {
        // The server detail page links here with SelectedServerId, the server picker with serverId.
        serverId ??= selectedServerId;
        Servers = await _context.SqlServerInstances
            .Where(s => s.IsEnabled)
            .OrderBy(s => s.Name)
            .ToListAsync();

        // Example: with no id and enabled servers named A and B, A's id is used; with no enabled
        // servers, the page shows no status.
        if (string.IsNullOrEmpty(serverId) && Servers.Any())
        {
            serverId = Servers.First().Id;
        }
        SelectedServerId = serverId ?? string.Empty;

        if (!string.IsNullOrEmpty(serverId))
        {
            // Only enabled servers are searched, so a disabled or unknown id leaves Status null
            // without an error message.
            var server = Servers.FirstOrDefault(s => s.Id == serverId);
            if (server != null)
            {
                try
                {
                    Status = await _tempDbService.GetTempDbStatusAsync(server.ConnectionString);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error getting TempDB status");
                    ErrorMessage = $"Fehler: {ex.Message}";
                }
            }
        }
    }
}
