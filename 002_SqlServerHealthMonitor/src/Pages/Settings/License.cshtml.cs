/*
 * Admin-only page that shows the current license and installs an uploaded license file through
 * ILicenseService. Both handlers count configured servers and render the page directly instead of
 * redirecting, so the POST must fill ConfiguredServers and Status itself. An upload is rejected if
 * it is empty or over 64 KB. Otherwise it is read into memory and passed to InstallAsync, and the
 * outcome is audited as installed or rejected. When the upload does not succeed, the status card
 * falls back to the license currently in force.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Settings;

[Authorize(Roles = "Admin")]
public class LicenseModel : PageModel
{
    private readonly ILicenseService _licenseService;
    private readonly IAuditLogger _audit;
    private readonly ILogger<LicenseModel> _logger;
    private readonly MonitoringDbContext _context;

    public LicenseModel(ILicenseService licenseService, IAuditLogger audit, ILogger<LicenseModel> logger, MonitoringDbContext context)
    {
        _licenseService = licenseService;
        _audit = audit;
        _logger = logger;
        _context = context;
    }

    public LicenseStatus Status { get; set; } = new();
    /// <summary>
    /// Read from the service on each access rather than stored.
    /// </summary>
    public string LicenseFilePath => _licenseService.LicenseFilePath;
    public int ConfiguredServers { get; set; }
    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }

    public async Task OnGetAsync()
    {
        Status = _licenseService.Current;
        ConfiguredServers = await _context.SqlServerInstances.CountAsync();
    }

    public async Task<IActionResult> OnPostAsync(IFormFile? licenseFile)
    {
        // Counted before the try, so every Page() return below, including the one after the catch,
        // has the count.
        ConfiguredServers = await _context.SqlServerInstances.CountAsync();
        try
        {
            if (licenseFile == null || licenseFile.Length == 0)
            {
                ErrorMessage = "Please pick a license file.";
                Status = _licenseService.Current;
                return Page();
            }

            // Hard cap — a license file should be a few KB at most. Anything
            // bigger is the wrong file.
            if (licenseFile.Length > 64 * 1024)
            {
                // 64 * 1024 is 65536 bytes; a file of exactly that size passes, and one byte more
                // lands here.
                ErrorMessage = "License file too large (over 64 KB) — that's not a valid license.";
                Status = _licenseService.Current;
                return Page();
            }

            // The whole file is buffered so InstallAsync receives a byte array; the size check
            // above bounds this buffer.
            using var ms = new MemoryStream();
            await licenseFile.CopyToAsync(ms);
            var bytes = ms.ToArray();

            // Status now holds the result for the uploaded bytes, and its IsValid decides which
            // branch follows.
            Status = await _licenseService.InstallAsync(bytes);

            if (Status.IsValid)
            {
                SuccessMessage = $"License installed for {Status.Customer} (expires {Status.ExpiresAt:yyyy-MM-dd}).";
                _logger.LogInformation(
                    "License updated by {User}: {Customer}, expires {Expires:yyyy-MM-dd}",
                    User.Identity?.Name, Status.Customer, Status.ExpiresAt);
                await _audit.LogAsync("LicenseInstalled", Status.Customer,
                    $"Edition={Status.Edition}, Expires={Status.ExpiresAt:yyyy-MM-dd}",
                    true, null);
            }
            else
            {
                // Reason is read from the rejected result before Status is replaced below, so the
                // message and the audit entry both describe the upload.
                ErrorMessage = "License could not be installed: " + Status.Reason;
                await _audit.LogAsync("LicenseInstallRejected", null, Status.Reason, false, null);
                // The status card shows the licence still in force, not the rejected upload.
                Status = _licenseService.Current;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error installing license");
            ErrorMessage = "Error installing license: " + ex.Message;
            // Status reverts to the license in force, so the card shows that license rather than
            // the failed upload.
            Status = _licenseService.Current;
        }

        return Page();
    }
}
