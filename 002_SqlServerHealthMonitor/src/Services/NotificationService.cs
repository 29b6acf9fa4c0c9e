/*
 * Sends alert, alert-resolved and server status-change notifications to email, PagerDuty and
 * Teams. For alert and resolve messages, DecideChannelsAsync combines the rule's channel list, the
 * severity routing settings and the global per-channel enable flags through
 * NotificationChannelResolver. The server name and culture are then looked up once, and each
 * chosen channel's send runs concurrently inside SafeAsync, so one channel throwing is logged
 * without stopping the others, and Task.WhenAll waits for all of them. Status-change notifications
 * go only to email, and only while email is globally enabled. PagerDuty trigger and resolve share
 * a dedup key built from rule id and server id, so a resolve closes the incident its trigger
 * opened.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public class NotificationService : INotificationService
{
    private readonly IEmailSender _email;
    private readonly IPagerDutySender _pagerDuty;
    private readonly ITeamsSender _teams;
    /// <summary>
    /// Used here only to look up a server's display name by id.
    /// </summary>
    private readonly MonitoringDbContext _context;
    /// <summary>
    /// Read afresh on every notification for routing, language and per-channel enable flags;
    /// nothing is cached in this class.
    /// </summary>
    private readonly INotificationSettingsStore _settingsStore;
    private readonly ILogger<NotificationService> _logger;

    public NotificationService(
        IEmailSender email,
        IPagerDutySender pagerDuty,
        ITeamsSender teams,
        MonitoringDbContext context,
        INotificationSettingsStore settingsStore,
        ILogger<NotificationService> logger)
    {
        _email = email;
        _pagerDuty = pagerDuty;
        _teams = teams;
        _context = context;
        _settingsStore = settingsStore;
        _logger = logger;
    }

    // ------------------------------------------------------------ helpers

    private async Task<string> ResolveServerNameAsync(string serverId)
    {
        // An empty id skips the query and yields an empty name, so the subject and body show a
        // blank server.
        if (string.IsNullOrEmpty(serverId)) return string.Empty;
        var name = await _context.SqlServerInstances.AsNoTracking()
            .Where(s => s.Id == serverId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync();
        // A missing row or an empty Name falls back to the raw id, e.g. a deleted server still
        // shows as its id rather than a blank.
        return string.IsNullOrEmpty(name) ? serverId : name;
    }

    /// <summary>
    /// Resolve the language every outgoing message is generated in, from the stored
    /// notification-format settings. An unreachable store falls back to the default culture.
    /// </summary>
    private async Task<System.Globalization.CultureInfo> ResolveCultureAsync()
    {
        // Only this settings read is guarded; the routing and enable-flag reads in the send paths
        // are not, so their exceptions reach the caller.
        try
        {
            var settings = await _settingsStore.GetAsync<NotificationFormatSettings>("_NotificationFormat");
            return NotificationCulture.Resolve(settings?.Culture);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the notification language setting — falling back to the default.");
            return NotificationCulture.Resolve(null);
        }
    }

    // ------------------------------------------------------------ INotificationService

    public async Task SendAlertNotificationAsync(AlertInstance alert, AlertRule rule)
    {
        // The decision lives in NotificationChannelResolver. It applies both the per-rule
        // valve and the global kill switch.
        ChannelDecision decision = await DecideChannelsAsync(rule);
        var channels = decision.Channels;

        // Returning here also skips the server-name and culture lookups, so an alert that notifies
        // nothing costs no database query.
        if (channels.Count == 0)
        {
            // Say so, and say why, so a rule that fires nothing is distinguishable from one
            // that was never wired up.
            _logger.LogInformation(
                "Alert {AlertId} for rule '{Rule}': notifying nothing ({Explanation}).",
                alert.Id, rule.RuleName, decision.Explain());
            return;
        }

        // Subject and HTML body are built once and shared by the email send; the Teams text and
        // facts are built inside the Teams lambda.
        var serverName = await ResolveServerNameAsync(alert.ServerId);
        var culture = await ResolveCultureAsync();
        var subject = BuildSubject(alert, rule, serverName, culture);
        var htmlBody = BuildHtmlBody(alert, rule, serverName, culture, resolved: false);

        // Each sender failure is logged but doesn't block the others.
        var sends = new List<Task>();

        if (channels.Contains("email"))
        {
            // Two failure paths exist: an exception is caught and logged by SafeAsync, while a
            // returned result with Success false is logged here.
            sends.Add(SafeAsync("email", async () =>
            {
                var r = await _email.SendAsync(subject, htmlBody, null);
                if (!r.Success) _logger.LogWarning("Email channel failed for alert {AlertId}: {Error}", alert.Id, r.ErrorMessage);
            }));
        }

        if (channels.Contains("pagerduty"))
        {
            sends.Add(SafeAsync("pagerduty", async () =>
            {
                // The dedup key is the same for every alert of one rule on one server, e.g. rule 7
                // on server "abc" gives "sshm-rule-7-server-abc", so PagerDuty treats repeat
                // triggers as one incident.
                var r = await _pagerDuty.TriggerAsync(
                    summary: subject,
                    severity: MapPagerDutySeverity(rule.Severity),
                    source: serverName,
                    dedupKey: BuildDedupKey(alert, rule),
                    customDetails: BuildPagerDutyDetails(alert, rule, serverName, culture));
                if (!r.Success) _logger.LogWarning("PagerDuty channel failed for alert {AlertId}: {Error}", alert.Id, r.ErrorMessage);
            }));
        }

        if (channels.Contains("teams"))
        {
            sends.Add(SafeAsync("teams", async () =>
            {
                // Teams gets a plain-text line plus a label/value fact table instead of the HTML
                // body, coloured by the rule's severity.
                var r = await _teams.SendAsync(
                    title: subject,
                    text: BuildPlainTextBody(alert, rule, serverName, culture, resolved: false),
                    themeColor: MapTeamsColor(rule.Severity),
                    facts: BuildFacts(alert, rule, serverName, culture, resolved: false));
                if (!r.Success) _logger.LogWarning("Teams channel failed for alert {AlertId}: {Error}", alert.Id, r.ErrorMessage);
            }));
        }

        // Channels without a sender simply do nothing. Logged at Info so operators can
        // configure ahead of time.
        foreach (var unsupported in channels.Except(new[] { "email", "pagerduty", "teams" }))
        {
            // E.g. a rule listing "slack" produces this log line on every alert and sends nothing
            // for that channel.
            _logger.LogInformation("Alert {AlertId}: channel '{Channel}' configured but no sender implemented yet.", alert.Id, unsupported);
        }

        // Because every task is wrapped in SafeAsync, a channel exception is not rethrown here;
        // this only waits until all sends finish.
        await Task.WhenAll(sends);
    }

    public async Task SendAlertResolvedNotificationAsync(AlertInstance alert, AlertRule rule)
    {
        // Unlike the trigger path, an empty set returns silently here, though DecideChannelsAsync
        // has already logged the routing decision.
        var channels = await ResolveChannelsAsync(rule);
        if (channels.Count == 0) return;

        var serverName = await ResolveServerNameAsync(alert.ServerId);
        var culture = await ResolveCultureAsync();
        // The resolved-status tag is prefixed to the normal alert subject, so the subject carries
        // two bracketed tags: status first, then severity.
        var subject = $"[{NotificationTexts.Get("NotifyStatusResolved", culture)}] {BuildSubject(alert, rule, serverName, culture)}";
        var htmlBody = BuildHtmlBody(alert, rule, serverName, culture, resolved: true);

        var sends = new List<Task>();
        if (channels.Contains("email"))
        {
            sends.Add(SafeAsync("email", async () =>
            {
                var r = await _email.SendAsync(subject, htmlBody, null);
                if (!r.Success) _logger.LogWarning("Email resolve failed for alert {AlertId}: {Error}", alert.Id, r.ErrorMessage);
            }));
        }
        if (channels.Contains("pagerduty"))
        {
            sends.Add(SafeAsync("pagerduty", async () =>
            {
                // Resolving needs only the dedup key; it must match the key used by the trigger
                // for the same rule and server.
                var r = await _pagerDuty.ResolveAsync(BuildDedupKey(alert, rule));
                if (!r.Success) _logger.LogWarning("PagerDuty resolve failed for alert {AlertId}: {Error}", alert.Id, r.ErrorMessage);
            }));
        }
        if (channels.Contains("teams"))
        {
            sends.Add(SafeAsync("teams", async () =>
            {
                // Resolve messages use one fixed green colour whatever the rule's severity.
                var r = await _teams.SendAsync(
                    title: subject,
                    text: BuildPlainTextBody(alert, rule, serverName, culture, resolved: true),
                    themeColor: "00B050",
                    facts: BuildFacts(alert, rule, serverName, culture, resolved: true));
                if (!r.Success) _logger.LogWarning("Teams resolve failed for alert {AlertId}: {Error}", alert.Id, r.ErrorMessage);
            }));
        }

        await Task.WhenAll(sends);
    }

    /// <summary>
    /// Status-change notification fired when a server crosses into (or recovers from)
    /// Critical/Offline. Goes to email only. Send failures are logged rather than thrown,
    /// which keeps the caller's monitoring loop robust.
    /// </summary>
    public async Task SendServerStatusChangeNotificationAsync(string serverId, ServerStatus oldStatus, ServerStatus newStatus)
    {
        // Any move into Critical or Offline counts as escalation, including Critical to Offline;
        // recovery is only from Critical or Offline to Online. Any other transition returns below
        // and sends nothing.
        var isEscalation = newStatus is ServerStatus.Critical or ServerStatus.Offline;
        var isRecovery   = oldStatus is ServerStatus.Critical or ServerStatus.Offline && newStatus == ServerStatus.Online;
        if (!isEscalation && !isRecovery) return;

        var serverName = await ResolveServerNameAsync(serverId);
        var culture = await ResolveCultureAsync();
        // The escalation tag shows the raw enum name, not a localized label.
        var subject = isEscalation
            ? $"[{newStatus}] {NotificationTexts.Format("NotifyStatusChangeSubject", culture, serverName)}"
            : $"[{NotificationTexts.Get("NotifyStatusRecovered", culture)}] {NotificationTexts.Format("NotifyStatusRecoveredSubject", culture, serverName)}";

        // Escape every interpolated value: these lines are rendered as HTML in the body.
        var lead     = WebEncode(NotificationTexts.Format("NotifyStatusChangeLine", culture, serverName, oldStatus, newStatus));
        // The time shown is when this method runs, formatted with the invariant culture, not a
        // time passed in by the caller.
        var detected = WebEncode(NotificationTexts.Format("NotifyDetectedAt", culture, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)));
        var html = $"<p>{lead}</p><p>{detected}</p>";

        // Honour the global kill switch: a channel disabled in Notifications settings
        // must not receive anything, including these status-change notifications.
        var enabled = await GetGloballyEnabledChannelsAsync();
        // Only the global flag applies here; per-rule channels and severity routing play no part
        // in status-change mail.
        if (!enabled.Contains("email"))
        {
            _logger.LogInformation("Status-change notification for {ServerId} suppressed: the email channel is switched off.", serverId);
            return;
        }

        // Only the send is wrapped; exceptions from the server-name lookup or the enable-flag
        // reads above still propagate.
        try
        {
            var r = await _email.SendAsync(subject, html, null);
            if (!r.Success) _logger.LogWarning("Status-change email failed for {ServerId}: {Error}", serverId, r.ErrorMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send status-change notification for {ServerId}", serverId);
        }
    }

    /// <summary>
    /// Used by the resolve path, which needs only the channel set and not the explanation.
    /// </summary>
    private async Task<HashSet<string>> ResolveChannelsAsync(AlertRule rule)
    {
        var decision = await DecideChannelsAsync(rule);
        return decision.Channels;
    }

    /// <summary>
    /// Decides what goes out, applying both valves:
    ///   - the per-rule channel list, routed by the rule's severity, and
    ///   - the global per-channel kill switch in Notifications settings (a channel disabled
    ///     there is removed from every set, everywhere).
    /// The decision happens in NotificationChannelResolver, and the result is logged so an
    /// empty set is visible.
    /// </summary>
    private async Task<ChannelDecision> DecideChannelsAsync(AlertRule rule)
    {
        // Until an admin saves routing, the defaults that the Notifications page shows apply.
        var routing = await _settingsStore.GetAsync<SeverityRoutingSettings>("_SeverityRouting") ?? new SeverityRoutingSettings();

        var enabled = await GetGloballyEnabledChannelsAsync();
        // The rule's raw channel string goes in unparsed, together with its severity, the routing
        // defaults or saved routing, and the enabled set.
        var decision = NotificationChannelResolver.Resolve(rule.NotificationChannels, rule.Severity, routing, enabled);

        _logger.LogInformation(
            "Notification routing for rule '{Rule}' (severity {Severity}): {Explanation}",
            rule.RuleName, rule.Severity, decision.Explain());

        return decision;
    }

    private async Task<IReadOnlySet<string>> GetGloballyEnabledChannelsAsync()
    {
        // Case-insensitive, so a lookup for "email" also matches "Email".
        var enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var email = await _settingsStore.GetAsync<EmailSettings>("Email");
        // Settings that were never saved (null) count as enabled; only an explicit Enabled = false
        // removes a channel. Each call does three store reads.
        if (email?.Enabled ?? true)
        {
            enabled.Add("email");
        }
        var teams = await _settingsStore.GetAsync<TeamsSettings>("Teams");
        if (teams?.Enabled ?? true)
        {
            enabled.Add("teams");
        }
        var pd = await _settingsStore.GetAsync<PagerDutySettings>("PagerDuty");
        if (pd?.Enabled ?? true)
        {
            enabled.Add("pagerduty");
        }
        return enabled;
    }

    /// <summary>
    /// NotificationChannels is stored as a JSON array of channel names ("email",
    /// "pagerduty", ...). Tolerates legacy comma-separated values too.
    /// </summary>
    internal static HashSet<string> ParseChannels(string? raw)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Null, empty or whitespace-only input gives an empty set, which means no channels.
        if (string.IsNullOrWhiteSpace(raw)) return set;

        var trimmed = raw.Trim();
        if (trimmed.StartsWith("["))
        {
            try
            {
                var arr = JsonSerializer.Deserialize<string[]>(trimmed);
                // Entries are trimmed and lowercased, so ["Email", " teams"] gives {"email",
                // "teams"}.
                if (arr != null) foreach (var c in arr) set.Add(c.Trim().ToLowerInvariant());
                return set;
            }
            catch { /* fall through to delimited split */ }
        }

        // Comma, semicolon and space all separate entries, so "email; teams,pagerduty" gives three
        // channels. The set removes duplicates such as "Email,email".
        foreach (var part in trimmed.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            set.Add(part.Trim().ToLowerInvariant());
        }
        return set;
    }

    // -------------------------------------------------------- message building

    private static string BuildSubject(AlertInstance alert, AlertRule rule, string serverName, System.Globalization.CultureInfo c)
    {
        // The value part is the alert's own reading, not the raw metric/condition pair —
        // the subject is a headline, not a threshold table.
        var detail = AlertDetailFormatter.Describe(alert, rule, c);
        // With no suffix from the formatter, the actual value is shown to two decimals in the
        // notification culture, e.g. 87.456 becomes "87.46", or "87,46" in a comma-decimal
        // culture.
        var value = string.IsNullOrEmpty(detail.SubjectSuffix)
            ? NotificationTexts.Format("NotifyValueFallback", c, alert.ActualValue.ToString("F2", c))
            : detail.SubjectSuffix;
        // Gives the form "[severity label] rule name — server (value)".
        return $"[{SeverityLabel(rule.Severity, c)}] {rule.RuleName} — {serverName} ({value})";
    }

    /// <summary>
    /// The text key is built from the enum name, e.g. Critical looks up "NotifySeverityCritical".
    /// </summary>
    private static string SeverityLabel(AlertSeverity severity, System.Globalization.CultureInfo c)
        => NotificationTexts.Get("NotifySeverity" + severity, c);

    private static string BuildHtmlBody(AlertInstance alert, AlertRule rule, string serverName, System.Globalization.CultureInfo c, bool resolved)
    {
        var statusText = NotificationTexts.Get(resolved ? "NotifyStatusResolved" : "NotifyStatusTriggered", c);
        // Resolved is always green; an open alert is red only for Critical, and every other
        // severity is amber.
        var color      = resolved ? "#198754" : (rule.Severity == AlertSeverity.Critical ? "#dc3545" : "#ffc107");

        // Interpolated values come out of the database or SQL Server, so they go through
        // WebEncode before they land in this HTML.
        var detail = AlertDetailFormatter.Describe(alert, rule, c);
        // Each optional block becomes an empty string when its part of the alert detail is empty,
        // so no empty paragraph or table is emitted.
        var intro = string.IsNullOrEmpty(detail.Headline)
            ? string.Empty
            : $@"<p style=""font-size:1.05em"">{WebEncode(detail.Headline)}</p>";

        // The reading itself, one row per line of the alert detail.
        var readings = detail.Lines.Count == 0
            ? string.Empty
            : $@"<table cellpadding=""4"" style=""border-collapse:collapse;font-family:sans-serif;margin-bottom:1em"">{string.Concat(detail.Lines.Select(l => $@"<tr><td valign=""top""><strong>{WebEncode(l.Label)}</strong></td><td>{WebEncode(l.Value)}</td></tr>"))}</table>";

        // Threshold/metric/actual only mean something where the monitor computes it.
        var valueBlock = !detail.HasMeaningfulThreshold ? string.Empty : $@"
  <tr><td><strong>{WebEncode(NotificationTexts.Get("NotifyMetric", c))}</strong></td><td>{rule.MetricType}</td></tr>
  <tr><td><strong>{WebEncode(NotificationTexts.Get("NotifyThreshold", c))}</strong></td><td>{rule.Threshold.ToString("F2", c)} ({WebEncode(rule.Condition)})</td></tr>
  <tr><td><strong>{WebEncode(NotificationTexts.Get("NotifyActualValue", c))}</strong></td><td>{alert.ActualValue.ToString("F2", c)}</td></tr>";

        // The footnote is rendered after the main table in smaller grey text.
        var footnote = string.IsNullOrEmpty(detail.Footnote)
            ? string.Empty
            : $@"<p style=""color:#666;font-size:0.9em"">{WebEncode(detail.Footnote)}</p>";

        // For resolved messages the resolved-at row uses ResolvedAt, or the current time when it
        // is not set.
        return $@"
<p><strong style=""color:{color}"">[{statusText}]</strong> {WebEncode(rule.RuleName)} — {WebEncode(serverName)}</p>
{intro}
{readings}
<table cellpadding=""4"" style=""border-collapse:collapse;font-family:sans-serif"">
  <tr><td><strong>{WebEncode(NotificationTexts.Get("NotifyServer", c))}</strong></td><td>{WebEncode(serverName)}</td></tr>{valueBlock}
  <tr><td><strong>{WebEncode(NotificationTexts.Get("NotifySeverityLabel", c))}</strong></td><td>{WebEncode(SeverityLabel(rule.Severity, c))}</td></tr>
  <tr><td><strong>{WebEncode(NotificationTexts.Get("NotifyTriggeredAt", c))}</strong></td><td>{Timestamp(alert.TriggeredAt)}</td></tr>
  {(resolved ? $@"<tr><td><strong>{WebEncode(NotificationTexts.Get("NotifyResolvedAt", c))}</strong></td><td>{Timestamp(alert.ResolvedAt ?? DateTime.UtcNow)}</td></tr>" : string.Empty)}
</table>
{footnote}
<p style=""color:#666;font-size:0.9em;margin-top:1em"">— SQL Server Health Monitor</p>";
    }

    /// <summary>HTML-encode a value that is about to be interpolated into the mail body.</summary>
    private static string WebEncode(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// The value is formatted as given and labelled UTC without any conversion, so callers must
    /// pass a UTC time.
    /// </summary>
    private static string Timestamp(DateTime utc)
        => utc.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " UTC";

    /// <summary>
    /// Shared by trigger and resolve; changing its shape would stop resolves from matching
    /// incidents that are already open.
    /// </summary>
    private static string BuildDedupKey(AlertInstance alert, AlertRule rule)
        => $"sshm-rule-{rule.Id}-server-{alert.ServerId}";

    /// <summary>
    /// Medium and Warning both map to PagerDuty Warning, and any unlisted severity also becomes
    /// Warning.
    /// </summary>
    private static PagerDutySeverity MapPagerDutySeverity(AlertSeverity s) => s switch
    {
        AlertSeverity.Critical => PagerDutySeverity.Critical,
        AlertSeverity.High     => PagerDutySeverity.Error,
        AlertSeverity.Medium   => PagerDutySeverity.Warning,
        AlertSeverity.Warning  => PagerDutySeverity.Warning,
        AlertSeverity.Low      => PagerDutySeverity.Info,
        _                      => PagerDutySeverity.Warning,
    };

    /// <summary>
    /// Catches every exception, including cancellation, and logs it under the channel label, so the
    /// returned task completes normally.
    /// </summary>
    private async Task SafeAsync(string label, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Notification channel '{Channel}' threw", label);
        }
    }

    private static string BuildPlainTextBody(AlertInstance alert, AlertRule rule, string serverName, System.Globalization.CultureInfo c, bool resolved)
    {
        var detail = AlertDetailFormatter.Describe(alert, rule, c);
        // Uses the detail's Headline rather than the SubjectSuffix the subject uses, falling back
        // to the two-decimal actual value when it is empty.
        var value = string.IsNullOrEmpty(detail.Headline)
            ? NotificationTexts.Format("NotifyValueFallback", c, alert.ActualValue.ToString("F2", c))
            : detail.Headline;
        return NotificationTexts.Format(resolved ? "NotifyTeamsResolved" : "NotifyTeamsOn", c, serverName, value);
    }

    private static Dictionary<string, object?> BuildPagerDutyDetails(AlertInstance alert, AlertRule rule, string serverName, System.Globalization.CultureInfo c)
    {
        var detail = AlertDetailFormatter.Describe(alert, rule, c);
        // The fixed keys go in first, so a detail line or threshold entry with the same key
        // overwrites them.
        var details = new Dictionary<string, object?>
        {
            ["server"] = serverName,
            ["serverId"] = alert.ServerId,
            ["rule"] = rule.RuleName,
            ["severity"] = rule.Severity.ToString(),
            ["triggeredAt"] = alert.TriggeredAt,
        };
        // The key contains a space, so it appears in PagerDuty exactly as "what happened".
        if (!string.IsNullOrEmpty(detail.Headline)) details["what happened"] = detail.Headline;
        // Labels are lowercased to form keys; two lines whose labels differ only in case end up as
        // one entry, and the later line wins.
        foreach (var (label, value) in detail.Lines) details[label.ToLowerInvariant()] = value;
        if (detail.HasMeaningfulThreshold)
        {
            details["metric"] = rule.MetricType.ToString();
            details["actualValue"] = alert.ActualValue;
            details["threshold"] = rule.Threshold;
        }

        return details;
    }

    private static Dictionary<string, string> BuildFacts(AlertInstance alert, AlertRule rule, string serverName, System.Globalization.CultureInfo c, bool resolved)
    {
        var detail = AlertDetailFormatter.Describe(alert, rule, c);
        // Keys are localized labels, and later assignments overwrite earlier ones, so severity and
        // triggered-at, added last, replace any detail line with the same label.
        var facts = new Dictionary<string, string>
        {
            [NotificationTexts.Get("NotifyServer", c)] = serverName,
        };
        // Same row values the email body shows, so all three channels tell the same story.
        foreach (var (label, value) in detail.Lines) facts[label] = value;
        if (detail.HasMeaningfulThreshold)
        {
            facts[NotificationTexts.Get("NotifyMetric", c)] = rule.MetricType.ToString();
            facts[NotificationTexts.Get("NotifyThreshold", c)] = $"{rule.Threshold.ToString("F2", c)} ({rule.Condition})";
            facts[NotificationTexts.Get("NotifyActualValue", c)] = alert.ActualValue.ToString("F2", c);
        }
        facts[NotificationTexts.Get("NotifySeverityLabel", c)] = SeverityLabel(rule.Severity, c);
        facts[NotificationTexts.Get("NotifyTriggeredAt", c)] = Timestamp(alert.TriggeredAt);

        if (resolved)
        {
            facts[NotificationTexts.Get("NotifyResolvedAt", c)] = Timestamp(alert.ResolvedAt ?? DateTime.UtcNow);
        }

        return facts;
    }

    /// <summary>
    /// Colours are hex without a leading "#", unlike those in the HTML body; High shares Critical's
    /// red, and unlisted severities get orange.
    /// </summary>
    private static string MapTeamsColor(AlertSeverity s) => s switch
    {
        AlertSeverity.Critical => "C00000",
        AlertSeverity.High     => "C00000",
        AlertSeverity.Warning  => "FF8C00",
        AlertSeverity.Medium   => "FF8C00",
        AlertSeverity.Low      => "0078D4",
        _                      => "FF8C00",
    };
}
