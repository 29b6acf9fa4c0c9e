/*
 * Reads the stored blocking events of one server for a window that ends now and reaches back Hours
 * hours. Hours defaults to 24 and can be set from the query string. There is no try/catch, so a
 * failing read goes to the app's exception handler.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Blocking;

/// <summary>The stored blocking chains of the selected server over the last hours.</summary>
public class BlockingHistoryModel : PageModel
{
    private readonly IBlockingMonitoringService _blockingService;
    private readonly IMultiServerService _multiServerService;

    public BlockingHistoryModel(IBlockingMonitoringService blockingService, IMultiServerService multiServerService)
    {
        _blockingService = blockingService;
        _multiServerService = multiServerService;
    }

    public List<SqlServerInstance> Servers { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }
    [BindProperty(SupportsGet = true)]
    public int Hours { get; set; } = 24;
    public List<BlockingHistory> Events { get; set; } = new();

    public async Task OnGetAsync()
    {
        Servers = await _multiServerService.GetServersAsync();
        if (string.IsNullOrEmpty(SelectedServerId)) SelectedServerId = Servers.FirstOrDefault()?.Id;
        // Only checks that an id is present. It is not looked up in Servers, so a query-string id
        // is passed to the service as it is.
        if (string.IsNullOrEmpty(SelectedServerId)) return;

        // With Hours = 6, the window runs from six hours before now to now, in UTC. Each end reads
        // the clock separately.
        Events = await _blockingService.GetBlockingHistoryAsync(SelectedServerId, DateTime.UtcNow.AddHours(-Hours), DateTime.UtcNow);
    }
}
