using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QueryAnalysis.Core.Data;
using QueryAnalysis.Core.Services;
using SqlServerHealthMonitor.Models;
using System.Text.Json;

namespace SqlServerHealthMonitor.Pages.Blocking;

public class DeadlocksModel : PageModel
{
    private readonly IDataService _dataService;
    private readonly IMultiServerQueryService _multiServerService;
    private readonly ILogger<DeadlocksModel> _logger;

    public DeadlocksModel(
        IDataService dataService,
        IMultiServerQueryService multiServerService,
        ILogger<DeadlocksModel> logger)
    {
        _dataService = dataService;
        _multiServerService = multiServerService;
        _logger = logger;
    }

    public List<SqlServerInstance> Servers { get; set; } = new();
    public int SelectedServerId { get; set; }
    public int Hours { get; set; } = 24;
    public List<DeadlockHistory> Deadlocks { get; set; } = new();
    public string? ErrorMessage { get; set; }

    public async Task OnGetAsync(int? serverId, string? serverName, int hours = 24)
    {
        LoadServers();

        // serverId takes priority over serverName. The first server is used only when neither is
        // given. An unmatched serverName leaves SelectedServerId at 0.
        if (serverId.HasValue) SelectedServerId = serverId.Value;
        else if (!string.IsNullOrEmpty(serverName))
        {
            var server = Servers.FirstOrDefault(s => s.Name == serverName);
            if (server != null) SelectedServerId = server.Id;
        }
        else if (Servers.Count > 0) SelectedServerId = Servers[0].Id;

        Hours = hours;

        // 0 means no server was resolved. The query is skipped and the empty list shows the "none
        // found" notice.
        if (SelectedServerId > 0)
        {
            try
            {
                Deadlocks = await _dataService.GetDeadlocksAsync(SelectedServerId, hours);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading deadlocks for server {ServerId}", SelectedServerId);
                ErrorMessage = ex.Message;
            }
        }
    }

    public async Task<IActionResult> OnPostCollectAsync(int serverId)
    {
        try
        {
            // Collects metrics for every server, not only serverId. Failures are only logged, and
            // the redirect still happens.
            await _multiServerService.CollectAllMetricsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting deadlock data");
        }
        // Redirecting resets the span to 24 hours, whatever span was chosen before.
        return RedirectToPage(new { serverId, hours = 24 });
    }

    private void LoadServers()
    {
        Servers = _dataService.GetConfiguredServers();
    }
}
