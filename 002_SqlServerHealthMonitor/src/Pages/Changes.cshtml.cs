/*
 * Shows recorded server change events for a chosen time window as a filtered, paged table. It also
 * offers a JSON handler for chart annotations and an admin-only POST that starts a manual harvest.
 * OnGetAsync first normalizes the query input (days, page, severity and categories). It then loads
 * enabled servers directly from the DbContext for the filter and for name lookup, and asks the
 * change service for one page of events plus the total count. Service failures are logged and
 * shown through ErrorMessage, but the server query runs outside that try. The harvest result
 * reaches the next page view through TempData after a redirect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages;

/// <summary>
/// What Changed timeline: every change recorded for the monitored servers
/// as one filterable, paginated table.
/// </summary>
public class ChangesModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly IChangeTrackingService _changeService;
    private readonly IAuditLogger _auditLogger;
    private readonly ILogger<ChangesModel> _logger;

    private const int PageSize = 50;

    public List<SqlServerInstance> Servers { get; set; } = new();
    public List<ServerChangeEvent> Changes { get; set; } = new();
    /// <summary>Server id → display name, for rendering the per-row server column.</summary>
    public Dictionary<string, string> ServerNames { get; set; } = new();
    public string SelectedServerId { get; set; } = string.Empty;
    public int Days { get; set; } = 7;
    public List<ChangeCategory> SelectedCategories { get; set; } = new();
    public string Search { get; set; } = string.Empty;
    public int CurrentPage { get; set; } = 1;
    public ChangeHarvestState? HarvestState { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public ChangeSeverity? MinSeverity { get; set; }

    public int TotalCount { get; set; }
    /// <summary>
    /// With 101 events, 101 / 50 = 2.02 rounds up to 3 pages. Zero events still reports 1 page, so
    /// the pager always has a page to show.
    /// </summary>
    public int TotalPages => TotalCount == 0 ? 1 : (int)Math.Ceiling(TotalCount / (double)PageSize);

    public ChangesModel(
        MonitoringDbContext context,
        IChangeTrackingService changeService,
        IAuditLogger auditLogger,
        ILogger<ChangesModel> logger)
    {
        _context = context;
        _changeService = changeService;
        _auditLogger = auditLogger;
        _logger = logger;
    }

    // "page" is also the route value naming the Razor page, so the page number is read from the query string only.
    public async Task OnGetAsync(string? serverId, int days = 7, int? minSeverity = null, string? categories = null, string? search = null, [FromQuery] int page = 1, CancellationToken ct = default)
    {
        // Non-positive day counts fall back to 7 and page numbers below 1 become 1. A page number
        // above TotalPages is passed on unchanged.
        Days = days > 0 ? days : 7;
        CurrentPage = page < 1 ? 1 : page;
        Search = search ?? string.Empty;
        MinSeverity = minSeverity.HasValue ? (ChangeSeverity)minSeverity.Value : null;

        // A list such as "A, x,,B" is split, trimmed and stripped of empty entries, and names that
        // fail to parse are dropped silently. Enum.TryParse also accepts numeric strings.
        SelectedCategories = (categories ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(c => Enum.TryParse<ChangeCategory>(c, out var cat) ? cat : (ChangeCategory?)null)
            .Where(c => c.HasValue)
            .Select(c => c!.Value)
            .ToList();

        Servers = await _context.SqlServerInstances
            .Where(s => s.IsEnabled)
            .OrderBy(s => s.Name)
            .ToListAsync(ct);
        // ToDictionary throws on a duplicate Id, and this happens before the try block.
        ServerNames = Servers.ToDictionary(s => s.Id, s => s.Name);
        SelectedServerId = serverId ?? string.Empty;

        try
        {
            // The window ends now in UTC and starts Days earlier, so the default of 7 covers the
            // last 168 hours.
            var toUtc = DateTime.UtcNow;
            var fromUtc = toUtc.AddDays(-Days);
            (Changes, TotalCount) = await _changeService.GetChangesAsync(
                string.IsNullOrEmpty(SelectedServerId) ? null : SelectedServerId,
                fromUtc, toUtc, SelectedCategories, MinSeverity, Search,
                CurrentPage, PageSize, ct);
            // Harvest state is fetched only when a single server is selected, never for the
            // all-servers view.
            if (!string.IsNullOrEmpty(SelectedServerId))
            {
                HarvestState = await _changeService.GetHarvestStateAsync(SelectedServerId, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading change timeline");
            ErrorMessage = ex.Message;
        }
    }

    public async Task<IActionResult> OnGetAnnotationsAsync(
        string serverId, DateTime fromUtc, DateTime toUtc,
        int minSeverity = 1, CancellationToken ct = default)
    {
        // A blank id returns the same empty array as a failure does, so the chart simply draws no
        // markers.
        if (string.IsNullOrWhiteSpace(serverId))
        {
            return new JsonResult(Array.Empty<object>());
        }

        try
        {
            // minSeverity defaults to 1 and is cast to ChangeSeverity without a range check.
            var annotations = await _changeService.GetAnnotationsAsync(
                serverId, ToUtc(fromUtc), ToUtc(toUtc),
                (ChangeSeverity)minSeverity, ct);
            return new JsonResult(annotations.Select(a => new
            {
                occurredAt = a.OccurredAt,
                category = a.Category.ToString(),
                severity = (int)a.Severity,
                databaseName = a.DatabaseName,
                objectName = a.ObjectName,
                changeType = a.ChangeType,
                oldValue = a.OldValue,
                newValue = a.NewValue
            }));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading change annotations for server {ServerId}", serverId);
            return new JsonResult(Array.Empty<object>());
        }
    }

    /// <summary>
    /// Local times are converted to UTC. Unspecified times, such as query values with no offset,
    /// are relabeled as UTC without shifting the clock.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    public async Task<IActionResult> OnPostHarvestAsync(string serverId, CancellationToken ct)
    {
        // The role check runs before anything else, so non-admins get Forbid even when no server
        // id was given.
        if (!User.IsInRole("Admin"))
        {
            return Forbid();
        }

        try
        {
            if (string.IsNullOrWhiteSpace(serverId))
            {
                TempData["ErrorMessage"] = "Kein Server ausgewählt.";
                return RedirectToPage();
            }

            var count = await _changeService.HarvestAsync(serverId, ct);
            // The audit entry is written only after a successful harvest. An exception skips
            // straight to the catch block, so failures leave no audit record.
            await _auditLogger.LogAsync(
                "ChangeTracking.Harvest", serverId, $"{count} neue Änderung(en)", true, null);
            TempData["StatusMessage"] = $"{count} neue Änderung(en) erfasst.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manual change harvest failed");
            TempData["ErrorMessage"] = ex.Message;
        }

        // Redirects back with only serverId, so other filters such as days or categories reset to
        // their defaults.
        return RedirectToPage(new { serverId });
    }
}
