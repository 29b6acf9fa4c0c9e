/*
 * Backs a Razor page that lists monitored SQL Server instances and handles three actions: deleting
 * one, testing its connection, and reporting every server's status as JSON. The listing reads rows
 * through the EF Core context, sorted by environment and then name, and shows any message that a
 * previous post left in TempData. Deletion is limited to the Admin role, is handed to the
 * multi-server service, and ends in a redirect so the outcome appears on the next GET. The
 * connection test opens its own SqlConnection, saves Online or Offline with check times on the
 * stored row, and replies with JSON instead of a page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Microsoft.Data.SqlClient;
using System.Diagnostics;

namespace SqlServerHealthMonitor.Pages.Servers;

public class ServersIndexModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly ISqlServerMonitoringService _monitoringService;
    private readonly IMultiServerService _multiServerService;
    private readonly ILogger<ServersIndexModel> _logger;

    /// <summary>
    /// Filled only by OnGetAsync, and it stays empty if the query throws.
    /// </summary>
    public List<SqlServerInstance> Servers { get; set; } = new();
    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }

    public ServersIndexModel(
        MonitoringDbContext context,
        ISqlServerMonitoringService monitoringService,
        IMultiServerService multiServerService,
        ILogger<ServersIndexModel> logger)
    {
        _context = context;
        _monitoringService = monitoringService;
        _multiServerService = multiServerService;
        _logger = logger;
    }

    public async Task OnGetAsync()
    {
        try
        {
            // Get messages from TempData
            if (TempData.ContainsKey("SuccessMessage"))
            {
                // Reading TempData marks the entry for removal, so a message shows on one GET
                // only, the one after the redirect that set it.
                SuccessMessage = TempData["SuccessMessage"]?.ToString();
            }
            if (TempData.ContainsKey("ErrorMessage"))
            {
                ErrorMessage = TempData["ErrorMessage"]?.ToString();
            }

            // Get all servers ordered by environment and name
            Servers = await _context.SqlServerInstances
                .OrderBy(s => s.Environment)
                .ThenBy(s => s.Name)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading servers");
            // The page still renders, with an empty server list and this text.
            ErrorMessage = "Error loading servers. Please try again.";
        }
    }

    public async Task<IActionResult> OnPostDeleteAsync(string serverId)
    {
        // The role is checked before any lookup, so a non-admin request deletes nothing and just
        // redirects with an error.
        if (!User.IsInRole("Admin"))
        {
            TempData["ErrorMessage"] = "Administrator role required to delete servers.";
            return RedirectToPage();
        }

        try
        {
            var deleted = await _multiServerService.DeleteServerAsync(serverId);
            // False from the service is treated as no matching server, not as a failure.
            if (!deleted)
            {
                TempData["ErrorMessage"] = "Server not found.";
            }
            else
            {
                TempData["SuccessMessage"] = "Server has been deleted.";
            }
            // Redirecting after the post lets TempData carry the message to OnGetAsync.
            return RedirectToPage();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting server {ServerId}", serverId);
            TempData["ErrorMessage"] = "Error deleting server: " + ex.Message;
            return RedirectToPage();
        }
    }

    /// <summary>
    /// Every branch returns JSON, including an unknown id, so the calling script reads success and
    /// message without following a redirect.
    /// </summary>
    public async Task<IActionResult> OnPostTestServerAsync(string serverId)
    {
        try
        {
            var server = await _context.SqlServerInstances
                .FirstOrDefaultAsync(s => s.Id == serverId);

            if (server == null)
            {
                return new JsonResult(new { success = false, message = "Server not found" });
            }

            // Timing starts before the connection opens, so responseTime covers opening plus the
            // version query but not the save below.
            var stopwatch = Stopwatch.StartNew();
            await using var connection = new SqlConnection(server.ConnectionString);
            
            await connection.OpenAsync();
            
            // Simple connectivity test - get SQL Server version
            await using var command = new SqlCommand("SELECT @@VERSION", connection);
            // The "as" cast yields null for a non-string result, which later becomes "Unknown".
            var version = await command.ExecuteScalarAsync() as string;
            
            stopwatch.Stop();

            // Update server status
            server.Status = ServerStatus.Online;
            server.LastCheck = DateTime.UtcNow;
            server.UpdatedAt = DateTime.UtcNow;
            // Online is saved only after both the open and the query succeed.
            await _context.SaveChangesAsync();

            // A multi-line version string is cut to its first line and trimmed, and a null version
            // is reported as "Unknown".
            return new JsonResult(new
            {
                success = true,
                message = "Connection successful",
                responseTime = stopwatch.ElapsedMilliseconds,
                sqlVersion = version?.Split('\n')[0]?.Trim() ?? "Unknown"
            });
        }
        catch (Exception ex)
        {
            // Failures in opening, querying or the first save all land here.
            _logger.LogWarning(ex, "Connection test failed for server {ServerId}", serverId);
            
            // Update server status to offline
            try
            {
                // The row is looked up again because the earlier variable is scoped to the try
                // block; this lookup can fail too and is caught below.
                var server = await _context.SqlServerInstances
                    .FirstOrDefaultAsync(s => s.Id == serverId);
                if (server != null)
                {
                    server.Status = ServerStatus.Offline;
                    server.LastCheck = DateTime.UtcNow;
                    server.UpdatedAt = DateTime.UtcNow;
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception saveEx)
            {
                // A failed save is only logged, and the reply still describes the original
                // connection error.
                _logger.LogError(saveEx, "Error updating server status for {ServerId}", serverId);
            }

            // On failure, responseTime is reported as 0 rather than the elapsed time.
            return new JsonResult(new
            {
                success = false,
                message = GetFriendlyErrorMessage(ex),
                responseTime = 0
            });
        }
    }

    public async Task<IActionResult> OnGetServerStatusAsync()
    {
        try
        {
            // Only the id and the status name are projected, with the enum turned into its string
            // name.
            var servers = await _context.SqlServerInstances
                .Select(s => new { s.Id, Status = s.Status.ToString() })
                .ToListAsync();

            return new JsonResult(servers);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting server status");
            // On error this returns an empty JSON array, so the client gets no entries rather than
            // an error response.
            return new JsonResult(new List<object>());
        }
    }

    private static string GetFriendlyErrorMessage(Exception ex)
    {
        // Arms are tried from top to bottom, and a SqlException whose number is not listed falls
        // through to its own message.
        return ex switch
        {
            SqlException sqlEx when sqlEx.Number == 2 => "Server not found or not accessible",
            SqlException sqlEx when sqlEx.Number == 18456 => "Login failed - check credentials",
            SqlException sqlEx when sqlEx.Number == 1205 => "Database deadlock detected",
            SqlException sqlEx when sqlEx.Number == -2 => "Connection timeout",
            TimeoutException => "Connection timeout",
            System.Net.Sockets.SocketException => "Network error - server may be down",
            UnauthorizedAccessException => "Access denied - check permissions",
            _ => ex.Message
        };
    }
}
