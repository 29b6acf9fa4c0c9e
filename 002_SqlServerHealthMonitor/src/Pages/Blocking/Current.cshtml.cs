/*
 * Picks the server the same way as the agent jobs page. It then records the UTC time and asks the
 * blocking service for the server's current chains. When no server matches, the page shows no
 * chains and no error. A failed read is logged with the server id, and its message is shown
 * instead.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Blocking;

/// <summary>The live blocking chains of the selected server (the first server when none is chosen).</summary>
public class BlockingCurrentModel : PageModel
{
    private readonly IBlockingMonitoringService _blockingService;
    private readonly IMultiServerService _multiServerService;
    private readonly ILogger<BlockingCurrentModel> _logger;

    public BlockingCurrentModel(
        IBlockingMonitoringService blockingService,
        IMultiServerService multiServerService,
        ILogger<BlockingCurrentModel> logger)
    {
        _blockingService = blockingService;
        _multiServerService = multiServerService;
        _logger = logger;
    }

    public List<SqlServerInstance> Servers { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }
    public List<BlockingChainInfo> Chains { get; set; } = new();
    public DateTime SampledAt { get; set; }
    public string? ErrorMessage { get; set; }

    public async Task OnGetAsync()
    {
        Servers = await _multiServerService.GetServersAsync();
        if (string.IsNullOrEmpty(SelectedServerId)) SelectedServerId = Servers.FirstOrDefault()?.Id;
        var server = Servers.FirstOrDefault(s => s.Id == SelectedServerId);
        if (server == null) return;

        try
        {
            // Set before the call, so it marks when the read began. It stays set even when the
            // read fails and Chains stays empty.
            SampledAt = DateTime.UtcNow;
            Chains = await _blockingService.GetCurrentBlockingAsync(server.ConnectionString);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading the blocking chains of server {ServerId}", server.Id);
            ErrorMessage = ex.Message;
        }
    }
}
