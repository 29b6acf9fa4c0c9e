/*
 * Admin-only page for listing, creating, editing, deleting and enabling or disabling alert rules
 * stored through MonitoringDbContext. OnGetAsync loads rules and servers sorted by name, plus an
 * Id-to-name lookup for display. Each POST handler changes the database and writes an audit entry
 * only after SaveChangesAsync returns. It then puts a status message in TempData and redirects, so
 * the next GET shows the result. Save normalizes the bound Rule and SelectedChannels first, then
 * inserts when Id is 0 or copies fields onto the stored row otherwise.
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

/// <summary>
/// Every handler requires the Admin role; Rule, SelectedChannels and UseSeverityDefault are bound
/// from the form on POST, while the lists are filled only by OnGetAsync.
/// </summary>
[Authorize(Roles = "Admin")]
public class AlertsModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly IAuditLogger _audit;
    private readonly ILogger<AlertsModel> _logger;

    public List<AlertRule> AlertRules { get; set; } = new();
    public List<SqlServerInstance> Servers { get; set; } = new();
    // Map of instance Id -> display Name, so the page can show a friendly
    // server name instead of the opaque AlertRule.ServerId.
    public Dictionary<string, string> ServerNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Bound only on POST (no SupportsGet); Id 0 means a new rule, and any other Id targets an
    /// existing row.
    /// </summary>
    [BindProperty]
    public AlertRule Rule { get; set; } = new();

    /// <summary>Notification channels selected in the modal's checkbox group.
    /// On save this list is collapsed into <see cref="AlertRule.NotificationChannels"/>.</summary>
    [BindProperty]
    public List<string> SelectedChannels { get; set; } = new();

    public List<string> AvailableChannels { get; } = new() { "email", "pagerduty", "teams" };

    public AlertsModel(MonitoringDbContext context, IAuditLogger audit, ILogger<AlertsModel> logger)
    {
        _context = context;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>When set, NotificationChannels is stored as null so the
    /// severity default channels apply.</summary>
    [BindProperty]
    public bool UseSeverityDefault { get; set; }

    public async Task OnGetAsync()
    {
        AlertRules = await _context.AlertRules
            .OrderBy(r => r.RuleName)
            .ToListAsync();

        Servers = await _context.SqlServerInstances
            .OrderBy(s => s.Name)
            .ToListAsync();
        // Case-insensitive, so a ServerId stored with different casing still finds its display
        // name.
        ServerNames = Servers.ToDictionary(s => s.Id, s => s.Name, StringComparer.OrdinalIgnoreCase);
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        try
        {
            // Defensive defaults — browser may submit empty strings for required values.
            Rule.RuleName = Rule.RuleName?.Trim() ?? string.Empty;
            Rule.Description = Rule.Description ?? string.Empty;
            // A blank Condition falls back to GreaterThan; the update branch repeats the same
            // fallback.
            Rule.Condition = string.IsNullOrWhiteSpace(Rule.Condition) ? "GreaterThan" : Rule.Condition.Trim();
            if (string.IsNullOrWhiteSpace(Rule.ServerId))
            {
                Rule.ServerId = null; // empty form value would FK-violate
            }
            // Both counts are floored at 1, so a posted 0 or -3 is stored as 1; the update branch
            // applies the same floor again.
            if (Rule.ConsecutiveFailures < 1) Rule.ConsecutiveFailures = 1;
            if (Rule.ResolveConsecutiveSamples < 1) Rule.ResolveConsecutiveSamples = 1;

            // Channels come from checkboxes. UseSeverityDefault → null
            // (use the severity default). Otherwise CSV-join lowercased
            // values so duplicates ("Email" + "email") collapse.
            Rule.NotificationChannels = UseSeverityDefault
                ? null
                : string.Join(",", (SelectedChannels ?? new())
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => c.Trim().ToLowerInvariant())
                    .Distinct());

            // The name is checked only after trimming, so a whitespace-only name fails here,
            // nothing is saved, and the message travels through TempData across the redirect.
            if (string.IsNullOrEmpty(Rule.RuleName))
            {
                TempData["StatusMessage"] = "Name is required.";
                TempData["IsError"] = true;
                return RedirectToPage();
            }

            // Id 0 inserts the bound Rule itself with both timestamps set to now; the audit call
            // follows the save, so a failed insert jumps to the catch block and is never audited
            // as created.
            if (Rule.Id == 0)
            {
                Rule.CreatedAt = DateTime.UtcNow;
                Rule.UpdatedAt = DateTime.UtcNow;
                _context.AlertRules.Add(Rule);
                await _context.SaveChangesAsync();
                await _audit.LogAsync("AlertRule.Created", Rule.Id.ToString(), Rule.RuleName, true, null);
                TempData["StatusMessage"] = "Alert rule created.";
            }
            else
            {
                // FindAsync returns a tracked entity, so assigning its properties and calling
                // SaveChangesAsync updates this row; an Id with no row gets the not-found message
                // instead.
                var existing = await _context.AlertRules.FindAsync(Rule.Id);
                if (existing == null)
                {
                    TempData["StatusMessage"] = $"Rule {Rule.Id} not found.";
                    TempData["IsError"] = true;
                    return RedirectToPage();
                }
                // Fields are copied one by one rather than attaching the posted Rule, so
                // properties not assigned here, such as IsEnabled and CreatedAt, keep their stored
                // values.
                existing.RuleName = Rule.RuleName;
                existing.Description = Rule.Description ?? string.Empty;
                existing.MetricType = Rule.MetricType;
                existing.Threshold = Rule.Threshold;
                existing.Condition = string.IsNullOrWhiteSpace(Rule.Condition) ? "GreaterThan" : Rule.Condition;
                existing.Severity = Rule.Severity;
                existing.ServerId = Rule.ServerId;
                // Already normalized above: null when the severity default is chosen, otherwise a
                // lowercase comma list, e.g. Email, email and teams become email,teams; no boxes
                // ticked gives an empty string, not null.
                existing.NotificationChannels = Rule.NotificationChannels;
                existing.CooldownMinutes = Rule.CooldownMinutes;
                existing.ConsecutiveFailures = Rule.ConsecutiveFailures < 1 ? 1 : Rule.ConsecutiveFailures;
                // Baseline + hysteresis fields
                existing.UseBaseline = Rule.UseBaseline;
                existing.DeviationSigma = Rule.DeviationSigma;
                existing.WarningThreshold = Rule.WarningThreshold;
                existing.CriticalThreshold = Rule.CriticalThreshold;
                existing.ResolveThreshold = Rule.ResolveThreshold;
                existing.ResolveConsecutiveSamples = Rule.ResolveConsecutiveSamples < 1 ? 1 : Rule.ResolveConsecutiveSamples;
                existing.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                await _audit.LogAsync("AlertRule.Updated", existing.Id.ToString(), existing.RuleName, true, null);
                TempData["StatusMessage"] = "Alert rule updated.";
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a database error, is logged and its message shown; the
            // redirect below runs in every case.
            _logger.LogError(ex, "Save alert rule failed");
            TempData["StatusMessage"] = $"Error: {ex.Message}";
            TempData["IsError"] = true;
        }
        return RedirectToPage();
    }

    /// <summary>
    /// An id with no row is ignored: no change, no audit entry and no status message.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        try
        {
            var rule = await _context.AlertRules.FindAsync(id);
            if (rule != null)
            {
                _context.AlertRules.Remove(rule);
                await _context.SaveChangesAsync();
                await _audit.LogAsync("AlertRule.Deleted", id.ToString(), rule.RuleName, true, null);
                TempData["StatusMessage"] = $"Rule '{rule.RuleName}' deleted.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting alert rule");
            TempData["StatusMessage"] = $"Delete failed: {ex.Message}";
            TempData["IsError"] = true;
        }
        return RedirectToPage();
    }

    /// <summary>
    /// Flips IsEnabled and records the new state in the audit detail; errors are only logged, and
    /// no status message is set.
    /// </summary>
    public async Task<IActionResult> OnPostToggleAsync(int id)
    {
        try
        {
            var rule = await _context.AlertRules.FindAsync(id);
            if (rule != null)
            {
                rule.IsEnabled = !rule.IsEnabled;
                rule.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                await _audit.LogAsync("AlertRule.Toggled", id.ToString(),
                    $"{rule.RuleName} -> {(rule.IsEnabled ? "enabled" : "disabled")}", true, null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error toggling alert rule");
        }
        return RedirectToPage();
    }
}
