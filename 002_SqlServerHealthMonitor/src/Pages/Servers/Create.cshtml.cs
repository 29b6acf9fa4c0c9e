/*
 * Lets an Admin register a new monitored SQL Server instance and try a connection string before
 * saving it. OnGet fills the bound form with defaults. OnPostAsync validates the form, rejects a
 * name that is already stored, builds a SqlServerInstance that starts Offline, saves it through
 * the EF context, logs and audits it, then redirects to the server list. OnPostTestConnectionAsync
 * opens a short-lived SqlConnection, times it and reads the version banner, and turns failures
 * into short messages through GetFriendlyErrorMessage.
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
public class CreateServerModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly ILogger<CreateServerModel> _logger;
    private readonly IAuditLogger _audit;

    /// <summary>
    /// Filled from the posted form on POST handlers, so OnPostAsync reads the submitted values
    /// through it; OnGet replaces it with defaults.
    /// </summary>
    [BindProperty]
    public ServerCreateModel Server { get; set; } = new();

    public CreateServerModel(
        MonitoringDbContext context,
        ILogger<CreateServerModel> logger,
        IAuditLogger audit)
    {
        _context = context;
        _logger = logger;
        _audit = audit;
    }
    public string? ErrorMessage { get; set; }

    public void OnGet()
    {
        // The environment string must match an EnvironmentType name, or the later Enum.Parse
        // throws.
        Server = new ServerCreateModel
        {
            IsEnabled = true,
            Environment = "Development"
        };
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Failed validation re-renders the form with the posted values and errors before any
        // database access.
        if (!ModelState.IsValid)
        {
            return Page();
        }

        try
        {
            // Check for duplicate name
            var existingServer = await _context.SqlServerInstances
                .FirstOrDefaultAsync(s => s.Name == Server.Name);
            
            if (existingServer != null)
            {
                // The error is keyed to Server.Name so the page shows it beside the name field.
                ModelState.AddModelError("Server.Name", "A server with this name already exists.");
                return Page();
            }

            // Create new SQL Server instance
            var newServer = new SqlServerInstance
            {
                Id = Guid.NewGuid().ToString(),
                Name = Server.Name,
                Description = Server.Description,
                ConnectionString = Server.ConnectionString,
                Environment = Enum.Parse<EnvironmentType>(Server.Environment),
                Tags = Server.Tags,
                IsEnabled = Server.IsEnabled,
                Status = ServerStatus.Offline,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                LastCheck = DateTime.UtcNow
            };

            // An unknown environment name throws during Enum.Parse above, before this Add, and
            // lands in the catch, so nothing is saved.
            _context.SqlServerInstances.Add(newServer);
            await _context.SaveChangesAsync();

            _logger.LogInformation("New server {ServerName} created with ID {ServerId}", Server.Name, newServer.Id);
            await _audit.LogAsync("ServerCreated", Server.Name, $"Id={newServer.Id}, env={Server.Environment}");

            // TempData carries the message across the redirect to the Index page.
            TempData["SuccessMessage"] = $"Server '{Server.Name}' has been added successfully.";
            return RedirectToPage("/Servers/Index");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating server {ServerName}", Server.Name);
            // If the audit call throws after SaveChangesAsync, the server is already stored but
            // the page still shows this error.
            ErrorMessage = $"Error creating server: {ex.Message}";
            return Page();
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

            // The @@VERSION banner spans several lines; only its first line, trimmed, is returned,
            // or Unknown when the result is not a string.
            return new JsonResult(new { 
                success = true, 
                message = "Connection successful",
                responseTime = stopwatch.ElapsedMilliseconds,
                version = version?.Split('\n')[0]?.Trim() ?? "Unknown"
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Connection test failed");
            // Failures still return a normal JSON result with success false, so the caller must
            // check the flag rather than the HTTP status.
            return new JsonResult(new { 
                success = false, 
                message = GetFriendlyErrorMessage(ex),
                responseTime = 0
            });
        }
    }

    private static string GetFriendlyErrorMessage(Exception ex)
    {
        // SqlException cases are tried first and matched by error number. A SqlException with any
        // other number, and any exception type not listed, falls back to its own Message.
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
