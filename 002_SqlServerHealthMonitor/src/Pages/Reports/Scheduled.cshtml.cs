/*
 * Razor page handlers let admins manage report schedules stored in MonitoringDbContext. The GET
 * handler loads all schedules and servers and builds a server-id-to-name lookup. It also flags
 * enabled schedules whose recipient resolution comes back empty, and warns when the Email
 * notification settings turn that channel off. Each POST handler works on one schedule and ends
 * with RedirectToPage, so the next GET re-reads everything. Save, delete and send-now report their
 * outcome through TempData "StatusMessage" and "IsError". Send-now reuses the scheduled-report
 * service for recipients and rendering, sends through the email sender, and audits the result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Reports;

/// <summary>
/// Lists report schedules and handles create/edit, toggle, delete and send-now.
/// </summary>
[Authorize(Roles = "Admin")]
public class ScheduledModel : PageModel
{
    /// <summary>
    /// The context is used directly to read and write schedules, while recipient resolution and
    /// report rendering go through _reportSvc.
    /// </summary>
    private readonly MonitoringDbContext _context;
    private readonly IScheduledReportService _reportSvc;
    private readonly IEmailSender _emailSender;
    private readonly INotificationSettingsStore _notificationStore;
    private readonly IAuditLogger _audit;
    private readonly ILogger<ScheduledModel> _logger;

    public List<ServerReportSchedule> Schedules { get; private set; } = new();
    /// <summary>
    /// Holds the Ids of enabled schedules that resolve to zero recipients; only OnGetAsync fills
    /// it, so it is empty during POST handlers.
    /// </summary>
    public HashSet<int> SchedulesWithoutRecipients { get; private set; } = new();
    public List<SqlServerInstance> Servers { get; private set; } = new();
    /// <summary>
    /// Keyed by server Id with a case-insensitive comparer, so a schedule's ServerId finds its name
    /// whatever its casing.
    /// </summary>
    public Dictionary<string, string> ServerNames { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Bound from the posted form; Id 0 means create, and any other Id updates the stored row with
    /// that Id.
    /// </summary>
    [BindProperty]
    public ServerReportSchedule Schedule { get; set; } = new();

    /// <summary>
    /// Multi-checkbox values for sections; bound from form so the model can serialise to
    /// the comma-joined <see cref="ServerReportSchedule.Sections"/>.
    /// </summary>
    [BindProperty]
    public List<string> SelectedSections { get; set; } = new();

    public ScheduledModel(
        MonitoringDbContext context,
        IScheduledReportService reportSvc,
        IEmailSender emailSender,
        INotificationSettingsStore notificationStore,
        IAuditLogger audit,
        ILogger<ScheduledModel> logger)
    {
        _context = context;
        _reportSvc = reportSvc;
        _emailSender = emailSender;
        _notificationStore = notificationStore;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>True when Email is turned off in the notification settings; we warn in the UI.</summary>
    public bool EmailChannelDisabled { get; private set; }

    /// <summary>
    /// Raw time text from the form; Save turns it into Schedule.TimeOfDayUtc through ParseTime
    /// rather than binding a TimeSpan directly.
    /// </summary>
    [BindProperty]
    public string? TimeOfDayUtcText { get; set; }

    public async Task OnGetAsync()
    {
        // Descending on a bool puts enabled schedules (true) before disabled ones, with each group
        // sorted by name.
        Schedules = await _context.ServerReportSchedules
            .OrderByDescending(s => s.IsEnabled).ThenBy(s => s.Name).ToListAsync();
        Servers = await _context.SqlServerInstances
            .OrderBy(s => s.Name).ToListAsync();
        ServerNames = Servers.ToDictionary(s => s.Id, s => s.Name, StringComparer.OrdinalIgnoreCase);

        // Flag enabled schedules whose resolved recipient list is empty so admins
        // see that the next run would have nobody to send to.
        foreach (var schedule in Schedules.Where(s => s.IsEnabled))
        {
            // Resolves recipients once per enabled schedule, awaited one after another.
            var resolved = await _reportSvc.ResolveRecipientsAsync(schedule);
            if (resolved.Count == 0) SchedulesWithoutRecipients.Add(schedule.Id);
        }

        var email = await _notificationStore.GetAsync<EmailSettings>("Email");
        // Only an explicit Enabled == false sets the flag; a missing Email settings entry (null)
        // leaves it false.
        EmailChannelDisabled = email?.Enabled == false;
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        try
        {
            // A null name becomes "" and whitespace is trimmed, so a whitespace-only name is
            // rejected as empty.
            Schedule.Name = Schedule.Name?.Trim() ?? "";
            if (string.IsNullOrEmpty(Schedule.Name))
            {
                TempData["StatusMessage"] = "Name is required.";
                TempData["IsError"] = true;
                return RedirectToPage();
            }

            // ServerId empty → dashboard-level schedule.
            if (string.IsNullOrWhiteSpace(Schedule.ServerId)) Schedule.ServerId = null;

            Schedule.Recipients = (Schedule.Recipients ?? "").Trim();

            // Normalise Frequency / Sections / Format from untrusted form input.
            Schedule.Frequency = string.IsNullOrWhiteSpace(Schedule.Frequency) ? "Daily" : Schedule.Frequency;
            // Distinct runs before the blank filter and keeps first-seen order, ordinal and
            // case-sensitive; for example ["A","A"," ","B"] becomes "A,B", and no selection gives
            // "".
            Schedule.Sections = string.Join(",", (SelectedSections ?? new List<string>()).Distinct().Where(s => !string.IsNullOrWhiteSpace(s)));
            // Snaps the format to the casing of the matching ReportFormats.All entry, compared
            // case-insensitively; a null or unknown value falls back to "Html".
            Schedule.Format = ReportFormats.All.FirstOrDefault(f => string.Equals(f, Schedule.Format, StringComparison.OrdinalIgnoreCase)) ?? "Html";
            Schedule.TimeOfDayUtc = ParseTime(TimeOfDayUtcText);
            // The frequency checks are case-insensitive. "weekly" with no day gets Monday, every
            // non-weekly frequency has its day cleared, and Hourly also drops the parsed time.
            if (Schedule.Frequency.Equals("Weekly", StringComparison.OrdinalIgnoreCase) && !Schedule.DayOfWeek.HasValue)
                Schedule.DayOfWeek = DayOfWeek.Monday;
            if (!Schedule.Frequency.Equals("Weekly", StringComparison.OrdinalIgnoreCase)) Schedule.DayOfWeek = null;
            if (Schedule.Frequency.Equals("Hourly", StringComparison.OrdinalIgnoreCase)) Schedule.TimeOfDayUtc = null; // hourly ignores time-of-day

            // On create, the timestamps and CreatedBy are set here and not taken from the form.
            // The audit entry reads Schedule.Id only after SaveChangesAsync, once the database has
            // assigned it.
            if (Schedule.Id == 0)
            {
                Schedule.CreatedAt = DateTime.UtcNow;
                Schedule.UpdatedAt = DateTime.UtcNow;
                Schedule.CreatedBy = User.Identity?.Name ?? "(unknown)";
                _context.ServerReportSchedules.Add(Schedule);
                await _context.SaveChangesAsync();
                await _audit.LogAsync("ReportSchedule.Created", Schedule.Id.ToString(), Schedule.Name, success: true);
                TempData["StatusMessage"] = "Schedule created.";
            }
            else
            {
                // The listed fields are copied onto the tracked entity instead of saving the
                // posted object, so CreatedAt and CreatedBy keep their stored values.
                var existing = await _context.ServerReportSchedules.FindAsync(Schedule.Id);
                if (existing == null)
                {
                    TempData["StatusMessage"] = $"Schedule {Schedule.Id} not found.";
                    TempData["IsError"] = true;
                    return RedirectToPage();
                }
                existing.Name = Schedule.Name;
                existing.ServerId = Schedule.ServerId;
                existing.Recipients = Schedule.Recipients;
                existing.Frequency = Schedule.Frequency;
                existing.TimeOfDayUtc = Schedule.TimeOfDayUtc;
                existing.DayOfWeek = Schedule.DayOfWeek;
                existing.Sections = Schedule.Sections;
                existing.Format = Schedule.Format;
                existing.IsEnabled = Schedule.IsEnabled;
                existing.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                await _audit.LogAsync("ReportSchedule.Updated", existing.Id.ToString(), existing.Name, success: true);
                TempData["StatusMessage"] = "Schedule updated.";
            }
        }
        catch (Exception ex)
        {
            // Catches failures from any step, including the audit call after a successful save, in
            // which case the change is already committed yet an error message is shown.
            _logger.LogError(ex, "Save report schedule failed");
            TempData["StatusMessage"] = "Error: " + ex.Message;
            TempData["IsError"] = true;
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        try
        {
            // An unknown id does nothing and sets no message; the page just reloads.
            var s = await _context.ServerReportSchedules.FindAsync(id);
            if (s != null)
            {
                _context.ServerReportSchedules.Remove(s);
                await _context.SaveChangesAsync();
                await _audit.LogAsync("ReportSchedule.Deleted", id.ToString(), s.Name, success: true);
                TempData["StatusMessage"] = $"Schedule '{s.Name}' deleted.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Delete failed");
            TempData["StatusMessage"] = "Delete failed: " + ex.Message;
            TempData["IsError"] = true;
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostToggleAsync(int id)
    {
        // Flips IsEnabled and refreshes UpdatedAt, with no status message or audit entry; an
        // unknown id is ignored.
        var s = await _context.ServerReportSchedules.FindAsync(id);
        if (s != null)
        {
            s.IsEnabled = !s.IsEnabled;
            s.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSendNowAsync(int id)
    {
        try
        {
            var s = await _context.ServerReportSchedules.FindAsync(id);
            if (s == null)
            {
                TempData["StatusMessage"] = "Schedule not found.";
                TempData["IsError"] = true;
                return RedirectToPage();
            }

            // Use the same recipient resolver as scheduled sends, so "Send now"
            // reaches the same mailboxes.
            var recipients = await _reportSvc.ResolveRecipientsAsync(s);
            // Stops before rendering when no recipient comes from either the schedule or the
            // default email settings.
            if (recipients.Count == 0)
            {
                TempData["StatusMessage"] = "No recipients configured (schedule or EmailSettings.DefaultRecipients).";
                TempData["IsError"] = true;
                return RedirectToPage();
            }

            var rendered = await _reportSvc.RenderForEmailAsync(s);
            // The subject marks the send as manual and stamps it with the current UTC time in
            // yyyy-MM-dd HH:mm form.
            var subject = $"[Health Monitor — manual] {s.Name} — {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC";
            // Passes an array only when rendering produced an attachment, otherwise null.
            var attachments = rendered.Attachment != null ? new[] { rendered.Attachment } : null;
            var result = await _emailSender.SendAsync(subject, rendered.HtmlBody, recipients, attachments);
            // The audit detail is the error message on failure, or the comma-joined recipient list
            // when there is none.
            await _audit.LogAsync("ReportSchedule.SendNow", id.ToString(),
                result.ErrorMessage ?? string.Join(",", recipients), success: result.Success);
            TempData["StatusMessage"] = result.Success
                ? $"Report sent to {recipients.Count} recipient(s)."
                : $"Send failed: {result.ErrorMessage}";
            TempData["IsError"] = !result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Send-now failed");
            TempData["StatusMessage"] = "Error: " + ex.Message;
            TempData["IsError"] = true;
        }
        return RedirectToPage();
    }

    private static TimeSpan? ParseTime(string? text)
    {
        // Blank input yields null and unparseable text also yields null. TimeSpan.TryParse reads
        // "07:30" as seven and a half hours, but a bare "7" as seven days.
        if (string.IsNullOrWhiteSpace(text)) return null;
        return TimeSpan.TryParse(text, out var t) ? t : null;
    }
}
