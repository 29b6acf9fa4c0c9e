using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using SqlServerHealthMonitor.Services.Extensions;

namespace SqlServerHealthMonitor.Pages;

/// <summary>
/// Code-behind for Dashboard.cshtml.
///
/// <para>The page renders the fleet snapshot and the active alerts, and
/// exposes JSON handlers for the auto-refreshed snapshot, the per-server
/// health matrix and the fleet-wide recent-errors panel.</para>
///
/// <para>Alerts can be acknowledged one at a time
/// (<see cref="OnPostAcknowledgeAlertAsync"/>), in bulk, or in bulk
/// together with a timed silence.</para>
/// </summary>
public class DashboardModel(
    IMultiServerService multiServerService,
    IAlertingService alertingService,
    IOptionsMonitor<DashboardSettings> dashboardSettings,
    MonitoringDbContext context,
    IAuditLogger audit,
    ILogger<DashboardModel> logger) : PageModel
{
    private readonly IMultiServerService _multiServerService = multiServerService;
    private readonly IAlertingService _alertingService = alertingService;
    private readonly IOptionsMonitor<DashboardSettings> _dashboardSettings = dashboardSettings;
    private readonly MonitoringDbContext _context = context;
    private readonly IAuditLogger _audit = audit;
    private readonly ILogger<DashboardModel> _logger = logger;

    public DashboardSnapshotDto Snapshot { get; private set; } = new();
    public List<AlertInstance> ActiveAlerts { get; private set; } = [];

    /// <summary>
    /// Tells the top-of-page auto-refresh timer how often to poll
    /// <c>?handler=Snapshot</c>. Read from <see cref="DashboardSettings"/>
    /// through <see cref="IOptionsMonitor{TOptions}"/> on every request and
    /// never lower than 5 seconds.
    /// </summary>
    public int RefreshIntervalSeconds { get; private set; }

    public async Task OnGetAsync()
    {
        var settings = _dashboardSettings.CurrentValue;
        // A zero, negative or too-small setting becomes 5 seconds.
        RefreshIntervalSeconds = Math.Max(5, settings.RefreshIntervalSeconds);
        Snapshot = _multiServerService.BuildDashboardSnapshot();
        ActiveAlerts = await _alertingService.GetActiveAlertsAsync();
    }

    public IActionResult OnGetSnapshot() => new JsonResult(_multiServerService.BuildDashboardSnapshot());

    /// <summary>
    /// JSON endpoint backing the per-server health matrix panel, built by
    /// <see cref="IMultiServerService.BuildHealthMatrixAsync"/>.
    /// </summary>
    public async Task<IActionResult> OnGetHealthMatrixAsync()
    {
        var rows = await _multiServerService.BuildHealthMatrixAsync();
        return new JsonResult(new { rows, serverTimeUtc = DateTime.UtcNow });
    }

    /// <summary>
    /// JSON endpoint backing the recent-errors panel. Callers may pass a
    /// comma-separated list in <paramref name="sources"/> to narrow the
    /// feed to a subset of sources.
    /// </summary>
    public async Task<IActionResult> OnGetRecentErrorsAsync(int hours = 48, string? sources = null)
    {
        HashSet<string>? sourceSet = null;
        if (!string.IsNullOrWhiteSpace(sources))
        {
            // " a, ,B " becomes {"a", "B"}, matched case-insensitively. A value made only of
            // commas yields an empty set rather than null.
            sourceSet = sources
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // hours is passed through unchecked and echoed back, so the caller sees the window that
        // was actually requested.
        var rows = await _multiServerService.GetRecentErrorsAsync(hours, sourceSet);
        return new JsonResult(new { rows, serverTimeUtc = DateTime.UtcNow, hours });
    }

    /// <summary>
    /// Bulk variant of <see cref="OnPostAcknowledgeAlertAsync"/> for the
    /// "ack selected" button: the form posts multiple alertIds in one
    /// POST and each distinct id is acknowledged individually.
    /// </summary>
    public async Task<IActionResult> OnPostBulkAcknowledgeAsync(int[] alertIds)
    {
        // Model binding leaves alertIds empty or null when no checkbox was ticked.
        if (alertIds is null || alertIds.Length == 0)
        {
            TempData["ErrorMessage"] = "No alerts selected.";
            return RedirectToPage();
        }

        var user = User.Identity?.Name ?? "(unknown)";
        var ok = 0;
        var fail = 0;
        // Duplicate ids are acknowledged once. A failure on one id is logged and does not stop the
        // rest.
        foreach (var id in alertIds.Distinct())
        {
            try
            {
                await _alertingService.AcknowledgeAlertAsync(id, user);
                ok++;
            }
            catch (Exception ex)
            {
                fail++;
                _logger.LogWarning(ex, "Bulk-ack failed for alert {AlertId}", id);
            }
        }
        // The key depends only on fail, so any single failure turns the whole result into an error
        // message.
        TempData[fail == 0 ? "SuccessMessage" : "ErrorMessage"] =
            fail == 0 ? $"Acknowledged {ok} alert(s)." : $"Acknowledged {ok}, failed {fail}.";
        return RedirectToPage();
    }

    /// <summary>
    /// Bulk variant of <see cref="OnPostAcknowledgeAlertAsync"/> that
    /// also creates an <see cref="AlertSilence"/> row per unique
    /// (ServerId, AlertRuleId) pair across the selected alert
    /// instances. Silences are active for
    /// <paramref name="silenceMinutes"/> minutes (clamped 5..10080).
    /// </summary>
    public async Task<IActionResult> OnPostBulkAckAndSilenceAsync(int[] alertIds, int silenceMinutes)
    {
        if (alertIds is null || alertIds.Length == 0)
        {
            TempData["ErrorMessage"] = "No alerts selected.";
            return RedirectToPage();
        }
        // Out-of-range values are pulled in rather than rejected: 0 becomes 5, and 20000 becomes
        // 10080, which is one week.
        silenceMinutes = Math.Clamp(silenceMinutes, 5, 10080);

        var user = User.Identity?.Name ?? "(unknown)";
        var nowUtc = DateTime.UtcNow;
        var silenceEnd = nowUtc.AddMinutes(silenceMinutes);
        // Ids with no matching AlertInstance row drop out of the query below. They are neither
        // acknowledged nor counted in ok or fail, yet they stay in the audit entityId and in the
        // ids.Count denominator. For example, 3 ids with 1 unknown gives "ack=2/3" while fail is
        // 0.
        var ids = alertIds.Distinct().ToList();

        // Pull rows before acking, so the silences cover the selected
        // instances' servers/rules.
        var rows = await _context.AlertInstances
            .Where(a => ids.Contains(a.Id))
            .Select(a => new { a.Id, a.ServerId, a.AlertRuleId })
            .ToListAsync();

        var ok = 0; var fail = 0;
        foreach (var r in rows)
        {
            try { await _alertingService.AcknowledgeAlertAsync(r.Id, user); ok++; }
            catch (Exception ex)
            {
                fail++;
                _logger.LogWarning(ex, "Bulk-ack-silence: ack failed for alert {AlertId}", r.Id);
            }
        }

        // Distinct silence targets: one per (ServerId, ruleId) pair.
        var targets = rows
            .Select(r => new { r.ServerId, r.AlertRuleId })
            .Distinct()
            .ToList();
        var silences = 0;
        // Targets come from every fetched row, so a pair is still silenced when its
        // acknowledgement threw.
        foreach (var t in targets)
        {
            _context.AlertSilences.Add(new AlertSilence
            {
                ServerId = t.ServerId,
                AlertRuleId = t.AlertRuleId,
                Reason = $"Bulk silence from dashboard by {user}",
                StartsAtUtc = nowUtc,
                EndsAtUtc = silenceEnd,
                CreatedBy = user,
                CreatedAt = nowUtc,
            });
            silences++;
        }
        // One save for all silences. If it throws, the acknowledgements above have already been
        // applied and the audit entry below is never written.
        await _context.SaveChangesAsync();

        // Bulk-ack-and-silence mutates alert state, so it is audited.
        await _audit.LogAsync(
            "Alerts.BulkAckAndSilence",
            target: string.Join(",", ids),
            details: $"ack={ok}/{ids.Count}, silences={silences}, minutes={silenceMinutes}",
            success: true);

        // The success message is always set. When some acknowledgements failed, the error message
        // is shown alongside it.
        TempData["SuccessMessage"] =
            $"Acknowledged {ok} alert(s) and created {silences} silence(s) for {silenceMinutes}m.";
        if (fail > 0) TempData["ErrorMessage"] = $"{fail} acknowledgement(s) failed — see log.";

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAcknowledgeAlertAsync(int alertId)
    {
        try
        {
            // Anonymous requests are recorded as "(unknown)". Any exception is caught, so this
            // handler always redirects.
            await _alertingService.AcknowledgeAlertAsync(alertId, User.Identity?.Name ?? "(unknown)");
            TempData["SuccessMessage"] = "Alert acknowledged.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to acknowledge alert {AlertId}", alertId);
            TempData["ErrorMessage"] = "Could not acknowledge alert.";
        }

        return RedirectToPage();
    }
}
