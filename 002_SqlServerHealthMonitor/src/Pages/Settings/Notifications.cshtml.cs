/*
 * Serves an admin-only settings page for the Email, Teams and PagerDuty notification channels, the
 * mapping from alert severity to channels, and the notification language. OnGetAsync reads each
 * section from a keyed settings store, falls back to fresh defaults, and derives the display
 * values. Each POST handler either saves one section or sends one test message. Successes and test
 * results are written to the audit log, and the handler then puts a status message and an error
 * flag in TempData and redirects back to the page. The three channel saves share SaveChannelAsync,
 * and a blank secret is refilled from the stored copy before saving. The test handlers re-read the
 * saved language on each call to pick the message texts.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Resources;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Settings
{
    [Authorize(Roles = "Admin")]
    public class NotificationsModel : PageModel
    {
        /// <summary>
        /// Settings are stored under string keys: Email, Teams, PagerDuty, _SeverityRouting and
        /// _NotificationFormat. A read and its matching save must use the same key, or the page
        /// shows defaults after a save.
        /// </summary>
        private readonly INotificationSettingsStore _store;
        private readonly IAuditLogger _audit;
        private readonly IEmailSender _emailSender;
        private readonly IPagerDutySender _pagerDuty;
        private readonly ITeamsSender _teams;
        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly ILogger<NotificationsModel> _logger;

        public NotificationsModel(
            INotificationSettingsStore store,
            IAuditLogger audit,
            IEmailSender emailSender,
            IPagerDutySender pagerDuty,
            ITeamsSender teams,
            IStringLocalizer<SharedResource> localizer,
            ILogger<NotificationsModel> logger)
        {
            _store = store;
            _audit = audit;
            _emailSender = emailSender;
            _pagerDuty = pagerDuty;
            _teams = teams;
            _localizer = localizer;
            _logger = logger;
        }

        /// <summary>
        /// These are bound from the posted form, but each channel-save handler uses only its own
        /// object. On GET, all three are replaced by what the store holds.
        /// </summary>
        [BindProperty] public EmailSettings Email { get; set; } = new();
        [BindProperty] public TeamsSettings Teams { get; set; } = new();
        [BindProperty] public PagerDutySettings PagerDuty { get; set; } = new();

        /// <summary>
        /// This is not bound, so routing posts arrive through the five Routing lists instead; this
        /// object only feeds the page and is filled in OnGetAsync.
        /// </summary>
        public SeverityRoutingSettings Routing { get; set; } = new();

        /// <summary>The notification language currently saved; empty = system default.</summary>
        [BindProperty] public string NotificationLanguage { get; set; } = string.Empty;

        /// <summary>
        /// The effective notification language (two-letter code).
        /// </summary>
        public string ResolvedLanguage { get; private set; } = "de";

        /// <summary>
        /// Each list holds the channel names picked for one severity. OnPostSaveRoutingAsync
        /// normalizes them with Clean before storing.
        /// </summary>
        [BindProperty] public List<string> RoutingCritical { get; set; } = new();
        [BindProperty] public List<string> RoutingHigh { get; set; } = new();
        [BindProperty] public List<string> RoutingWarning { get; set; } = new();
        [BindProperty] public List<string> RoutingMedium { get; set; } = new();
        [BindProperty] public List<string> RoutingLow { get; set; } = new();
        /// <summary>
        /// This is the editable, comma-joined form of Email.DefaultRecipients: a list of "ops" and
        /// "dba" is shown as "ops, dba" and split back into a list in OnPostSaveEmailAsync.
        /// </summary>
        [BindProperty] public string EmailRecipientsCsv { get; set; } = string.Empty;

        /// <summary>
        /// Holds the last update time and user per settings key, as returned by the store, for
        /// display next to each section.
        /// </summary>
        public Dictionary<string, (DateTime UpdatedAt, string UpdatedBy)> Metadata { get; private set; } = new();
        /// <summary>
        /// An optional override for the test email's recipient; a blank value sends null instead of
        /// a one-element array.
        /// </summary>
        [BindProperty] public string TestEmailRecipient { get; set; } = string.Empty;

        public string? StatusMessage { get; set; }
        public bool IsError { get; set; }

        public async Task OnGetAsync()
        {
            // A null result from the store becomes a new default object, so the page never binds
            // to null sections.
            Email = await _store.GetAsync<EmailSettings>("Email") ?? new EmailSettings();
            Teams = await _store.GetAsync<TeamsSettings>("Teams") ?? new TeamsSettings();
            PagerDuty = await _store.GetAsync<PagerDutySettings>("PagerDuty") ?? new PagerDutySettings();
            Routing = await _store.GetAsync<SeverityRoutingSettings>("_SeverityRouting") ?? new SeverityRoutingSettings();
            var format = await _store.GetAsync<NotificationFormatSettings>("_NotificationFormat");
            // An empty culture means the system default; Resolve turns it into a concrete culture,
            // and only its two-letter code is kept for display.
            NotificationLanguage = format?.Culture ?? string.Empty;
            ResolvedLanguage = NotificationCulture.Resolve(NotificationLanguage).TwoLetterISOLanguageName;
            // A null recipient list yields an empty string rather than throwing.
            EmailRecipientsCsv = string.Join(", ",
                Email.DefaultRecipients ?? new List<string>());
            Metadata = await _store.GetMetadataAsync();
        }

        /// <summary>Saves the notification language (its own form).</summary>
        public async Task<IActionResult> OnPostSaveLanguageAsync()
        {
            try
            {
                // The posted code is trimmed and checked case-insensitively against the supported
                // list. A match is stored lowercased, while a blank or unlisted code is stored as
                // empty, which means the system default. For example, " FR " becomes "fr" only if
                // "fr" is in the list.
                var selected = (NotificationLanguage ?? string.Empty).Trim();
                var chosen = NotificationCulture.Supported.Contains(selected, StringComparer.OrdinalIgnoreCase)
                    ? selected.ToLowerInvariant()
                    : string.Empty;
                // Saves from a request with no user name are attributed to "(unknown)".
                var updatedBy = User.Identity?.Name ?? "(unknown)";
                await _store.SaveAsync("_NotificationFormat",
                    new NotificationFormatSettings { Culture = chosen }, updatedBy);
                // The audit detail spells out "(system default)" because an empty culture would
                // otherwise leave the entry blank.
                await _audit.LogAsync("NotificationSettings.LanguageSaved", "_NotificationFormat",
                    string.IsNullOrEmpty(chosen) ? "(system default)" : chosen, success: true);
                TempData["StatusMessage"] = _localizer["NotifyLanguageSaved"].Value;
                TempData["IsError"] = false;
            }
            catch (Exception ex)
            {
                // A failure is logged and shown to the user instead of being thrown, and the
                // handler still redirects.
                _logger.LogError(ex, "Save notification language failed");
                TempData["StatusMessage"] = "Error: " + ex.Message;
                TempData["IsError"] = true;
            }
            // Redirecting lets the next GET show the TempData message and keeps a browser refresh
            // from posting the form again.
            return RedirectToPage();
        }

        /// <summary>
        /// The notification culture, for multi-language notification texts.
        /// Read from the saved settings on every call.
        /// </summary>
        private async Task<CultureInfo> NotificationCultureAsync()
        {
            // The language is read fresh from the store on each call, so a newly saved language
            // applies to the next test without reloading the page model.
            var format = await _store.GetAsync<NotificationFormatSettings>("_NotificationFormat");
            return NotificationCulture.Resolve(format?.Culture);
        }

        public async Task<IActionResult> OnPostSaveEmailAsync()
        {
            // Entries are split on commas, trimmed, and emptied ones dropped: "ops, ,dba" becomes
            // ["ops", "dba"]. A null CSV gives an empty list.
            Email.DefaultRecipients = (EmailRecipientsCsv ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            // The form never shows a stored secret, so a blank one keeps what is stored.
            if (string.IsNullOrEmpty(Email.Password)) Email.Password = (await _store.GetAsync<EmailSettings>("Email"))?.Password ?? string.Empty;
            return await SaveChannelAsync("Email", Email);
        }

        public async Task<IActionResult> OnPostTestEmailAsync()
        {
            try
            {
                var to = string.IsNullOrWhiteSpace(TestEmailRecipient)
                    ? null
                    : new[] { TestEmailRecipient.Trim() };
                var culture = await NotificationCultureAsync();
                // The timestamp uses a fixed invariant UTC format, so it looks the same in every
                // notification language.
                var body = NotificationTexts.Format("NotifyTestEmailBody", culture,
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                // The localized body is HTML-encoded before being wrapped in a paragraph, so
                // characters such as < or & in the text cannot break the markup.
                var result = await _emailSender.SendAsync(
                    NotificationTexts.Get("NotifyTestEmailSubject", culture),
                    "<p>" + WebUtility.HtmlEncode(body) + "</p>",
                    to);
                // The audit entry records the sender's error message, which may be null, together
                // with its success flag.
                await _audit.LogAsync("NotificationSettings.TestEmail", "Email",
                    result.ErrorMessage, success: result.Success);
                TempData["StatusMessage"] = result.Success
                    ? "Test email sent. Check the recipient mailbox."
                    : "Test failed: " + result.ErrorMessage;
                TempData["IsError"] = !result.Success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Test email failed");
                TempData["StatusMessage"] = "Test failed: " + ex.Message;
                TempData["IsError"] = true;
            }
            return RedirectToPage();
        }

        /// <summary>
        /// Sends a test event to PagerDuty so its configuration can be checked
        /// on its own. This triggers a clearly labelled info-level event.
        /// </summary>
        public async Task<IActionResult> OnPostTestPagerDutyAsync()
        {
            try
            {
                var culture = await NotificationCultureAsync();
                // The dedup key is built from the UTC time to the second, so two tests sent within
                // the same second get the same key.
                var result = await _pagerDuty.TriggerAsync(
                    NotificationTexts.Get("NotifyTestPagerDutySummary", culture),
                    PagerDutySeverity.Info,
                    Environment.MachineName,
                    $"sshm-test-{DateTime.UtcNow:yyyyMMddHHmmss}",
                    new Dictionary<string, object?>
                    {
                        ["sentBy"] = User.Identity?.Name ?? "(unknown)",
                        ["sentAtUtc"] = DateTime.UtcNow,
                        ["note"] = NotificationTexts.Get("NotifyTestPagerDutyNote", culture),
                    });
                // The audit detail is the error message when there is one, otherwise the dedup key
                // of the triggered event.
                await _audit.LogAsync("NotificationSettings.TestPagerDuty", "PagerDuty",
                    result.ErrorMessage ?? result.IncidentDedupKey, success: result.Success);
                TempData["StatusMessage"] = result.Success
                    ? $"Test event sent to PagerDuty (dedup_key: {result.IncidentDedupKey}). Check your service incidents."
                    : "Test failed: " + result.ErrorMessage;
                TempData["IsError"] = !result.Success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PagerDuty test failed");
                TempData["StatusMessage"] = "Test failed: " + ex.Message;
                TempData["IsError"] = true;
            }
            return RedirectToPage();
        }

        /// <summary>
        /// Sends a clearly labelled test card to Teams in the notification language.
        /// </summary>
        public async Task<IActionResult> OnPostTestTeamsAsync()
        {
            try
            {
                var culture = await NotificationCultureAsync();
                // The fact labels come from the notification language, and the timestamp carries
                // an explicit UTC suffix.
                var result = await _teams.SendAsync(
                    NotificationTexts.Get("NotifyTestTeamsTitle", culture),
                    NotificationTexts.Get("NotifyTestTeamsBody", culture),
                    "00B050",
                    new Dictionary<string, string>
                    {
                        [NotificationTexts.Get("NotifySentBy", culture)] = User.Identity?.Name ?? "(unknown)",
                        [NotificationTexts.Get("NotifySentAt", culture)] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC",
                    });
                await _audit.LogAsync("NotificationSettings.TestTeams", "Teams",
                    result.ErrorMessage, success: result.Success);
                TempData["StatusMessage"] = result.Success
                    ? "Teams test message sent — check the channel."
                    : "Test failed: " + result.ErrorMessage;
                TempData["IsError"] = !result.Success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Teams test failed");
                TempData["StatusMessage"] = "Test failed: " + ex.Message;
                TempData["IsError"] = true;
            }
            return RedirectToPage();
        }

        public async Task<IActionResult> OnPostSaveRoutingAsync()
        {
            try
            {
                // Each severity list goes through Clean, so the stored lists hold trimmed,
                // lowercase, distinct channel names.
                var settings = new SeverityRoutingSettings
                {
                    Critical = Clean(RoutingCritical),
                    High = Clean(RoutingHigh),
                    Warning = Clean(RoutingWarning),
                    Medium = Clean(RoutingMedium),
                    Low = Clean(RoutingLow),
                };
                var updatedBy = User.Identity?.Name ?? "(unknown)";
                await _store.SaveAsync("_SeverityRouting", settings, updatedBy);
                // This audit entry names no target or detail; the stored routing itself is not
                // recorded in the log.
                await _audit.LogAsync("NotificationSettings.RoutingSaved",
                    success: true);
                TempData["StatusMessage"] = "Severity routing saved.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Save severity routing failed");
                TempData["StatusMessage"] = "Error: " + ex.Message;
                TempData["IsError"] = true;
            }
            return RedirectToPage();
        }

        public async Task<IActionResult> OnPostSaveTeamsAsync()
        {
            // As with the email password, a blank webhook URL keeps the stored one. This means the
            // URL cannot be cleared through this form.
            if (string.IsNullOrEmpty(Teams.WebhookUrl)) Teams.WebhookUrl = (await _store.GetAsync<TeamsSettings>("Teams"))?.WebhookUrl ?? string.Empty;
            return await SaveChannelAsync("Teams", Teams);
        }

        public async Task<IActionResult> OnPostSavePagerDutyAsync()
        {
            // A blank routing key keeps the stored key, so an empty value posted from the form
            // never overwrites it.
            if (string.IsNullOrEmpty(PagerDuty.RoutingKey)) PagerDuty.RoutingKey = (await _store.GetAsync<PagerDutySettings>("PagerDuty"))?.RoutingKey ?? string.Empty;
            return await SaveChannelAsync("PagerDuty", PagerDuty);
        }

        /// <summary>
        /// The channel name is the store key, the audit target and part of the status text, so it
        /// must match the key OnGetAsync reads.
        /// </summary>
        private async Task<IActionResult> SaveChannelAsync<T>(string channel, T settings) where T : class
        {
            try
            {
                var updatedBy = User.Identity?.Name ?? "(unknown)";
                await _store.SaveAsync(channel, settings, updatedBy);
                await _audit.LogAsync("NotificationSettings.Saved", channel,
                    success: true);
                TempData["StatusMessage"] = $"{channel} settings saved.";
                TempData["IsError"] = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save notification settings for {Channel}", channel);
                TempData["StatusMessage"] = $"Could not save {channel}: {ex.Message}";
                TempData["IsError"] = true;
            }
            return RedirectToPage();
        }

        /// <summary>
        /// A null input gives an empty list. Blank entries are dropped, and the rest are trimmed
        /// and lowercased before duplicates are removed, so [" Email", "email ", "", " "] becomes
        /// ["email"].
        /// </summary>
        internal static List<string> Clean(IEnumerable<string>? raw)
            => (raw ?? new List<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim().ToLowerInvariant())
                .Distinct()
                .ToList();
    }
}
