/*
 * Serves an admin-only page that lists, creates, edits, ends and deletes alert silences through
 * the EF Core monitoring context. OnGetAsync loads up to 100 silences plus the enabled servers and
 * all alert rules for the form's dropdowns. OnPostSaveAsync turns blank filters into null
 * wildcards, parses the start and end text as UTC, then inserts when Id is 0 or updates the
 * tracked row otherwise. Delete and EndNow work on a silence id and are no-ops for unknown ids.
 * Handlers report through TempData, audit their successes and redirect back to the page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Settings
{
    [Authorize(Roles = "Admin")]
    public class SilencesModel : PageModel
    {
        private readonly MonitoringDbContext _context;
        private readonly IAuditLogger _audit;
        private readonly ILogger<SilencesModel> _logger;

        public SilencesModel(MonitoringDbContext context, IAuditLogger audit, ILogger<SilencesModel> logger)
        {
            _context = context;
            _audit = audit;
            _logger = logger;
        }

        public List<AlertSilence> Silences { get; private set; } = new();
        public List<SqlServerInstance> Servers { get; private set; } = new();
        public List<AlertRule> Rules { get; private set; } = new();

        [BindProperty] public AlertSilence Silence { get; set; } = new();

        // The HTML <input type="datetime-local"> posts a value with no timezone
        // suffix. The values arrive as strings and are parsed explicitly as UTC.
        [BindProperty] public string? StartsAtText { get; set; }
        [BindProperty] public string? EndsAtText { get; set; }

        public async Task OnGetAsync()
        {
            var now = DateTime.UtcNow;
            Silences = await _context.AlertSilences
                .OrderByDescending(s => s.EndsAtUtc > now) // active ones first
                .ThenByDescending(s => s.StartsAtUtc)
                .Take(100)
                .ToListAsync();

            // Only enabled servers are offered in the dropdown, but an existing silence may still
            // point at a disabled one.
            Servers = await _context.SqlServerInstances
                .Where(s => s.IsEnabled)
                .OrderBy(s => s.Name)
                .ToListAsync();

            Rules = await _context.AlertRules
                .OrderBy(r => r.RuleName)
                .ToListAsync();
        }

        public async Task<IActionResult> OnPostSaveAsync()
        {
            try
            {
                // "" from the dropdowns means "match everything".
                if (string.IsNullOrWhiteSpace(Silence.ServerId))
                {
                    // A null ServerId means the silence covers every server; the audit text shows
                    // this as "*".
                    Silence.ServerId = null;
                }
                // A rule id of 0 is the dropdown's "all rules" value and is stored as null.
                if (Silence.AlertRuleId == 0)
                {
                    Silence.AlertRuleId = null;
                }
                Silence.Reason = (Silence.Reason ?? string.Empty).Trim();

                // The || short-circuits, so the end text is parsed only if the start parses. Any
                // parse failure returns before the database is touched.
                if (!TryParseUtc(StartsAtText, out var starts) || !TryParseUtc(EndsAtText, out var ends))
                {
                    TempData["StatusMessage"] = "Start and end must both be valid date/time values (UTC).";
                    TempData["IsError"] = true;
                    return RedirectToPage();
                }
                // Equal times are rejected as well, so a silence always spans a positive interval.
                if (ends <= starts)
                {
                    TempData["StatusMessage"] = "End time must be after start time.";
                    TempData["IsError"] = true;
                    return RedirectToPage();
                }
                Silence.StartsAtUtc = starts;
                Silence.EndsAtUtc = ends;

                // An Id of 0 marks a new row. SaveChangesAsync assigns the real Id, so the audit
                // call must come after it.
                if (Silence.Id == 0)
                {
                    Silence.CreatedAt = DateTime.UtcNow;
                    Silence.CreatedBy = User.Identity?.Name ?? "(unknown)";
                    _context.AlertSilences.Add(Silence);
                    await _context.SaveChangesAsync();
                    await _audit.LogAsync("AlertSilence.Created", Silence.Id.ToString(),
                        $"{Silence.ServerId ?? "*"}/{Silence.AlertRuleId?.ToString() ?? "*"} until {Silence.EndsAtUtc:yyyy-MM-dd HH:mm}", success: true);
                    TempData["StatusMessage"] = "Silence created.";
                }
                else
                {
                    // FindAsync returns a tracked entity, so copying the edited fields and saving
                    // updates it. CreatedAt and CreatedBy are never overwritten.
                    var existing = await _context.AlertSilences.FindAsync(Silence.Id);
                    if (existing == null)
                    {
                        TempData["StatusMessage"] = $"Silence {Silence.Id} not found.";
                        TempData["IsError"] = true;
                        return RedirectToPage();
                    }
                    existing.ServerId = Silence.ServerId;
                    existing.AlertRuleId = Silence.AlertRuleId;
                    existing.Reason = Silence.Reason;
                    existing.StartsAtUtc = Silence.StartsAtUtc;
                    existing.EndsAtUtc = Silence.EndsAtUtc;
                    await _context.SaveChangesAsync();
                    await _audit.LogAsync("AlertSilence.Updated", existing.Id.ToString(), success: true);
                    TempData["StatusMessage"] = "Silence updated.";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Save silence failed");
                TempData["StatusMessage"] = "Error: " + ex.Message;
                TempData["IsError"] = true;
            }
            return RedirectToPage();
        }

        public async Task<IActionResult> OnPostDeleteAsync(int id)
        {
            var silence = await _context.AlertSilences.FindAsync(id);
            // An unknown id does nothing and sets no status message.
            if (silence != null)
            {
                _context.AlertSilences.Remove(silence);
                await _context.SaveChangesAsync();
                await _audit.LogAsync("AlertSilence.Deleted", id.ToString(), success: true);
                TempData["StatusMessage"] = "Silence deleted.";
            }
            return RedirectToPage();
        }

        public async Task<IActionResult> OnPostEndNowAsync(int id)
        {
            var silence = await _context.AlertSilences.FindAsync(id);
            // Only silences whose end is still in the future are cut short; ended ones are left
            // untouched.
            if (silence != null && silence.EndsAtUtc > DateTime.UtcNow)
            {
                silence.EndsAtUtc = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                await _audit.LogAsync("AlertSilence.EndedEarly", id.ToString(), success: true);
                TempData["StatusMessage"] = "Silence ended.";
            }
            return RedirectToPage();
        }

        private static bool TryParseUtc(string? text, out DateTime result)
        {
            result = default;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // AssumeUniversal reads a value with no offset as UTC but returns it as local time,
            // and ToUniversalTime converts it back. So "14:30" with no offset is stored as 14:30
            // UTC, while text with an explicit offset is shifted to UTC.
            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            {
                result = parsed.ToUniversalTime();
                return true;
            }
            return false;
        }
    }
}
