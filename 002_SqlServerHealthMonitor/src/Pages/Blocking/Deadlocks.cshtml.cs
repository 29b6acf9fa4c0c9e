using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using System.Text.Json;

namespace SqlServerHealthMonitor.Pages.Blocking;

public class DeadlocksModel : PageModel
{
    private readonly IDeadlockParserService _deadlockService;
    private readonly IMultiServerService _multiServerService;
    private readonly ILogger<DeadlocksModel> _logger;

    public DeadlocksModel(
        IDeadlockParserService deadlockService,
        IMultiServerService multiServerService,
        ILogger<DeadlocksModel> logger)
    {
        _deadlockService = deadlockService;
        _multiServerService = multiServerService;
        _logger = logger;
    }

    public List<SqlServerInstance> Servers { get; set; } = new();
    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }
    public int Hours { get; set; } = 24;
    public List<DeadlockHistory> Deadlocks { get; set; } = new();
    public string? ErrorMessage { get; set; }

    public async Task OnGetAsync(string? serverName, int hours = 24)
    {
        await LoadServersAsync();

        // SelectedServerId takes priority over serverName. The first server is used only when neither is
        // given. An unmatched serverName leaves SelectedServerId empty.
        if (!string.IsNullOrEmpty(SelectedServerId)) { /* chosen in the picker or a link */ }
        else if (!string.IsNullOrEmpty(serverName))
        {
            var server = Servers.FirstOrDefault(s => s.Name == serverName);
            if (server != null) SelectedServerId = server.Id;
        }
        else if (Servers.Count > 0) SelectedServerId = Servers[0].Id;

        Hours = hours;

        // Empty means no server was resolved. The query is skipped and the empty list shows the "none
        // found" notice.
        if (!string.IsNullOrEmpty(SelectedServerId))
        {
            try
            {
                Deadlocks = await _deadlockService.GetDeadlockHistoryAsync(SelectedServerId, DateTime.UtcNow.AddHours(-hours), DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading deadlocks for server {ServerId}", SelectedServerId);
                ErrorMessage = ex.Message;
            }
        }
    }

    public async Task<IActionResult> OnPostCollectAsync(string serverId)
    {
        try
        {
            // Collects the new deadlocks of serverId. Failures are only logged, and the redirect
            // still happens.
            var server = (await _multiServerService.GetServersAsync()).FirstOrDefault(s => s.Id == serverId);
            if (server != null) await _deadlockService.CollectDeadlocksAsync(server.Id, server.ConnectionString);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting deadlock data");
        }
        // Redirecting resets the span to 24 hours, whatever span was chosen before.
        return RedirectToPage(new { SelectedServerId = serverId, hours = 24 });
    }

    private async Task LoadServersAsync()
    {
        Servers = await _multiServerService.GetServersAsync();
    }
}
