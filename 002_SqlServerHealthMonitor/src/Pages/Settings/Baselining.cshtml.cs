/*
 * Admin-only page that shows metric baselines for one enabled server and triggers their
 * recalculation or removal through IBaselineService. The GET takes the server from the query
 * string or defaults to the first enabled one by name. It also shows any message passed back in
 * the query string. Each POST calls the service and redirects to the GET with the serverId and, on
 * success, a message. On failure the error is only logged and the redirect carries no message.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Settings;

[Authorize(Roles = "Admin")]
public class BaseliningModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly IBaselineService _baselineService;
    private readonly ILogger<BaseliningModel> _logger;

    public BaseliningModel(MonitoringDbContext context, IBaselineService baselineService, ILogger<BaseliningModel> logger)
    {
        _context = context;
        _baselineService = baselineService;
        _logger = logger;
    }

    public List<SqlServerInstance> Servers { get; set; } = new();
    public string SelectedServerId { get; set; } = string.Empty;
    public List<MetricBaseline> Baselines { get; set; } = new();
    public string SuccessMessage { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// Both parameters arrive in the query string; the POST handlers set them when redirecting
    /// here.
    /// </summary>
    public async Task OnGetAsync(string serverId, string message)
    {
        Servers = await _context.SqlServerInstances
            .Where(s => s.IsEnabled)
            .OrderBy(s => s.Name)
            .ToListAsync();

        // With no enabled servers, serverId stays empty, SelectedServerId becomes empty and no
        // baselines are loaded.
        if (string.IsNullOrEmpty(serverId) && Servers.Any())
        {
            serverId = Servers.First().Id;
        }

        SelectedServerId = serverId ?? string.Empty;
        SuccessMessage = message ?? string.Empty;

        if (!string.IsNullOrEmpty(serverId))
        {
            // Loaded only for a non-empty serverId; otherwise Baselines stays an empty list.
            Baselines = await _baselineService.GetBaselinesForServerAsync(serverId);
        }
    }

    public async Task<IActionResult> OnPostRecalculateAsync(string serverId)
    {
        try
        {
            // The same fixed argument 30 is passed by the recalculate-all handler below.
            await _baselineService.RecalculateBaselinesAsync(serverId, 30);
            return RedirectToPage(new { serverId, message = "Baselines erfolgreich neu berechnet." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recalculating baselines");
            // serverId is kept so the page returns to the same server, but no message is shown.
            return RedirectToPage(new { serverId });
        }
    }

    public async Task<IActionResult> OnPostRecalculateAllAsync()
    {
        try
        {
            await _baselineService.RecalculateAllBaselinesAsync(30);
            return RedirectToPage(new { message = "Alle Baselines erfolgreich neu berechnet." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recalculating all baselines");
            // No serverId is passed, so the GET falls back to the first enabled server.
            return RedirectToPage();
        }
    }

    public async Task<IActionResult> OnPostClearAsync(string serverId)
    {
        try
        {
            // Clears baselines for the given server only; success returns to that server with a
            // message.
            await _baselineService.CleanupBaselinesAsync(serverId);
            return RedirectToPage(new { serverId, message = "Baselines gelöscht." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing baselines");
            return RedirectToPage(new { serverId });
        }
    }
}
