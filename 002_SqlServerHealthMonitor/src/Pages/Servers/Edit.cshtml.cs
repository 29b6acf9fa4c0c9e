/*
 * Lets an Admin change or remove a stored SQL Server instance and test a connection string.
 * OnGetAsync loads the entity by id from the EF context into the bound ServerEditModel.
 * OnPostAsync reloads the entity by the posted Id, rejects a name used by another server, copies
 * the form fields over and saves; a changed connection string resets the stored status to Offline.
 * Deletion goes through IMultiServerService and ends in a redirect to the server list with a
 * TempData message. Connection testing opens a timed SqlConnection and reads @@VERSION.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using System.Diagnostics;


namespace SqlServerHealthMonitor.Pages.Servers;

[Authorize(Roles = "Admin")]
public class EditServerModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly ISqlServerMonitoringService _monitoringService;
    private readonly IMultiServerService _multiServerService;
    private readonly IAuditLogger _audit;
    private readonly ILogger<EditServerModel> _logger;

    [BindProperty]
    public ServerEditModel Server { get; set; } = new();

    public EditServerModel(
        MonitoringDbContext context,
        ISqlServerMonitoringService monitoringService,
        IMultiServerService multiServerService,
        IAuditLogger audit,
        ILogger<EditServerModel> logger)
    {
        _context = context;
        _monitoringService = monitoringService;
        _multiServerService = multiServerService;
        _audit = audit;
        _logger = logger;
    }
    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Not form-bound; OnPostAsync refills it from the database, so the change check compares
    /// against the stored value, not a posted one.
    /// </summary>
    public string? OriginalConnectionString { get; set; }

    public async Task<IActionResult> OnGetAsync(string? id)
    {
        // A missing id and an unknown id both give 404.
        if (string.IsNullOrEmpty(id))
        {
            return NotFound();
        }

        var server = await _context.SqlServerInstances
            .FirstOrDefaultAsync(s => s.Id == id);

        if (server == null)
        {
            return NotFound();
        }

        // Null Description and Tags become empty strings for the form. Environment is turned into
        // its enum name, which OnPostAsync parses back.
        Server = new ServerEditModel
        {
            Id = server.Id,
            Name = server.Name,
            Description = server.Description ?? string.Empty,
            ConnectionString = server.ConnectionString,
            Environment = server.Environment.ToString(),
            Tags = server.Tags ?? string.Empty,
            IsEnabled = server.IsEnabled
        };

        OriginalConnectionString = server.ConnectionString;

        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid)
        {
            return Page();
        }

        try
        {
            // The entity is fetched by the posted Id and tracked by the context, so setting its
            // properties below is all SaveChangesAsync needs to update it.
            var existingServer = await _context.SqlServerInstances
                .FirstOrDefaultAsync(s => s.Id == Server.Id);
            
            if (existingServer == null)
            {
                ErrorMessage = "Server not found.";
                return Page();
            }

            // Check for duplicate name (excluding current server)
            var duplicateName = await _context.SqlServerInstances
                .AnyAsync(s => s.Name == Server.Name && s.Id != Server.Id);
                
            // The query excludes this server's own Id, so saving without renaming passes. For
            // example, renaming A to B fails only if another row is already named B.
            if (duplicateName)
            {
                ModelState.AddModelError("Server.Name", "A server with this name already exists.");
                return Page();
            }

            // Read before the properties are overwritten below, because afterwards the entity
            // holds only the new string.
            OriginalConnectionString = existingServer.ConnectionString;

            // Update server properties
            existingServer.Name = Server.Name;
            existingServer.Description = Server.Description;
            existingServer.ConnectionString = Server.ConnectionString;
            // An Environment value that is not an EnvironmentType name throws here, and the catch
            // re-renders the page. SaveChangesAsync has not run yet, so the in-memory edits are
            // not stored.
            existingServer.Environment = Enum.Parse<EnvironmentType>(Server.Environment);
            existingServer.Tags = Server.Tags;
            existingServer.IsEnabled = Server.IsEnabled;
            existingServer.UpdatedAt = DateTime.UtcNow;

            // Reset status if connection string changed
            if (OriginalConnectionString != Server.ConnectionString)
            {
                // A changed connection string may point at a different instance, so the server
                // goes back to Offline with LastCheck set to now; an unchanged string keeps Status
                // and LastCheck.
                existingServer.Status = ServerStatus.Offline;
                existingServer.LastCheck = DateTime.UtcNow;
            }

            await _context.SaveChangesAsync();

            _logger.LogInformation("Server {ServerId} updated successfully", Server.Id);
            await _audit.LogAsync("ServerEdited", Server.Name, $"Id={Server.Id}");
            SuccessMessage = "Server updated successfully.";
            // Only the TempData copy reaches the user, because the page redirects instead of
            // rendering SuccessMessage.
            TempData["SuccessMessage"] = SuccessMessage;
            return RedirectToPage("/Servers/Index");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating server {ServerId}", Server.Id);
            ErrorMessage = $"Error updating server: {ex.Message}";
            return Page();
        }
    }

    /// <summary>
    /// Every path, including an exception, redirects to the Index page, with the outcome carried in
    /// TempData.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            TempData["ErrorMessage"] = "Server id missing.";
            return RedirectToPage("/Servers/Index");
        }

        try
        {
            // A false result means no server had this id and is reported as not found rather than
            // thrown.
            var deleted = await _multiServerService.DeleteServerAsync(id);
            if (!deleted)
                TempData["ErrorMessage"] = "Server not found.";
            else
            {
                TempData["SuccessMessage"] = $"Server has been deleted.";
                // Only a successful deletion is audited, and it is recorded by id because no name
                // is loaded here.
                await _audit.LogAsync("ServerDeleted", id);
            }
            return RedirectToPage("/Servers/Index");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting server {ServerId}", id);
            TempData["ErrorMessage"] = $"Error deleting server: {ex.Message}";
            return RedirectToPage("/Servers/Index");
        }
    }

    public async Task<IActionResult> OnPostTestConnectionAsync([FromBody] TestConnectionRequest request)
    {
        try
        {
            // A connection string in the JSON body is used first; otherwise the bound Server value
            // is used.
            var connectionString = request?.ConnectionString ?? Server.ConnectionString;
            
            if (string.IsNullOrEmpty(connectionString))
            {
                return new JsonResult(new { success = false, message = "Connection string is required" });
            }

            // The timing covers opening the connection and the version query, so responseTime
            // includes login and one round trip.
            var stopwatch = Stopwatch.StartNew();
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();
            
            await using var command = new SqlCommand("SELECT @@VERSION", connection);
            var version = await command.ExecuteScalarAsync() as string;
            
            stopwatch.Stop();

            // Only the first line of the @@VERSION banner is returned, untrimmed, or Unknown when
            // the result is not a string.
            return new JsonResult(new { 
                success = true, 
                message = "Connection successful",
                responseTime = stopwatch.ElapsedMilliseconds,
                version = version?.Split('\n')[0] ?? "Unknown"
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Connection test failed for server");
            // Failures still return a normal JSON result with success false and responseTime 0, so
            // the caller must check the flag.
            return new JsonResult(new { 
                success = false, 
                message = GetFriendlyErrorMessage(ex),
                responseTime = 0
            });
        }
    }

    private static string GetFriendlyErrorMessage(Exception ex)
    {
        // SqlException cases are matched by error number first. Any other SqlException number, and
        // any unlisted exception type, falls back to the exception's own Message.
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
