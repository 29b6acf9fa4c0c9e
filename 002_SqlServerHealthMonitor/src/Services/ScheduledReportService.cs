/*
 * Builds scheduled health reports for one SQL Server instance or for all of them, and works out
 * when each schedule is next due and who receives it. The schedule's comma-separated section list
 * selects which section builders run. Each builder queries the monitoring database or the
 * multi-server service and returns a localized ReportSection made of string rows. BuildHtmlAsync
 * turns those sections into an inline HTML mail body, while BuildReportAsync collects them into a
 * ReportDocument that RenderForEmailAsync passes to the renderer for a PDF or CSV attachment. The
 * display culture is read from the notification format settings on every build, and each section's
 * look-back span follows the schedule frequency.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <inheritdoc />
public class ScheduledReportService : IScheduledReportService
{
    /// <summary>
    /// Queried directly for health samples, backup statuses, error-log events, index scans, alerts,
    /// query history and server names.
    /// </summary>
    private readonly MonitoringDbContext _context;
    /// <summary>
    /// Supplies the health matrix that the health section scopes and extends, and the recent events
    /// listed in the errors section.
    /// </summary>
    private readonly IMultiServerService _multiServer;
    /// <summary>
    /// Holds the notification format settings that give the culture, and the Email settings whose
    /// default recipients serve schedules without their own list.
    /// </summary>
    private readonly INotificationSettingsStore _notificationStore;
    /// <summary>
    /// Turns a ReportDocument into PDF or CSV bytes and supplies the matching file extension and
    /// content type; HTML delivery does not use it.
    /// </summary>
    private readonly IReportRenderer _renderer;

    public ScheduledReportService(MonitoringDbContext context, IMultiServerService multiServer,
        INotificationSettingsStore notificationStore, IReportRenderer renderer)
    {
        _context = context;
        _multiServer = multiServer;
        _notificationStore = notificationStore;
        _renderer = renderer;
    }

    /// <summary>Client-locale formatting for the outgoing mail (shared with notifications).</summary>
    private async Task<CultureInfo> ResolveCultureAsync()
    {
        // Any exception while reading the settings, not just a missing entry, falls back to
        // NotificationCulture.Resolve(null), so a settings problem does not stop a report; a null
        // settings object passes a null culture to the same resolver.
        try
        {
            var fmt = await _notificationStore.GetAsync<NotificationFormatSettings>("_NotificationFormat");
            return NotificationCulture.Resolve(fmt?.Culture);
        }
        catch { return NotificationCulture.Resolve(null); }
    }

    /// <summary>
    /// Shorthands for localized texts: T looks up a plain string for a key and F formats one with
    /// arguments; every caption, column header and note goes through them with the culture resolved
    /// for that build.
    /// </summary>
    private static string T(string key, CultureInfo c) => NotificationTexts.Get(key, c);
    private static string F(string key, CultureInfo c, params object[] args) => NotificationTexts.Format(key, c, args);

    public async Task<List<string>> ResolveRecipientsAsync(ServerReportSchedule schedule)
    {
        // Per-report list first (comma/semicolon/space separated); fall back to the global
        // SMTP default recipients when the report has none of its own.
        var own = (schedule.Recipients ?? string.Empty)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Trim()).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Example: "a; A, b" yields ["a", "b"], because duplicates are dropped case-insensitively
        // and the first spelling wins.
        if (own.Count > 0) return own;

        var email = await _notificationStore.GetAsync<EmailSettings>("Email");
        // The global defaults are returned as stored, without the splitting, trimming or
        // de-duplication applied above; a missing Email setting or list gives an empty list.
        return email?.DefaultRecipients?.ToList() ?? new List<string>();
    }

    /// <summary>
    /// Returns null for a missing or unknown frequency and for a weekly schedule without a day. The
    /// daily and weekly cases default the time of day to midnight UTC when none is set.
    /// </summary>
    public DateTime? ComputeNextDueAtUtc(ServerReportSchedule schedule, DateTime nowUtc)
    {
        // Anchor: last successful send, or creation when it never ran.
        var anchor = schedule.LastSentAt ?? schedule.CreatedAt;

        // Hourly ignores nowUtc and is simply one hour after the anchor, so a schedule that has
        // been idle for a day comes out already overdue.
        return schedule.Frequency?.ToLowerInvariant() switch
        {
            "hourly" => anchor.AddHours(1),
            "daily" => NextDailyDue(anchor, nowUtc, schedule.TimeOfDayUtc ?? TimeSpan.Zero),
            "weekly" when schedule.DayOfWeek.HasValue
                => NextWeeklyDue(anchor, nowUtc, schedule.DayOfWeek.Value, schedule.TimeOfDayUtc ?? TimeSpan.Zero),
            _ => null
        };
    }

    /// <summary>Today at the UTC time of day, or tomorrow when the anchor is already at or
    /// past that moment.</summary>
    private static DateTime NextDailyDue(DateTime anchor, DateTime nowUtc, TimeSpan time)
    {
        // Example with time 08:00: an anchor of yesterday 08:00 gives today 08:00, which is due
        // once now passes it; an anchor of today 08:05, already sent, gives tomorrow 08:00.
        var candidate = nowUtc.Date + time;
        return anchor >= candidate ? candidate.AddDays(1) : candidate;
    }

    private static DateTime NextWeeklyDue(DateTime anchor, DateTime nowUtc, DayOfWeek day, TimeSpan time)
    {
        var candidate = nowUtc.Date + time;
        // Days forward to the target weekday, kept within 0–6 by adding 7 before the modulo; from
        // a Wednesday to a Monday this is (1 - 3 + 7) % 7 = 5.
        var addDays = ((int)day - (int)candidate.DayOfWeek + 7) % 7;
        var next = candidate.AddDays(addDays);
        // When that slot is not after the last send, for example the target day is today and the
        // report already went out after the time of day, move a full week ahead so one slot is not
        // sent twice.
        if (next <= anchor) next = next.AddDays(7);
        return next;
    }

    public async Task<string> BuildHtmlAsync(ServerReportSchedule schedule)
    {
        // Section names are trimmed and lower-cased, so "Health, ALERTS" matches; unknown names
        // are ignored, and sections always appear in the fixed order below whatever order the
        // schedule lists them in.
        var sections = ParseSections(schedule.Sections);
        var c = await ResolveCultureAsync();
        var sb = new System.Text.StringBuilder();
        sb.Append("<div style=\"font-family:Segoe UI,Arial,sans-serif;color:#212529\">");
        // The schedule name, the localized labels and the scope label are HTML-encoded before
        // going into the markup; the invariant-format stamp is inserted as is.
        sb.Append($"<h2 style=\"margin:0 0 4px\">SQL Server Health Monitor — {System.Net.WebUtility.HtmlEncode(schedule.Name)}</h2>");
        sb.Append($"<div style=\"color:#666;font-size:0.9em;margin-bottom:1em\">{System.Net.WebUtility.HtmlEncode(T("RptGenerated", c))} {Stamp(DateTime.UtcNow)} · {System.Net.WebUtility.HtmlEncode(T("RptScope", c))}: {System.Net.WebUtility.HtmlEncode(await ScopeLabelAsync(schedule, c))}</div>");

        // Health matrix is the base for the health section (server scope applied).
        var rows = await _multiServer.BuildHealthMatrixAsync();
        // Scoping happens in memory after the full matrix is built, so a single-server schedule
        // still builds the matrix for every server.
        if (schedule.ServerId != null)
            rows = rows.Where(r => r.ServerId == schedule.ServerId).ToList();

        if (sections.Contains("health"))
            sb.Append(SectionToHtml(await HealthSectionDocAsync(schedule, rows, c), c));

        // Look-back of 1, 24 or 168 hours for the alert, event and error-log sections; the health
        // section uses ReportWindow instead, and the queries section computes this value itself.
        var hours = HoursPerFrequency(schedule);

        if (sections.Contains("alerts"))
            sb.Append(await BuildAlertsSectionAsync(schedule, hours, c));

        if (sections.Contains("errors"))
            sb.Append(await BuildErrorsSectionAsync(schedule, hours, c));

        if (sections.Contains("queries"))
            sb.Append(await BuildTopQueriesSectionAsync(schedule, c));

        if (sections.Contains("backups"))
            sb.Append(SectionToHtml(await BackupsSectionDocAsync(schedule, c), c));

        if (sections.Contains("errorlog"))
            sb.Append(SectionToHtml(await ErrorLogSectionDocAsync(schedule, hours, c), c));

        if (sections.Contains("indexactions"))
            sb.Append(SectionToHtml(await IndexActionsSectionDocAsync(schedule, c), c));

        // The footer closes the wrapper div opened before the heading.
        sb.Append("<hr/><p style=\"color:#999;font-size:0.85em\">— SQL Server Health Monitor</p>");
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Mirrors BuildHtmlAsync section for section but keeps the ReportSection objects so the
    /// renderer can lay them out as PDF or CSV; changes to section selection or order have to be
    /// made in both methods.
    /// </summary>
    public async Task<ReportDocument> BuildReportAsync(ServerReportSchedule schedule)
    {
        var sections = ParseSections(schedule.Sections);
        var hours = HoursPerFrequency(schedule);
        var c = await ResolveCultureAsync();

        // Values stay unencoded because this document is not HTML; the labels are resolved here so
        // the renderer gets ready-made texts in the report culture.
        var doc = new ReportDocument
        {
            Title = $"SQL Server Health Monitor — {schedule.Name}",
            Scope = await ScopeLabelAsync(schedule, c),
            GeneratedAtUtc = DateTime.UtcNow,
            ScopeLabel = T("RptScope", c),
            GeneratedLabel = T("RptGenerated", c),
            NoDataNote = T("RptNoData", c),
        };

        var rows = await _multiServer.BuildHealthMatrixAsync();
        if (schedule.ServerId != null)
            rows = rows.Where(r => r.ServerId == schedule.ServerId).ToList();

        if (sections.Contains("health"))
            doc.Sections.Add(await HealthSectionDocAsync(schedule, rows, c));

        if (sections.Contains("alerts"))
            doc.Sections.Add(await AlertsSectionDocAsync(schedule, hours, c));

        if (sections.Contains("errors"))
            doc.Sections.Add(await ErrorsSectionDocAsync(schedule, hours, c));

        if (sections.Contains("queries"))
            doc.Sections.Add(await QueriesSectionDocAsync(schedule, c));

        if (sections.Contains("backups"))
            doc.Sections.Add(await BackupsSectionDocAsync(schedule, c));

        if (sections.Contains("errorlog"))
            doc.Sections.Add(await ErrorLogSectionDocAsync(schedule, hours, c));

        if (sections.Contains("indexactions"))
            doc.Sections.Add(await IndexActionsSectionDocAsync(schedule, c));

        return doc;
    }

    public async Task<RenderedReport> RenderForEmailAsync(ServerReportSchedule schedule)
    {
        // The attachment test is delegated to ReportFormats.IsAttachment; any format it rejects
        // gets the full HTML report as the mail body.
        if (!ReportFormats.IsAttachment(schedule.Format))
        {
            // HTML delivery inlines the body and renders no attachment — no PDF/CSV work done.
            return new RenderedReport(await BuildHtmlAsync(schedule), null);
        }

        var doc = await BuildReportAsync(schedule);
        // Only "Pdf" in any casing selects PDF; every other attachment format is rendered as CSV.
        var bytes = string.Equals(schedule.Format, "Pdf", StringComparison.OrdinalIgnoreCase)
            ? _renderer.RenderPdf(doc)
            : _renderer.RenderCsv(doc);

        // The file-name stamp comes from the UTC clock; a report named "Daily prod" becomes
        // "Daily-prod-<yyyyMMdd-HHmm>.<extension>".
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmm");
        var fileName = $"{Sanitize(schedule.Name)}-{stamp}.{_renderer.FileExtension(schedule.Format)}";
        var attachment = new EmailAttachment(fileName, _renderer.ContentType(schedule.Format), bytes);

        // The culture is read again for this short body; BuildReportAsync resolved it separately
        // for the attachment, so the settings store is read twice per send.
        var ec = await ResolveCultureAsync();
        var scopeLabel = System.Net.WebUtility.HtmlEncode(T("RptScope", ec))
                       + ": " + System.Net.WebUtility.HtmlEncode(await ScopeLabelAsync(schedule, ec));
        // The report name is encoded and wrapped in strong tags before being passed as a format
        // argument, and the format is upper-cased, so the formatted RptAttachmentBody text is
        // inserted without further encoding.
        var body =
            "<div style=\"font-family:Segoe UI,Arial,sans-serif;color:#212529\">" +
            $"<p>{F("RptAttachmentBody", ec, "<strong>" + System.Net.WebUtility.HtmlEncode(schedule.Name) + "</strong>", schedule.Format.ToUpperInvariant())}</p>" +
            $"<p style=\"color:#666;font-size:0.9em\">{System.Net.WebUtility.HtmlEncode(T("RptGenerated", ec))} {Stamp(DateTime.UtcNow)} · {scopeLabel}</p>" +
            "<p style=\"color:#999;font-size:0.85em\">— SQL Server Health Monitor</p></div>";
        return new RenderedReport(body, attachment);
    }

    // === Time window ==============================================================

    private (DateTime fromUtc, DateTime toUtc) ReportWindow(ServerReportSchedule schedule)
    {
        var now = DateTime.UtcNow;
        var hours = HoursPerFrequency(schedule);
        // Cap the catch-up window at 2× the frequency so a schedule that was failing for weeks
        // doesn't suddenly report a month of events in one go.
        var floor = now.AddHours(-hours * 2);
        // Example for a daily schedule: a schedule never sent covers the last 24 hours; one last
        // sent 3 days ago is clamped to the last 48 hours; one last sent 6 hours ago covers those
        // 6 hours.
        var from = schedule.LastSentAt ?? now.AddHours(-hours);
        if (from < floor) from = floor;
        return (from, now);
    }

    // === Sections =================================================================

    private async Task<ReportSection> HealthSectionDocAsync(ServerReportSchedule schedule,
        List<ServerHealthMatrixRow> rows, CultureInfo c)
    {
        // Unlike the other sections, health statistics use the catch-up window from ReportWindow,
        // so the span runs from the last send, or from one frequency back, up to twice the
        // frequency.
        var (fromUtc, toUtc) = ReportWindow(schedule);
        // The span is used only in the title and is floored at 1, so a window of a few minutes
        // still reads as one hour.
        var hours = Math.Max(1.0, (toUtc - fromUtc).TotalHours);
        // Matrix rows without a server id are left out of the query and get no statistics below.
        var serverIds = rows.Select(r => r.ServerId).Where(id => id != null).ToList();
        // Windowed aggregates of the raw PerformanceHistory samples, per server.
        var stats = await _context.PerformanceHistories.AsNoTracking()
            .Where(h => serverIds.Contains(h.ServerId) && h.Timestamp >= fromUtc && h.Timestamp <= toUtc)
            .GroupBy(h => h.ServerId)
            .Select(g => new
            {
                ServerId = g.Key,
                Samples = g.Count(),
                CpuAvg = g.Average(h => h.CpuUsagePercent), CpuMin = g.Min(h => h.CpuUsagePercent), CpuMax = g.Max(h => h.CpuUsagePercent),
                MemAvg = g.Average(h => (double)h.MemoryUsageMB), MemMax = g.Max(h => h.MemoryUsageMB),
                ConnAvg = g.Average(h => (double)h.ActiveConnections), ConnMax = g.Max(h => h.ActiveConnections),
                BlockMax = g.Max(h => h.BlockedProcesses),
            })
            .ToListAsync();
        // GroupBy yields one entry per server id, so ToDictionary meets no duplicate keys.
        var statsByServer = stats.ToDictionary(x => x.ServerId!);

        return new ReportSection
        {
            Title = F("RptHealthTitle", c, hours.ToString("F0", c), Stamp(fromUtc)),
            Columns = new[] { T("RptColServer", c), T("RptColStatus", c), T("RptColSamples", c), T("RptColCpuAvg", c), T("RptColCpuMinMax", c), T("RptColMemAvg", c), T("RptColMemMax", c), T("RptColConnAvgMax", c), T("RptColBlockMax", c), T("RptColDeadlocks24h", c), T("RptColDisk", c), T("RptColTempDb", c), T("RptColIdxFrag", c) },
            EmptyNote = T("RptNoServers", c),
            Rows = rows.Select(r =>
            {
                // A server with no samples in the window gets no entry here and shows "0" samples
                // and dashes for every sampled column; deadlocks, disk, TempDB and fragmentation
                // come from the matrix row and are shown either way.
                var s = r.ServerId != null && statsByServer.TryGetValue(r.ServerId, out var x) ? x : null;
                return (IReadOnlyList<string>)new[]
                {
                    r.ServerName,
                    r.Status,
                    s != null ? s.Samples.ToString("N0", c) : "0",
                    s != null ? s.CpuAvg.ToString("F1", c) : "—",
                    s != null ? $"{s.CpuMin.ToString("F0", c)} / {s.CpuMax.ToString("F0", c)}" : "—",
                    s != null ? s.MemAvg.ToString("N0", c) : "—",
                    s != null ? s.MemMax.ToString("N0", c) : "—",
                    s != null ? $"{s.ConnAvg.ToString("F0", c)} / {s.ConnMax.ToString(c)}" : "—",
                    s != null ? s.BlockMax.ToString(c) : "—",
                    r.Deadlocks24h.ToString(c),
                    Num(r.StorageWorstFreePercent, "F0", c, T("RptPercentFree", c)),
                    Num(r.TempDbUsedPercent, "F0", c, "%"),
                    Num(r.IndexFragPercent, "F0", c, "%"),
                };
            }).ToList(),
        };
    }

    /// <summary>
    /// Loads the id-to-name map of every registered instance; each section that shows server names
    /// calls this again, so a report with several sections reads the table several times.
    /// </summary>
    private async Task<Dictionary<string, string>> ServerNamesAsync() =>
        await _context.SqlServerInstances.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name);

    private async Task<string> ScopeLabelAsync(ServerReportSchedule schedule, CultureInfo c)
    {
        // An unscoped schedule shows the all-servers label; a scoped schedule whose id is no
        // longer registered gets the unknown-server text from NameOf.
        if (schedule.ServerId == null) return T("RptAllServers", c);
        var names = await ServerNamesAsync();
        return NameOf(names, schedule.ServerId, c);
    }

    /// <summary>
    /// A null id means a row not tied to one server and gets RptAllScope; an id missing from the
    /// map gets RptUnknownServer.
    /// </summary>
    private static string NameOf(IReadOnlyDictionary<string, string> names, string? serverId, CultureInfo c) =>
        serverId != null ? (names.TryGetValue(serverId, out var n) ? n : T("RptUnknownServer", c)) : T("RptAllScope", c);

    private async Task<ReportSection> BackupsSectionDocAsync(ServerReportSchedule schedule, CultureInfo c)
    {
        var names = await ServerNamesAsync();
        // Only rows at Warning or Critical level are listed; databases at other levels do not
        // appear in the table.
        var q = _context.DatabaseBackupStatuses.AsNoTracking()
            .Where(b => b.Level == BackupStatusLevel.Critical || b.Level == BackupStatusLevel.Warning);
        if (schedule.ServerId != null)
            q = q.Where(b => b.ServerId == schedule.ServerId);

        // Sorted by level descending, then by database name, and capped at 60 rows, so the count
        // shown in the title never exceeds 60.
        var rows = await q.OrderByDescending(b => b.Level).ThenBy(b => b.DatabaseName).Take(60).ToListAsync();
        // A second existence check over every level separates the empty case "all backups fine"
        // from "no backup status recorded yet" for the same scope.
        var anyChecked = await (schedule.ServerId != null
            ? _context.DatabaseBackupStatuses.AsNoTracking().Where(b => b.ServerId == schedule.ServerId)
            : _context.DatabaseBackupStatuses.AsNoTracking()).AnyAsync();

        return new ReportSection
        {
            Title = rows.Count > 0 ? F("RptBackupsTitleWithCount", c, rows.Count.ToString(c)) : T("RptBackupsTitle", c),
            Columns = new[] { T("RptColServer", c), T("RptColDatabase", c), T("RptColStatus", c), T("RptColRecovery", c), T("RptColLastFull", c), T("RptColLastLog", c), T("RptColReason", c) },
            EmptyNote = anyChecked ? T("RptBackupsAllOk", c) : T("RptBackupsNeverChecked", c),
            Rows = rows.Select(b => (IReadOnlyList<string>)new[]
            {
                NameOf(names, b.ServerId, c), b.DatabaseName, b.Level.ToString(), b.RecoveryModel,
                Short(b.LastFull) ?? T("RptNever", c), Short(b.LastLog) ?? T("RptNever", c), b.Reason,
            }).ToList(),
        };
    }

    private async Task<ReportSection> ErrorLogSectionDocAsync(ServerReportSchedule schedule, int hours, CultureInfo c)
    {
        var names = await ServerNamesAsync();
        // The cut-off is taken from the local clock, DateTime.Now, and compared with LoggedAt; the
        // Level filter keeps Error and any level with a greater enum value.
        var since = DateTime.Now.AddHours(-hours);
        var q = _context.ErrorLogEvents.AsNoTracking()
            .Where(e => e.LoggedAt >= since && e.Level >= ErrorLogLevel.Error);
        if (schedule.ServerId != null)
            q = q.Where(e => e.ServerId == schedule.ServerId);

        // Most severe first, newest first within a level, capped at 40 rows; messages are cut to
        // 160 characters below.
        var rows = await q.OrderByDescending(e => e.Level).ThenByDescending(e => e.LoggedAt).Take(40).ToListAsync();
        return new ReportSection
        {
            Title = F("RptErrorLogTitle", c, hours.ToString(c)) + Count(rows.Count, c),
            Columns = new[] { T("RptColWhen", c), T("RptColServer", c), T("RptColLevel", c), T("RptColCategory", c), T("RptColErrorNumber", c), T("RptColMessage", c) },
            EmptyNote = T("RptErrorLogNone", c),
            Rows = rows.Select(e => (IReadOnlyList<string>)new[]
            {
                Short(e.LoggedAt), NameOf(names, e.ServerId, c), e.Level.ToString(), e.Category.ToString(),
                e.ErrorNumber?.ToString(c) ?? "", Truncate(e.Message, 160),
            }).ToList(),
        };
    }

    private async Task<ReportSection> IndexActionsSectionDocAsync(ServerReportSchedule schedule, CultureInfo c)
    {
        var names = await ServerNamesAsync();
        // Latest completed run per (server, type), scoped.
        var runs = await _context.IndexScanRuns.AsNoTracking()
            .Where(r => r.Status == IndexScanStatus.Succeeded || r.Status == IndexScanStatus.Partial)
            .Where(r => schedule.ServerId == null || r.ServerId == schedule.ServerId)
            .GroupBy(r => new { r.ServerId, r.ScanType })
            .Select(g => g.OrderByDescending(r => r.StartedAt).First())
            .ToListAsync();

        // When no succeeded or partial scan exists, a separate note is used, distinct from the
        // note for scans that found nothing to act on.
        if (runs.Count == 0)
        {
            return new ReportSection
            {
                Title = T("RptIndexActionsTitle", c),
                Columns = IndexColumns(c),
                EmptyNote = T("RptIndexNoScan", c),
                Rows = new List<IReadOnlyList<string>>(),
            };
        }

        var runIds = runs.Select(r => r.Id).ToList();
        // Both lookups are keyed by run id; every result row below belongs to one of these runs,
        // so the indexers always find a key.
        var typeByRun = runs.ToDictionary(r => r.Id, r => r.ScanType);
        var serverByRun = runs.ToDictionary(r => r.Id, r => r.ServerId);

        // Wide net, then the per-database cap in memory.
        var raw = await _context.IndexScanIndexResults.AsNoTracking()
            .Where(r => runIds.Contains(r.ScanRunId))
            .OrderByDescending(r => r.Priority).ThenByDescending(r => r.ImpactScore)
            .Take(400)
            .ToListAsync();

        // The counters cap each (server, database) pair at 5 rows, with at most 20 rows overall;
        // if the seven top results all come from one database, the sixth and seventh are skipped
        // and later databases fill in. Only the first 400 results by priority and impact are
        // considered.
        var perDb = new Dictionary<(string Server, string Db), int>();
        var kept = new List<IndexScanIndexResult>();
        foreach (var row in raw)
        {
            var key = (serverByRun[row.ScanRunId], row.DatabaseName);
            perDb.TryGetValue(key, out var n);
            if (n >= 5) continue;
            perDb[key] = n + 1;
            kept.Add(row);
            if (kept.Count >= 20) break;
        }

        return new ReportSection
        {
            Title = T("RptIndexActionsRanked", c) + (kept.Count > 0 ? F("RptIndexActionsCap", c, kept.Count.ToString(c), 5.ToString(c)) : ""),
            Columns = IndexColumns(c),
            EmptyNote = T("RptIndexNothing", c),
            Rows = kept.Select(r =>
            {
                // Missing-index results show the score as a plain number through RptScoreUnit, and
                // other scan types show it as megabytes with one decimal; a result without a score
                // shows an empty cell.
                var type = typeByRun[r.ScanRunId];
                var impact = !r.ImpactScore.HasValue ? ""
                    : type == IndexScanType.Missing ? F("RptScoreUnit", c, r.ImpactScore.Value.ToString("N0", c))
                    : r.ImpactScore.Value.ToString("F1", c) + " MB";
                // The recommended action comes from IndexImpactScorer, based on the scan type and
                // the fragmentation percentage.
                var action = IndexImpactScorer.RecommendedAction(type, r.FragmentationPercent);
                return (IReadOnlyList<string>)new[]
                {
                    NameOf(names, serverByRun[r.ScanRunId], c), type.ToString(), r.DatabaseName,
                    $"{r.SchemaName}.{r.TableName}.{r.IndexName}", impact, action.ToString(),
                };
            }).ToList(),
        };
    }

    /// <summary>
    /// Every title, header and cell is HTML-encoded here, so section builders work in plain text. A
    /// section without rows renders only its heading and its empty note, or the generic
    /// nothing-to-report text when the note is null.
    /// </summary>
    private static string SectionToHtml(ReportSection section, CultureInfo c)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"<h3 style=\"margin-top:1.2em\">{System.Net.WebUtility.HtmlEncode(section.Title)}</h3>");
        if (section.Rows.Count == 0)
        {
            sb.Append($"<p style=\"color:#198754\">{System.Net.WebUtility.HtmlEncode(section.EmptyNote ?? T("RptNothingToReport", c))}</p>");
            return sb.ToString();
        }

        sb.Append("<table cellpadding=\"5\" style=\"border-collapse:collapse;border:1px solid #dee2e6;font-size:0.9em\">");
        sb.Append("<tr style=\"background:#343a40;color:#fff\">");
        foreach (var h in section.Columns)
            sb.Append($"<th>{System.Net.WebUtility.HtmlEncode(h)}</th>");
        sb.Append("</tr>");
        foreach (var row in section.Rows)
        {
            sb.Append("<tr style=\"border-top:1px solid #dee2e6\">");
            // Cells are written in row order under the header cells, and null cells render as
            // empty.
            foreach (var cell in row)
                sb.Append($"<td>{System.Net.WebUtility.HtmlEncode(cell ?? string.Empty)}</td>");
            sb.Append("</tr>");
        }
        sb.Append("</table>");
        return sb.ToString();
    }

    private async Task<ReportSection> AlertsSectionDocAsync(ServerReportSchedule schedule, int hours, CultureInfo c)
    {
        // Uses a UTC cut-off from the fixed frequency look-back, keeps the newest 50 alerts by
        // trigger time, and loads each alert's rule for its name and severity.
        var since = DateTime.UtcNow.AddHours(-hours);
        var q = _context.AlertInstances.Include(a => a.AlertRule).Where(a => a.TriggeredAt >= since);
        if (schedule.ServerId != null)
            q = q.Where(a => a.ServerId == schedule.ServerId);

        var alerts = await q.OrderByDescending(a => a.TriggeredAt).Take(50).ToListAsync();
        var alertServerNames = await ServerNamesAsync();

        // State reads resolved ahead of acknowledged ahead of active, so an acknowledged alert
        // that later resolved shows as resolved; without a rule the name is "?" and the severity
        // empty, otherwise the severity text is looked up under "NotifySeverity" plus the rule's
        // severity.
        return new ReportSection
        {
            Title = F("RptAlertsTitle", c, hours.ToString(c)) + Count(alerts.Count, c),
            Columns = new[] { T("RptColWhen", c), T("RptColServer", c), T("RptColRule", c), T("RptColSeverityShort", c), T("RptColValue", c), T("RptColState", c) },
            EmptyNote = T("RptAlertsNone", c),
            Rows = alerts.Select(a => (IReadOnlyList<string>)new[]
            {
                Short(a.TriggeredAt),
                NameOf(alertServerNames, a.ServerId, c),
                a.AlertRule?.RuleName ?? "?",
                a.AlertRule == null ? "" : T("NotifySeverity" + a.AlertRule.Severity, c),
                a.ActualValue.ToString("F2", c),
                a.ResolvedAt != null ? T("RptStateResolved", c) : a.AcknowledgedAt != null ? T("RptStateAcked", c) : T("RptStateActive", c),
            }).ToList()
        };
    }

    private async Task<ReportSection> ErrorsSectionDocAsync(ServerReportSchedule schedule, int hours, CultureInfo c)
    {
        // Events come from the multi-server service with the frequency look-back, null as the
        // second argument and the schedule's server id; the fields are shown as returned, with a
        // null detail shown as empty.
        var errors = await _multiServer.GetRecentErrorsAsync(hours, null, schedule.ServerId);
        return new ReportSection
        {
            Title = F("RptEventsTitle", c, hours.ToString(c)) + Count(errors.Count, c),
            Columns = new[] { T("RptColWhen", c), T("RptColServer", c), T("RptColSource", c), T("RptColSeverityShort", c), T("RptColEvent", c), T("RptColDetail", c) },
            EmptyNote = T("RptEventsNone", c),
            Rows = errors.Select(ev => (IReadOnlyList<string>)new[]
            {
                Short(ev.When), ev.ServerName, ev.Source, ev.Severity, ev.Title, ev.Detail ?? ""
            }).ToList()
        };
    }

    /// <summary>
    /// Top queries of the report window, ranked per (server, query hash) by the highest
    /// recorded average duration, with one sample text per query.
    /// </summary>
    private async Task<ReportSection> QueriesSectionDocAsync(ServerReportSchedule schedule, CultureInfo c)
    {
        var names = await ServerNamesAsync();
        // Uses the fixed frequency look-back from the UTC clock, not ReportWindow.
        var since = DateTime.UtcNow.AddHours(-HoursPerFrequency(schedule));
        var q = _context.QueryPerformanceHistories.AsNoTracking().Where(x => x.Timestamp >= since);
        if (schedule.ServerId != null)
            q = q.Where(x => x.ServerId == schedule.ServerId);

        // Per-query aggregate over the whole window, then one sample text per (server, hash).
        var aggregates = await q
            .GroupBy(x => new { x.ServerId, x.QueryHash })
            .Select(g => new
            {
                g.Key.ServerId,
                g.Key.QueryHash,
                AvgDurationMs = g.Max(x => x.AvgDurationMs),
                ExecutionCount = g.Max(x => x.ExecutionCount),
                AvgCpuTimeMs = g.Max(x => x.AvgCpuTimeMs),
            })
            .OrderByDescending(x => x.AvgDurationMs)
            .Take(10)
            .ToListAsync();

        // Only the hash is filtered in the database, so rows of another server with the same hash
        // can come back; the lookup below keys on server and hash together, so those rows are
        // never shown against the wrong server.
        var hashes = aggregates.Select(t => t.QueryHash).Distinct().ToList();
        var sample = await q.Where(x => hashes.Contains(x.QueryHash))
            .Select(x => new { x.ServerId, x.QueryHash, x.QueryTextSample })
            .ToListAsync();

        // The first text seen for each (server, hash) pair is kept, with no ordering applied; a
        // pair without a sample gives an empty query cell.
        var samples = sample
            .GroupBy(x => new { x.ServerId, x.QueryHash })
            .ToDictionary(g => (g.Key.ServerId, g.Key.QueryHash), g => g.First().QueryTextSample);

        // Each row shows the highest duration, execution count and CPU time recorded for that
        // query in the window, and the three maxima may come from different samples; query text is
        // cut to 150 characters.
        return new ReportSection
        {
            Title = T("RptQueriesTitle", c),
            Columns = new[] { T("RptColServer", c), T("RptColAvgMs", c), T("RptColExecs", c), T("RptColCpuMs", c), T("RptColQuery", c) },
            EmptyNote = T("RptQueriesNone", c),
            Rows = aggregates.Select(x => (IReadOnlyList<string>)new[]
            {
                NameOf(names, x.ServerId, c),
                x.AvgDurationMs.ToString("F0", c),
                x.ExecutionCount.ToString("N0", c),
                x.AvgCpuTimeMs.ToString("F0", c),
                Truncate(
                    samples.TryGetValue((x.ServerId, x.QueryHash), out var s) ? s : string.Empty,
                    150),
            }).ToList(),
        };
    }

    // === Helpers ==================================================================

    private static HashSet<string> ParseSections(string? csv) =>
        (csv ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().ToLowerInvariant()).ToHashSet();

    /// <summary>
    /// Example: 12.4 with "F0" and suffix "%" gives "12%"; a null value gives a dash without the
    /// suffix.
    /// </summary>
    private static string Num(double? v, string fmt, CultureInfo c, string suffix = "") =>
        v.HasValue ? v.Value.ToString(fmt, c) + suffix : "—";

    /// <summary>
    /// Shared by both outcomes of the index-action section, so the empty and the filled section
    /// have the same headers.
    /// </summary>
    private static string[] IndexColumns(CultureInfo c) => new[] { T("RptColServer", c), T("RptColFinding", c), T("RptColDatabase", c), T("RptColIndex", c), T("RptColBenefit", c), T("RptColAction", c) };

    /// <summary>
    /// Example: 0 gives an empty string and 3 gives " (3)", appended to section titles.
    /// </summary>
    private static string Count(int n, CultureInfo c) => n > 0 ? $" ({n.ToString(c)})" : "";

    /// <summary>
    /// Both timestamp helpers use the invariant culture whatever the report language; Short returns
    /// null for a null time, so callers can substitute the "never" text.
    /// </summary>
    private static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private static string? Short(DateTime? at) => at?.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);

    private static string Sanitize(string name)
    {
        // Every character that is not a letter, digit, hyphen or underscore becomes a hyphen;
        // "Weekly report/prod" becomes "Weekly-report-prod".
        var clean = new string((name ?? "report").Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '-').ToArray());
        // Only a null or empty name can leave clean empty, since every other character maps to a
        // visible one.
        return string.IsNullOrWhiteSpace(clean) ? "report" : clean;
    }

    /// <summary>
    /// Any frequency other than hourly or weekly, including daily, null and unknown values, counts
    /// as 24 hours.
    /// </summary>
    private static int HoursPerFrequency(ServerReportSchedule s) => s.Frequency?.ToLowerInvariant() switch
    {
        "hourly" => 1,
        "weekly" => 24 * 7,
        _ => 24,
    };

    /// <summary>
    /// Thin wrappers that let BuildHtmlAsync render the alert, event and query sections straight to
    /// HTML.
    /// </summary>
    private async Task<string> BuildAlertsSectionAsync(ServerReportSchedule schedule, int lookbackHours, CultureInfo c)
        => SectionToHtml(await AlertsSectionDocAsync(schedule, lookbackHours, c), c);

    private async Task<string> BuildErrorsSectionAsync(ServerReportSchedule schedule, int lookbackHours, CultureInfo c)
        => SectionToHtml(await ErrorsSectionDocAsync(schedule, lookbackHours, c), c);

    private async Task<string> BuildTopQueriesSectionAsync(ServerReportSchedule schedule, CultureInfo c)
        => SectionToHtml(await QueriesSectionDocAsync(schedule, c), c);

    /// <summary>
    /// Example: a 200-character string with n = 150 becomes its first 150 characters plus an
    /// ellipsis; null or empty input gives an empty string.
    /// </summary>
    private static string Truncate(string s, int n) =>
        string.IsNullOrEmpty(s) ? string.Empty : s.Length <= n ? s : s[..n] + "…";
}
