/*
 * Builds an admin report of alert activity over a look-back window. One query loads every alert
 * triggered since a cutoff, together with its rule, and all figures are then computed in memory
 * from that single list. Counts, mean acknowledge and resolve times, the busiest rules and
 * servers, quickly self-resolving rules and a per-severity tally all read the same list, so they
 * describe the same set of alerts. Server names come from a separate lookup that is loaded first.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Pages.Reports;

[Authorize(Roles = "Admin")]
public class AlertStatsModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly ILogger<AlertStatsModel> _logger;

    public AlertStatsModel(MonitoringDbContext context, ILogger<AlertStatsModel> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Bound from the query string on GET, so a request can choose the window; it is clamped before
    /// it is used.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int DaysBack { get; set; } = 30;

    /// <summary>
    /// Cutoff derived from DaysBack and exposed so the page can show where the window starts.
    /// </summary>
    public DateTime SinceUtc { get; private set; }
    public int TotalAlerts { get; private set; }
    public int ResolvedCount { get; private set; }
    public int AckedCount { get; private set; }
    public int ActiveCount { get; private set; }

    /// <summary>Mean Time To Acknowledge (Average über ack'te Alerts, in Minuten).</summary>
    public double? MttaMinutes { get; private set; }
    /// <summary>Mean Time To Resolve.</summary>
    public double? MttrMinutes { get; private set; }

    public List<NoisyRule> NoisyRules { get; private set; } = new();
    public List<NoisyServer> NoisyServers { get; private set; } = new();
    public List<FlappingRule> FlappingRules { get; private set; } = new();
    public Dictionary<string, int> SeverityCounts { get; private set; } = new();

    public async Task OnGetAsync()
    {
        // Keeps the window between one day and a year; for example, 0 becomes 1 and 1000 becomes
        // 365.
        DaysBack = Math.Clamp(DaysBack, 1, 365);
        SinceUtc = DateTime.UtcNow.AddDays(-DaysBack);

        // Server-Namen vorab laden — AlertInstance hat nur ServerId.
        var serverNames = await _context.SqlServerInstances
            .ToDictionaryAsync(s => s.Id, s => s.Name);
        // Falls back to the raw id when no instance row matches, so alerts for unknown servers
        // still get a label.
        string SrvName(string id) => serverNames.TryGetValue(id, out var n) ? n : id;

        // Include loads each alert's rule with it, so grouping by rule name and severity needs no
        // further queries; everything after this runs in memory.
        var alerts = await _context.AlertInstances
            .Include(a => a.AlertRule)
            .Where(a => a.TriggeredAt >= SinceUtc)
            .ToListAsync();

        TotalAlerts = alerts.Count;
        ResolvedCount = alerts.Count(a => a.ResolvedAt != null);
        AckedCount = alerts.Count(a => a.AcknowledgedAt != null);
        ActiveCount = alerts.Count(a => a.IsActive);

        var ackedAlerts = alerts.Where(a => a.AcknowledgedAt != null).ToList();
        // The guard matters because Average throws on an empty sequence; with no acknowledged
        // alerts MttaMinutes stays null. Example: acknowledgements after 4 and 10 minutes average
        // to 7.
        if (ackedAlerts.Count > 0)
            MttaMinutes = ackedAlerts.Average(a => (a.AcknowledgedAt!.Value - a.TriggeredAt).TotalMinutes);

        var resolvedAlerts = alerts.Where(a => a.ResolvedAt != null).ToList();
        // Same pattern as above: MttrMinutes stays null when nothing in the window was resolved.
        if (resolvedAlerts.Count > 0)
            MttrMinutes = resolvedAlerts.Average(a => (a.ResolvedAt!.Value - a.TriggeredAt).TotalMinutes);

        // Top Noisy Rules: Anzahl Triggers + Resolved-Quote.
        NoisyRules = alerts.Where(a => a.AlertRule != null)
            .GroupBy(a => new { a.AlertRuleId, Name = a.AlertRule!.RuleName, Severity = a.AlertRule!.Severity })
            .Select(g => new NoisyRule
            {
                RuleId = g.Key.AlertRuleId,
                RuleName = g.Key.Name,
                Severity = g.Key.Severity.ToString(),
                Triggers = g.Count(),
                Resolved = g.Count(x => x.ResolvedAt != null),
                LastTriggered = g.Max(x => x.TriggeredAt),
            })
            .OrderByDescending(r => r.Triggers)
            .Take(15)
            .ToList();

        // Top Noisy Servers.
        NoisyServers = alerts.GroupBy(a => a.ServerId)
            .Select(g => new NoisyServer
            {
                ServerId = g.Key,
                ServerName = SrvName(g.Key),
                Triggers = g.Count(),
                DistinctRules = g.Select(x => x.AlertRuleId).Distinct().Count(),
            })
            .OrderByDescending(s => s.Triggers)
            .Take(15)
            .ToList();

        // Flapping: Regel feuert + resolved schnell (<= 1 Min, ohne Ack).
        FlappingRules = alerts
            .Where(a => a.AlertRule != null
                     && a.ResolvedAt != null
                     && !a.AcknowledgedAt.HasValue
                     && (a.ResolvedAt!.Value - a.TriggeredAt).TotalSeconds <= 60)
            .GroupBy(a => new { a.AlertRuleId, Name = a.AlertRule!.RuleName })
            .Select(g => new FlappingRule
            {
                RuleId = g.Key.AlertRuleId,
                RuleName = g.Key.Name,
                FlappingCount = g.Count(),
                TotalTriggers = alerts.Count(a => a.AlertRuleId == g.Key.AlertRuleId),
            })
            .Where(f => f.FlappingCount >= 3)
            .OrderByDescending(f => f.FlappingPercent)
            .ThenByDescending(f => f.FlappingCount)
            .Take(15)
            .ToList();

        // Severity-Verteilung
        SeverityCounts = alerts.Where(a => a.AlertRule != null)
            .GroupBy(a => a.AlertRule!.Severity.ToString())
            .ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// One row of the top 15 rules by trigger count; alerts whose rule did not load are left out,
    /// and the group key carries name and severity alongside the rule id. Resolved counts how many
    /// of those Triggers were closed.
    /// </summary>
    public class NoisyRule
    {
        public int RuleId { get; set; }
        public string RuleName { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public int Triggers { get; set; }
        public int Resolved { get; set; }
        /// <summary>
        /// Latest TriggeredAt within the rule's group.
        /// </summary>
        public DateTime LastTriggered { get; set; }
    }

    /// <summary>
    /// One row of the top 15 servers by alert count, grouped by ServerId; DistinctRules counts how
    /// many different rule ids fired on that server.
    /// </summary>
    public class NoisyServer
    {
        public string ServerId { get; set; } = string.Empty;
        public string ServerName { get; set; } = string.Empty;
        public int Triggers { get; set; }
        public int DistinctRules { get; set; }
    }

    /// <summary>
    /// A rule whose alerts were resolved within 60 seconds of triggering and never acknowledged;
    /// only rules with at least three such alerts are kept, ranked by FlappingPercent, then
    /// FlappingCount, top 15.
    /// </summary>
    public class FlappingRule
    {
        public int RuleId { get; set; }
        public string RuleName { get; set; } = string.Empty;
        public int FlappingCount { get; set; }
        /// <summary>
        /// Counts every alert in the window with this rule id, not just the quickly resolved ones,
        /// so it serves as the denominator of the percentage.
        /// </summary>
        public int TotalTriggers { get; set; }
        /// <summary>
        /// Example: 6 flapping alerts out of 8 triggers gives 75; the zero check avoids dividing by
        /// zero.
        /// </summary>
        public double FlappingPercent => TotalTriggers > 0 ? FlappingCount * 100d / TotalTriggers : 0;
    }
}
