/*
 * Builds the storage view for one monitored SQL Server. OnGetAsync loads the enabled servers for
 * the picker and resolves which one is shown. For that server it reads the newest stored OS metric
 * snapshot, with its volumes, from the monitoring database. It then asks the storage service for
 * live file and VLF figures, using the server's connection string. A failure in the live queries
 * is logged and shown as ErrorMessage, while the stored snapshot still renders.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages;

public class StorageModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly IStorageMonitoringService _storageService;
    private readonly ILogger<StorageModel> _logger;

    public List<SqlServerInstance> Servers { get; set; } = new();
    public string SelectedServerId { get; set; } = string.Empty;
    public OsMetricSnapshot? OsMetrics { get; set; }
    public List<StorageFileInfo> StorageFiles { get; set; } = new();
    public List<VlfInfo> VlfCounts { get; set; } = new();
    public string ErrorMessage { get; set; } = string.Empty;

    public StorageModel(
        MonitoringDbContext context, 
        IStorageMonitoringService storageService,
        ILogger<StorageModel> logger)
    {
        _context = context;
        _storageService = storageService;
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

        // With no id given, the enabled server first by name is chosen; with no enabled servers,
        // SelectedServerId becomes empty and nothing else loads.
        if (string.IsNullOrEmpty(serverId) && Servers.Any())
        {
            serverId = Servers.First().Id;
        }
        SelectedServerId = serverId ?? string.Empty;

        if (!string.IsNullOrEmpty(serverId))
        {
            // Get latest OS metrics with volumes
            OsMetrics = await _context.OsMetricSnapshots
                .Include(s => s.Volumes)
                .Where(s => s.ServerId == serverId)
                .OrderByDescending(s => s.Timestamp)
                .FirstOrDefaultAsync();

            // Get storage info from server
            var server = Servers.FirstOrDefault(s => s.Id == serverId);
            // Only enabled servers are searched, so a disabled or unknown id still gets its stored
            // snapshot but no live storage data and no error message.
            if (server != null)
            {
                // If the file query throws, the VLF query never runs and both lists stay empty; if
                // only the VLF query throws, the file list already fetched is kept.
                try
                {
                    StorageFiles = await _storageService.GetStorageInfoAsync(server.ConnectionString);
                    VlfCounts = await _storageService.GetVlfCountsAsync(server.ConnectionString);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error getting storage info");
                    ErrorMessage = $"Fehler: {ex.Message}";
                }
            }
        }
    }
}
