using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public class PlanRegressionDetectionService : IPlanRegressionDetectionService
{
    private const string SystemRuleName = "System: Plan Regression Detected";

    /// <summary>Query Store payloads keep the fingerprint as it is (its '>' and any non-ASCII
    /// database name unescaped), because the cooldown finds it in the stored JSON as text.</summary>
    private static readonly System.Text.Json.JsonSerializerOptions PayloadJson =
        new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly MonitoringDbContext _context;
    private readonly ILogger<PlanRegressionDetectionService> _logger;
    private readonly IOptionsMonitor<PlanRegressionSettings> _settingsMonitor;
    private readonly INotificationService _notificationService;

    public PlanRegressionDetectionService(
        MonitoringDbContext context,
        ILogger<PlanRegressionDetectionService> logger,
        IOptionsMonitor<PlanRegressionSettings> settingsMonitor,
        INotificationService notificationService)
    {
        _context = context;
        _logger = logger;
        _settingsMonitor = settingsMonitor;
        _notificationService = notificationService;
    }

    public async Task<int> DetectAndAlertAsync(CancellationToken cancellationToken)
    {
        // Settings are read once per call, so a change in configuration takes effect on the next
        // tick.
        var settings = _settingsMonitor.CurrentValue;
        if (!settings.Enabled)
            return 0;

        var rule = await EnsureRuleAsync(cancellationToken);
        if (!rule.IsEnabled)
        {
            _logger.LogDebug("Plan regression detection skipped: the '{Rule}' alert rule is disabled.", rule.RuleName);
            return 0;
        }

        // Servers whose Query Store already retains runtime stats: the Query Store detector owns them, so this
        // plan-cache approximation would only duplicate those alerts off data that exists for every server.
        var covered = await ServersCoveredByQueryStoreAsync(settings, cancellationToken);

        // Query Store runs first and plan cache second. Because the sets are split by `covered`, a
        // server is handled by exactly one of the two paths in each tick.
        var created = await DetectFromQueryStoreAsync(rule, settings, covered, cancellationToken);
        created += await DetectFromPlanCacheAsync(rule, settings, covered, cancellationToken);
        return created;
    }

    /// <summary>Server ids with a recent Query Store collection that actually wrote stats.</summary>
    private async Task<HashSet<string>> ServersCoveredByQueryStoreAsync(PlanRegressionSettings settings, CancellationToken ct)
    {
        // The coverage window is never shorter than 10 minutes, whatever the setting says. Only
        // finished runs that scanned at least one database count, so a run that succeeded but
        // scanned nothing does not take a server away from the plan-cache path.
        var since = DateTime.UtcNow.AddMinutes(-Math.Max(10, settings.QueryStoreCoverageMinutes));
        var ids = await _context.QueryStoreCollectionRuns.AsNoTracking()
            .Where(r => r.CompletedAt != null && r.CompletedAt >= since && r.DatabasesScanned > 0 &&
                        (r.Status == QueryStoreRunStatus.Succeeded || r.Status == QueryStoreRunStatus.Partial))
            .Select(r => r.ServerId).Distinct().ToListAsync(ct);
        // Server ids are compared case-insensitively here. The plan-cache query passes this set
        // into the database query, so the match there follows the database's collation.
        return new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Ground truth from SQL Server 2016+ Query Store: forced plans, rejected forcing, and regressions that already
    /// exist in the engine's own telemetry — independent of how well the emulation fingerprints plans.</summary>
    private async Task<int> DetectFromQueryStoreAsync(AlertRule rule, PlanRegressionSettings settings, HashSet<string> covered, CancellationToken ct)
    {
        if (covered.Count == 0) return 0;
        var thresholds = settings.ToQueryStoreThresholds();
        var newAlerts = new List<AlertInstance>();

        foreach (var serverId in covered)
        {
            // Read a complete regression snapshot rather than just the rows that cleared the thresholds this tick:
            // the cap must be applied across everything currently detectable, not differently each time.
            var run = await _context.QueryStoreCollectionRuns.AsNoTracking()
                .Where(r => r.ServerId == serverId && (r.Status == QueryStoreRunStatus.Succeeded || r.Status == QueryStoreRunStatus.Partial))
                .OrderByDescending(r => r.StartedAt)
                .FirstOrDefaultAsync(ct);
            if (run == null) continue;

            var regressions = await _context.QueryStoreRegressions.AsNoTracking()
                .Where(r => r.RunId == run.Id).ToListAsync(ct);
            if (regressions.Count == 0) continue;

            // Suppression must cover at least a whole measurement window, or a long lookback would re-alert every
            // regression on each aggregation run.
            var cooldown = Math.Max(Math.Max(1, settings.AlertCooldownMinutes), run.LookbackHours * 60);
            var suppressSince = DateTime.UtcNow.AddMinutes(-cooldown);
            var recent = await _context.AlertInstances.AsNoTracking()
                .Where(a => a.AlertRuleId == rule.Id && a.ServerId == serverId && a.TriggeredAt >= suppressSince)
                .Select(a => a.AdditionalData).ToListAsync(ct);

            // The already raised tokens are those of this snapshot's regressions that appear in an
            // alert payload written inside the suppression window. The match is an ordinal
            // substring test on the stored JSON, and payloads with no data never match.
            var alreadyRaisedTokens = regressions.Select(QueryStoreAlertPlanner.BuildToken)
                .Where(token => recent.Any(payload => payload != null && payload.Contains(token, StringComparison.Ordinal)))
                .ToList();

            var selected = QueryStoreAlertPlanner.SelectAlertable(regressions, alreadyRaisedTokens, thresholds);
            if (selected.Count == 0) continue;

            // This count goes into every selected alert's payload, so all alerts from one server
            // in one tick report the same number of suppressed similar regressions.
            var suppressed = QueryStoreAlertPlanner.CountSuppressedByCap(regressions, alreadyRaisedTokens, thresholds);
            foreach (var candidate in selected)
            {
                var reg = candidate.Regression;
                var data = new
                {
                    source = "querystore",
                    fingerprint = candidate.Token,
                    databaseName = reg.DatabaseName,
                    queryHash = reg.QueryHash,
                    toPlanId = reg.CurrentPlanId.ToString(),
                    fromPlanId = reg.BaselinePlanId.ToString(),
                    oldAvgDurationMs = Math.Round(reg.BaselineAvgDurationMs, 2),
                    currentAvgDurationMs = Math.Round(reg.CurrentAvgDurationMs, 2),
                    factor = Math.Round(reg.RegressionFactor, 1),
                    impactSecondsPerHour = Math.Round(reg.EstimatedImpactSecondsPerHour, 1),
                    executions = reg.CurrentExecutions,
                    firstSeenUtc = reg.CurrentFirstSeenUtc,
                    suppressedSimilar = suppressed,
                    queryTextSample = Truncate(reg.QueryTextSample ?? string.Empty, 1000)
                };

                var alert = new AlertInstance
                {
                    AlertRuleId = rule.Id,
                    ServerId = serverId,
                    //The actual value is the estimated impact.
                    ActualValue = reg.EstimatedImpactSecondsPerHour,
                    TriggeredAt = DateTime.UtcNow,
                    IsActive = true,
                    AdditionalData = System.Text.Json.JsonSerializer.Serialize(data, PayloadJson)
                };
                _context.AlertInstances.Add(alert);
                newAlerts.Add(alert);

                _logger.LogWarning("Plan regression (Query Store) on {ServerId} {Database} query {QueryId}: {Old:F0}ms → {New:F0}ms ({Factor:F1}x, {Impact:F1} s/h)",
                    serverId, reg.DatabaseName, reg.QueryId, reg.BaselineAvgDurationMs, reg.CurrentAvgDurationMs, reg.RegressionFactor, reg.EstimatedImpactSecondsPerHour);
            }
        }

        // Alerts are saved once for all servers, before any notification is sent. This gives every
        // alert its database id before it is passed to the notifier.
        if (newAlerts.Count == 0) return 0;
        // If the save throws, no notifications go out for this batch, and the plan-cache pass does
        // not run.
        await _context.SaveChangesAsync(ct);
        await NotifyAsync(newAlerts, rule);
        return newAlerts.Count;
    }

    private async Task<int> DetectFromPlanCacheAsync(AlertRule rule, PlanRegressionSettings settings, HashSet<string> covered, CancellationToken cancellationToken)
    {
        // The lookback is at least 5 minutes and the cooldown at least 1 minute. This keeps zero
        // or negative settings from producing an empty window.
        var cutoff = DateTime.UtcNow.AddMinutes(-Math.Max(5, settings.LookbackMinutes));
        var cooldownCutoff = DateTime.UtcNow.AddMinutes(-Math.Max(1, settings.AlertCooldownMinutes));

        // Need QueryPlanHash + QueryHash + ServerId + timestamps + execution counts to reason about plans.
        var rows = await _context.QueryPerformanceHistories.AsNoTracking()
            .Where(q => q.Timestamp >= cutoff
                && q.QueryPlanHash != null && q.QueryPlanHash != ""
                && !covered.Contains(q.ServerId))
            .Select(q => new
            {
                q.ServerId,
                q.QueryHash,
                q.QueryPlanHash,
                q.Timestamp,
                q.ExecutionCount,
                q.AvgDurationMs,
                q.AvgCpuTimeMs,
                q.QueryTextSample
            })
            .ToListAsync(cancellationToken);

        if (rows.Count == 0) return 0;

        // Only consider queries that have BOTH an old plan and a new plan inside the window — otherwise
        // we have a single-plan query and no regression to detect.
        var candidates = rows
            .GroupBy(r => new { r.ServerId, r.QueryHash })
            .Where(g => g.Select(x => x.QueryPlanHash).Distinct().Count() >= 2)
            .ToList();

        var newAlerts = new List<AlertInstance>();
        foreach (var group in candidates)
        {
            // Aggregate per plan hash: first/last seen, weighted avg duration, total executions
            var planStats = group.GroupBy(x => x.QueryPlanHash)
                .Select(pg => new PlanStats
                {
                    PlanHash = pg.Key!,
                    FirstSeen = pg.Min(x => x.Timestamp),
                    LastSeen = pg.Max(x => x.Timestamp),
                    TotalExecutions = pg.Sum(x => x.ExecutionCount),
                    WeightedAvgDurationMs = WeightedAvg(pg.Select(x => (x.AvgDurationMs, x.ExecutionCount))),
                    WeightedAvgCpuMs = WeightedAvg(pg.Select(x => (x.AvgCpuTimeMs, x.ExecutionCount))),
                    SampleRowCount = pg.Count()
                })
                .ToList();

            // The newest plan is the one first seen latest. Every other plan hash in the group,
            // however many, goes into the baseline. If two plans share the same FirstSeen, the
            // order between them is not defined.
            var newest = planStats.OrderByDescending(p => p.FirstSeen).First();
            var oldPlans = planStats.Where(p => p.PlanHash != newest.PlanHash).ToList();
            // This can only happen when every entry shares one hash. It guards the division below.
            if (oldPlans.Count == 0) continue;

            // Baseline = weighted average of all old plans
            var oldExecs = oldPlans.Sum(p => p.TotalExecutions);
            // Rows with zero or negative execution counts add nothing to the baseline. If every
            // old row is like that, the query is skipped, so the baseline is never divided by
            // zero.
            if (oldExecs <= 0) continue;
            // The baseline is weighted by execution count across the old plans. For example, 100
            // runs at 20ms and 300 runs at 40ms give (2000 + 12000) / 400 = 35ms.
            var baselineAvgMs = oldPlans.Sum(p => p.WeightedAvgDurationMs * p.TotalExecutions) / oldExecs;
            if (baselineAvgMs <= 0) continue;

            // Skip queries the new plan has barely executed — avoids alerting on rolling plan churn
            if (newest.TotalExecutions < settings.MinExecutionsWithNewPlan) continue;

            // The threshold is the baseline raised by the configured percentage. For example, a
            // 200ms baseline at 50% gives 300ms. An average exactly at the threshold still alerts,
            // because only a value below it is skipped.
            var thresholdMs = baselineAvgMs * (1 + (settings.MinDurationIncreasePercent / 100.0));
            if (newest.WeightedAvgDurationMs < thresholdMs) continue;

            // Suppress if a similar alert fired for this (server, queryHash) inside the cooldown window
            var exists = await _context.AlertInstances.AsNoTracking()
                .AnyAsync(a => a.AlertRuleId == rule.Id
                    && a.ServerId == group.Key.ServerId
                    && a.TriggeredAt >= cooldownCutoff
                    && a.AdditionalData.Contains(group.Key.QueryHash), cancellationToken);
            if (exists) continue;

            var pctIncrease = ((newest.WeightedAvgDurationMs / baselineAvgMs) - 1) * 100;
            // The query text comes from the most recent row in the group, whichever plan that row
            // belongs to.
            var sampleQueryText = group.OrderByDescending(r => r.Timestamp).Select(r => r.QueryTextSample).FirstOrDefault() ?? string.Empty;

            var data = new
            {
                source = "plancache",
                fingerprint = $"pc:{group.Key.ServerId}:{group.Key.QueryHash}:{newest.PlanHash}",
                queryHash = group.Key.QueryHash,
                newPlanHash = newest.PlanHash,
                oldPlanHashes = string.Join(",", oldPlans.Select(p => p.PlanHash)),
                baselineAvgDurationMs = Math.Round(baselineAvgMs, 2),
                currentAvgDurationMs = Math.Round(newest.WeightedAvgDurationMs, 2),
                factor = baselineAvgMs > 0 ? Math.Round(newest.WeightedAvgDurationMs / baselineAvgMs, 1) : 0.0,
                pctIncrease = Math.Round(pctIncrease, 1),
                newPlanExecutions = newest.TotalExecutions,
                newPlanFirstSeen = newest.FirstSeen,
                queryTextSample = Truncate(sampleQueryText, 1000)
            };

            var alert = new AlertInstance
            {
                AlertRuleId = rule.Id,
                ServerId = group.Key.ServerId,
                ActualValue = newest.WeightedAvgDurationMs,
                TriggeredAt = DateTime.UtcNow,
                IsActive = true,
                AdditionalData = System.Text.Json.JsonSerializer.Serialize(data)
            };
            _context.AlertInstances.Add(alert);
            newAlerts.Add(alert);

            _logger.LogWarning("Plan regression detected on {ServerId} query_hash={QueryHash}: {Old:F0}ms → {New:F0}ms (+{Pct:F0}%)",
                group.Key.ServerId, group.Key.QueryHash, baselineAvgMs, newest.WeightedAvgDurationMs, pctIncrease);
        }

        // Saving and notifying happen only when there is something new, so a quiet tick makes no
        // database round trip here.
        if (newAlerts.Count > 0)
        {
            await _context.SaveChangesAsync(cancellationToken);
            await NotifyAsync(newAlerts, rule);
        }

        return newAlerts.Count;
    }

    /// <summary>
    /// Notifications are sent one at a time. A failure is logged and does not stop the rest, and it
    /// does not undo alerts that were already saved.
    /// </summary>
    private async Task NotifyAsync(IEnumerable<AlertInstance> alerts, AlertRule rule)
    {
        foreach (var alert in alerts)
        {
            try
            {
                // No cancellation token is passed here, so notifications are still attempted after
                // a cancel has been requested.
                await _notificationService.SendAlertNotificationAsync(alert, rule);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Notification for plan-regression alert {AlertId} failed", alert.Id);
            }
        }
    }

    private async Task<AlertRule> EnsureRuleAsync(CancellationToken ct)
    {
        // The system rule is found by its fixed name. Renaming it in the database causes a fresh
        // rule to be seeded on the next run.
        var rule = await _context.AlertRules.FirstOrDefaultAsync(r => r.RuleName == SystemRuleName, ct);
        if (rule != null)
        {
            // Correct the metric binding on existing installs — the rule was first seeded as
            // PerformanceRegression and would stay invisible to an engine keyed on the new type.
            // Preserves the admin's enabled flag and thresholds.
            if (rule.MetricType != MetricType.QueryPlanRegression)
            {
                rule.MetricType = MetricType.QueryPlanRegression;
                rule.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync(ct);
                _logger.LogInformation("Migrated the '{Rule}' alert rule to MetricType.QueryPlanRegression.", rule.RuleName);
            }
            return rule;
        }

        // A newly seeded rule starts enabled and applies to every server.
        rule = new AlertRule
        {
            RuleName = SystemRuleName,
            Description = "A query's execution plan changed and its average duration regressed past the configured threshold.",
            MetricType = MetricType.QueryPlanRegression,
            Threshold = 0,
            Severity = AlertSeverity.Warning,
            IsEnabled = true,
            // Fleet-wide rule
            ServerId = null,
            Condition = "GreaterThan",
            CooldownMinutes = 60,
            NotificationChannels = "email,teams",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        _context.AlertRules.Add(rule);
        await _context.SaveChangesAsync(ct);
        return rule;
    }

    private sealed class PlanStats
    {
        public string PlanHash { get; set; } = string.Empty;
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        public long TotalExecutions { get; set; }
        public double WeightedAvgDurationMs { get; set; }
        public double WeightedAvgCpuMs { get; set; }
        public int SampleRowCount { get; set; }
    }

    private static double WeightedAvg(IEnumerable<(double value, long weight)> source)
    {
        double sum = 0;
        long totalWeight = 0;
        foreach (var (value, weight) in source)
        {
            // Samples whose weight is zero or negative are ignored. If every sample is ignored,
            // the result is 0 instead of NaN.
            if (weight <= 0) continue;
            sum += value * weight;
            totalWeight += weight;
        }
        // For example, the pairs (10ms, 1) and (40ms, 3) give 130 / 4 = 32.5ms.
        return totalWeight > 0 ? sum / totalWeight : 0;
    }

    /// <summary>
    /// Text longer than the limit is cut to maxLen characters and gets a single ellipsis character
    /// added, so the result can be one character longer than maxLen.
    /// </summary>
    private static string Truncate(string s, int maxLen) =>
        string.IsNullOrEmpty(s) || s.Length <= maxLen ? s : s[..maxLen] + "…";
}
