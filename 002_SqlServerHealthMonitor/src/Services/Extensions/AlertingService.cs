using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using System.Text.Json;

namespace SqlServerHealthMonitor.Services.Extensions;

/// <summary>
/// Turns readings and events into AlertInstance rows. Every trigger path follows the same order:
/// open-alert check, then cooldown, then maintenance silence, then save, then notify. Notification
/// failures never undo a saved alert.
/// </summary>
public class AlertingService : IAlertingService
{
    /// <summary>
    /// Only these types are evaluated from a live probe result. Anything else must come through its
    /// own Fire or infrastructure path, or it is never evaluated.
    /// </summary>
    private static readonly HashSet<MetricType> LiveMetricTypes = new()
    {
        MetricType.CpuUsage,
        MetricType.MemoryUsage,
        MetricType.ActiveConnections,
        MetricType.BlockedProcesses,
        MetricType.DiskUsage
    };

    private readonly MonitoringDbContext _context;
    private readonly ILogger<AlertingService> _logger;
    private readonly INotificationService _notificationService;
    private readonly IBaselineService _baselineService;
    private readonly IDashboardCacheService _dashboardCache;

    public AlertingService(
        MonitoringDbContext context,
        ILogger<AlertingService> logger,
        INotificationService notificationService,
        IBaselineService baselineService,
        IDashboardCacheService dashboardCache)
    {
        _context = context;
        _logger = logger;
        _notificationService = notificationService;
        _baselineService = baselineService;
        _dashboardCache = dashboardCache;
    }

    public async Task<List<AlertInstance>> GetActiveAlertsAsync()
    {
        try
        {
            // Newest first. On failure, callers get an empty list instead of an exception.
            return await _context.ActiveAlerts
                .Include(a => a.AlertRule)
                .OrderByDescending(a => a.TriggeredAt)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting active alerts");
            return new List<AlertInstance>();
        }
    }

    public async Task<List<AlertInstance>> GetAlertsForServerAsync(string serverId)
    {
        try
        {
            return await _context.AlertInstances
                .Include(a => a.AlertRule)
                .Where(a => a.ServerId == serverId)
                .OrderByDescending(a => a.TriggeredAt)
                .Take(50) // Limit to last 50 alerts per server
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting alerts for server {ServerId}", serverId);
            return new List<AlertInstance>();
        }
    }

    public async Task ProcessHealthMetricsAsync(string serverId, DatabaseHealthMetrics metrics)
    {
        try
        {
            // Only rules the live probe produces can fire from this path — and
            // it runs on every poll, so this keeps the work bounded.
            var alertRules = await _context.AlertRules
                .Where(r => r.IsEnabled
                         && (r.ServerId == null || r.ServerId == serverId)
                         && LiveMetricTypes.Contains(r.MetricType))
                .ToListAsync();

            // Only the baseline path needs (and pays for) the deviation scan.
            List<BaselineDeviation>? deviations = null;
            // The deviation scan runs at most once per poll and is shared by every baseline rule
            // in that poll.
            if (alertRules.Any(r => r.UseBaseline))
            {
                deviations = await _baselineService.EvaluateAllMetricsAsync(serverId, metrics);
            }

            foreach (var rule in alertRules)
            {
                double currentValue = GetMetricValue(metrics, rule.MetricType);
                bool shouldAlert;

                // Baseline rules overwrite this with the deviation's own CurrentValue, so the
                // stored value and the resolve check use the figure the baseline service judged,
                // not the raw probe field.
                double valueToStore = currentValue;

                if (rule.UseBaseline)
                {
                    string? baselineMetric = MapMetricTypeToBaselineName(rule.MetricType);
                    // DiskUsage has no baseline name, so a baseline rule on it always finds no
                    // deviation and is skipped on every poll. A missing scan (deviations null) is
                    // handled the same way.
                    var deviation = baselineMetric == null ? null : deviations?.FirstOrDefault(d => d.MetricName == baselineMetric);
                    if (deviation == null)
                    {
                        continue; // No baseline for this metric — nothing to compare against.
                    }

                    // The threshold here is a multiple of the standard deviation, not a raw value.
                    shouldAlert = deviation.DeviationSigma > rule.DeviationSigma;
                    valueToStore = deviation.CurrentValue;
                }
                else
                {
                    shouldAlert = ShouldTriggerAlert(currentValue, rule);
                }

                if (shouldAlert)
                {
                    await CheckAndCreateAlert(serverId, rule, valueToStore);
                }
                else
                {
                    // The non-breaching branch always goes through the resolve check, even for
                    // baseline rules. That check compares valueToStore against the rule's raise
                    // and resolve thresholds, not against sigma.
                    await CheckAndResolveAlert(serverId, rule, valueToStore);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing health metrics for alerts on server {ServerId}", serverId);
        }
    }

    private static string? MapMetricTypeToBaselineName(MetricType metricType)
    {
        return metricType switch
        {
            MetricType.CpuUsage => "CpuUsagePercent",
            MetricType.MemoryUsage => "MemoryUsageMB",
            MetricType.ActiveConnections => "ActiveConnections",
            MetricType.BlockedProcesses => "BlockedProcesses",
            MetricType.QueryDuration => "AvgQueryDurationMs",
            _ => null
        };
    }

    public async Task AcknowledgeAlertAsync(int alertId, string acknowledgedBy)
    {
        try
        {
            var alert = await _context.AlertInstances.FindAsync(alertId);
            // Only the first acknowledgement is recorded. Later calls keep the original user and
            // time.
            if (alert != null && !alert.AcknowledgedAt.HasValue)
            {
                alert.AcknowledgedAt = DateTime.UtcNow;
                alert.AcknowledgedBy = acknowledgedBy;
                await _context.SaveChangesAsync();

                _logger.LogInformation("Alert {AlertId} acknowledged by {User}", alertId, acknowledgedBy);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error acknowledging alert {AlertId}", alertId);
            // Unlike the read methods, which return an empty list on failure, acknowledge and
            // resolve rethrow so the caller sees that the change was not stored.
            throw;
        }
    }

    public async Task ResolveAlertAsync(int alertId)
    {
        try
        {
            var alert = await _context.AlertInstances
                .Include(a => a.AlertRule)
                .FirstOrDefaultAsync(a => a.Id == alertId);

            // The IsActive check makes a repeated resolve a no-op. A second call sends no second
            // recovery notification and leaves ResolvedAt at the first resolution time.
            if (alert != null && alert.IsActive)
            {
                alert.IsActive = false;
                alert.ResolvedAt = DateTime.UtcNow;
                // Committed before notifying, so a notification failure cannot roll back or block
                // the resolution.
                await _context.SaveChangesAsync();

                _logger.LogInformation("Alert {AlertId} resolved", alertId);

                // Close the loop: tell whoever was told it fired that it's over.
                if (alert.AlertRule != null)
                {
                    try
                    {
                        await _notificationService.SendAlertResolvedNotificationAsync(alert, alert.AlertRule);
                    }
                    catch (Exception notifyEx)
                    {
                        _logger.LogWarning(notifyEx, "Resolve notification failed for alert {AlertId}", alertId);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving alert {AlertId}", alertId);
            throw;
        }
    }

    public async Task<List<AlertRule>> GetAlertRulesAsync()
    {
        try
        {
            // Sorted by name for display. On failure this returns an empty list.
            return await _context.AlertRules
                .OrderBy(r => r.RuleName)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting alert rules");
            return new List<AlertRule>();
        }
    }

    public async Task<int> ResolveOrphanedAlertsAsync()
    {
        try
        {
            var now = DateTime.UtcNow;
            // Keyed by Id so an alert whose rule and server are both disabled is counted once in
            // the returned total.
            var resolved = new HashSet<int>();

            // 1. Alerts whose rule has since been disabled.
            var orphanedByRule = await _context.AlertInstances
                .Include(a => a.AlertRule)
                .Where(a => a.IsActive && !a.AlertRule.IsEnabled)
                .ToListAsync();

            foreach (var alert in orphanedByRule)
            {
                alert.IsActive = false;
                alert.ResolvedAt = now;
                resolved.Add(alert.Id);
            }

            // 2. Alerts on a monitored server that has since been disabled.
            var disabledServerIds = await _context.SqlServerInstances
                .Where(s => !s.IsEnabled)
                .Select(s => s.Id)
                .ToListAsync();

            // Skips the second query when no server is disabled.
            if (disabledServerIds.Count > 0)
            {
                var orphanedByServer = await _context.AlertInstances
                    .Where(a => a.IsActive && disabledServerIds.Contains(a.ServerId))
                    .ToListAsync();

                foreach (var alert in orphanedByServer)
                {
                    if (!resolved.Contains(alert.Id))
                    {
                        alert.IsActive = false;
                        alert.ResolvedAt = now;
                        resolved.Add(alert.Id);
                    }
                }
            }

            if (resolved.Count > 0)
            {
                // One save covers both passes. If it throws, neither set of changes is stored and
                // the method reports 0.
                await _context.SaveChangesAsync();
                _logger.LogInformation("Auto-resolved {Count} orphaned alerts (rule or server disabled)", resolved.Count);
            }

            return resolved.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving orphaned alerts");
            return 0;
        }
    }

    public async Task CleanupOldAlertsAsync(int retentionDays)
    {
        try
        {
            // A retentionDays of 0 puts the cutoff at now, and a negative value puts it in the
            // future, which widens the deletion. Active alerts that nobody has acknowledged are
            // never deleted here, whatever their age.
            var cutoffDate = DateTime.UtcNow.AddDays(-retentionDays);
            var oldAlerts = await _context.AlertInstances
                .Where(a => a.TriggeredAt < cutoffDate &&
                           (!a.IsActive || a.AcknowledgedAt.HasValue))
                .ToListAsync();

            if (oldAlerts.Any())
            {
                _context.AlertInstances.RemoveRange(oldAlerts);
                await _context.SaveChangesAsync();

                _logger.LogInformation("Cleaned up {Count} old alerts", oldAlerts.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up old alerts");
        }
    }

    private double GetMetricValue(DatabaseHealthMetrics metrics, MetricType metricType)
    {
        // Types not listed here read as 0, which the threshold check then treats like a real
        // reading.
        return metricType switch
        {
            MetricType.CpuUsage => metrics.CpuUsagePercent,
            MetricType.MemoryUsage => metrics.MemoryUsageMB,
            MetricType.ActiveConnections => metrics.ActiveConnections,
            MetricType.BlockedProcesses => metrics.BlockedProcesses,
            MetricType.DiskUsage => metrics.DiskUsagePercent,
            _ => 0
        };
    }

    private static bool ShouldTriggerAlert(double value, AlertRule rule)
        => AlertRuleEvaluator.ShouldTriggerAlert(value, rule);

    private async Task CheckAndCreateAlert(string serverId, AlertRule rule, double actualValue)
    {
        // Check if there's already an active alert for this rule and server
        var existingAlert = await _context.ActiveAlerts
            .FirstOrDefaultAsync(a => a.ServerId == serverId && a.AlertRuleId == rule.Id);

        // An open alert short-circuits before the cooldown and silence checks, so a continuing
        // breach never re-notifies and never refreshes ActualValue.
        if (existingAlert != null)
        {
            // Alert already exists and is active, no need to create a new one
            return;
        }

        // Check cooldown period - prevent alert spam
        var cooldownTime = DateTime.UtcNow.AddMinutes(-rule.CooldownMinutes);
        // This cooldown matches resolved instances as well as active ones. A breach that recurs
        // shortly after resolving therefore stays silent until CooldownMinutes have passed since
        // the earlier trigger, not since its resolution. Example: a 30-minute cooldown, with the
        // alert triggered at 10:00 and resolved at 10:05, blocks a new alert until 10:30. A
        // CooldownMinutes of 0 puts the cutoff at now, so only rows stamped later than now would
        // match.
        var recentAlert = await _context.AlertInstances
            .Where(a => a.ServerId == serverId &&
                       a.AlertRuleId == rule.Id &&
                       a.TriggeredAt > cooldownTime)
            .FirstOrDefaultAsync();

        if (recentAlert != null)
        {
            // Alert was triggered recently, still in cooldown period
            return;
        }

        // Maintenance window: the breach still happened, we just don't page for
        // it. Re-checked every poll, so the first evaluation after the window
        // closes alerts normally.
        if (await IsSilencedAsync(serverId, rule.Id))
        {
            _logger.LogInformation("Alert suppressed by maintenance window: rule {Rule} on server {ServerId}",
                rule.RuleName, serverId);
            return;
        }

        // Create new alert
        var alert = new AlertInstance
        {
            ServerId = serverId,
            AlertRuleId = rule.Id,
            ActualValue = actualValue,
            TriggeredAt = DateTime.UtcNow,
            IsActive = true,
            AdditionalData = System.Text.Json.JsonSerializer.Serialize(new
            {
                BreachStartedAt = DateTime.UtcNow,
                MetricType = rule.MetricType
            })
        };

        _context.AlertInstances.Add(alert);
        // Saved before notifying so the database-generated alert.Id is available to the
        // notification and to the failure log.
        await _context.SaveChangesAsync();

        _logger.LogWarning("Alert triggered: {RuleName} for server {ServerId}, value: {Value}",
            rule.RuleName, serverId, actualValue);

        // Send email notification attached to this alert instance for tracking
        try
        {
            // A notification failure is logged and swallowed. The alert row is already committed,
            // so a mail outage never prevents the alert from being recorded, and the breach is not
            // retried as a new alert.
            await _notificationService.SendAlertNotificationAsync(alert, rule);
        }
        catch (Exception notificationEx)
        {
            _logger.LogError(notificationEx, "Failed to send notification for alert {AlertId}", alert.Id);
        }
    }

    private async Task CheckAndResolveAlert(string serverId, AlertRule rule, double currentValue)
    {
        // Check if there's an active alert to resolve
        var activeAlert = await _context.ActiveAlerts
            .FirstOrDefaultAsync(a => a.ServerId == serverId && a.AlertRuleId == rule.Id);

        if (activeAlert == null)
        {
            // No active alert — nothing to resolve.
            return;
        }

        if (!IsBelowResolveThreshold(currentValue, rule))
        {
            // Still in the breach zone, or between the raise and resolve
            // thresholds: any run of good samples is broken, so reset it.
            if (activeAlert.ConsecutiveGoodSamples > 0)
            {
                // Saved only when the count was non-zero, so a long breach does not write on every
                // poll.
                activeAlert.ConsecutiveGoodSamples = 0;
                await _context.SaveChangesAsync();
            }
            return;
        }

        // This is a "good" sample. Count it — but only mark a concluded breach as recovered once the
        // run is long enough, so one lucky quiet poll can't close an alert the value immediately reopens.
        activeAlert.ConsecutiveGoodSamples++;

        // A ResolveConsecutiveSamples of zero or less is treated as 1, so the first good sample
        // resolves. Example: with 3 required, the pattern good, good, borderline, good leaves the
        // count at 1, not 3.
        var required = Math.Max(1, rule.ResolveConsecutiveSamples);
        if (activeAlert.ConsecutiveGoodSamples < required)
        {
            // The count is persisted on every good sample because the next poll may use a fresh
            // context. A count held only in memory would be lost between polls.
            await _context.SaveChangesAsync();
            _logger.LogDebug("Alert {AlertId} good-sample {Good}/{Required} — holding (hysteresis)",
                activeAlert.Id, activeAlert.ConsecutiveGoodSamples, required);
            return;
        }

        // ResolveAlertAsync rethrows on a database error. Inside the rule loops the exception
        // reaches the outer catch, so the rules after this one are not evaluated on this pass.
        await ResolveAlertAsync(activeAlert.Id);
    }

    // "Normal" by the hysteresis rules: below the resolve point (which may sit
    // away from the raise threshold), or below the raise threshold when no
    // resolve point was configured.
    private static bool IsBelowResolveThreshold(double value, AlertRule rule)
        => AlertRuleEvaluator.IsBelowResolveThreshold(value, rule);

    // ---------------------------------------------------------------------
    // Infrastructure alert path
    //
    // The live probe runs every poll interval and is measured in seconds;
    // disk, fragmentation, dead-lock count, TempDB usage and host metrics are
    // sampled on their own schedules and deliberately kept out of it. Rather
    // than push those collectors onto the polling hot path, each rule re-reads
    // the snapshot the existing collector already wrote, so no collector timing
    // moves at all.
    // ---------------------------------------------------------------------

    private static readonly HashSet<MetricType> InfrastructureMetricTypes = new()
    {
        MetricType.DiskFreePercent,
        MetricType.DeadlocksLast24h,
        MetricType.IndexFragmentation,
        MetricType.TempDbUsage,
        MetricType.OsCpuUsage,
        MetricType.OsMemoryUsedPercent,
        MetricType.OsVolumeFreePercent
    };

    public async Task ProcessInfrastructureMetricsAsync(string serverId)
    {
        try
        {
            // An infrastructure rule on a dead server would report the last thing
            // the collector wrote, dressed up as current; and because breaching
            // rules never early-return, a missing reading would resolve a disk or
            // dead-lock alert that is still true. So: skip the whole pass while
            // the server is flagged unreachable.
            if (IsServerUnreachable(serverId))
            {
                _logger.LogDebug("Skipping infra-rule evaluation for {ServerId} — server flagged unreachable.", serverId);
                return;
            }

            var rules = await _context.AlertRules
                .Where(r => r.IsEnabled
                         && (r.ServerId == null || r.ServerId == serverId)
                         && InfrastructureMetricTypes.Contains(r.MetricType))
                .ToListAsync();

            // Returns before reading any snapshot tables when no infrastructure rule applies to
            // this server.
            if (rules.Count == 0)
            {
                return;
            }

            foreach (var rule in rules)
            {
                // A missing reading skips both branches, so an open alert keeps its good-sample
                // count until real data returns.
                var (hasReading, value) = await GetInfraMetricValueAsync(serverId, rule.MetricType);

                if (!hasReading)
                {
                    // No reading yet (nothing collected for this server) is not a
                    // breach and nothing to resolve — leave the alert untouched.
                    continue;
                }

                if (ShouldTriggerAlert(value, rule))
                {
                    await CheckAndCreateAlert(serverId, rule, value);
                }
                else
                {
                    await CheckAndResolveAlert(serverId, rule, value);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing infrastructure metrics for {ServerId}", serverId);
        }
    }

    // The dashboard cache holds the live probe's latest result; a collection
    // error there means the server could not be reached.
    private bool IsServerUnreachable(string serverId)
    {
        var snapshot = _dashboardCache.GetAll().FirstOrDefault(s => s.ServerId == serverId);
        // A server with no cache entry counts as reachable, so its infrastructure rules are still
        // evaluated from stored snapshots.
        return snapshot != null && !string.IsNullOrEmpty(snapshot.CollectionError);
    }

    // Read the current value of an infrastructure metric from the collector's
    // latest snapshot. Returns hasReading = false when the collector hasn't
    // written anything for this server yet.
    private async Task<(bool hasReading, double value)> GetInfraMetricValueAsync(
        string serverId, MetricType metric)
    {
        // A single reference time is used for every window in this call, so all the cut-offs share
        // one "now".
        var since = DateTime.UtcNow;

        switch (metric)
        {
            case MetricType.DiskFreePercent:
            {
                // The disk collector records several rows per poll, so take the
                // tightest free percentage observed in the collector's own window.
                var since15 = since.AddMinutes(-15);
                var freePercent = await _context.StorageHistories
                    .Where(s => s.ServerId == serverId
                             && s.Timestamp >= since15
                             && s.DiskFreePercent != null)
                    .OrderBy(s => s.DiskFreePercent)
                    .Select(s => s.DiskFreePercent)
                    .FirstOrDefaultAsync();
                // The ascending sort returns the lowest free percentage in the window. Example:
                // rows of 40, 12 and 55 percent give 12. A window with no non-null row returns no
                // reading.
                return freePercent.HasValue ? (true, freePercent.Value) : (false, 0);
            }
            case MetricType.DeadlocksLast24h:
            {
                // The collector stores one row per deadlock event, so count those
                // over the last 24 hours.
                var sinceDeadlocks = since.AddHours(-24);
                var deadlocks = await _context.DeadlockHistories
                    .CountAsync(d => d.ServerId == serverId && d.Timestamp >= sinceDeadlocks);
                // Always a reading, including a count of 0. A quiet 24 hours can therefore count
                // toward resolving a deadlock alert, unlike the metrics that return no reading
                // when nothing was collected.
                return (true, deadlocks);
            }
            case MetricType.IndexFragmentation:
            {
                // The latest average fragmentation across finished fragmentation scans
                // in the past week.
                var sinceFrag = since.AddDays(-7);
                // Partial scans count alongside Succeeded ones. Only fragmentation scans
                // finished within the last 7 days that carry an average are considered, and the
                // newest of them is used.
                var fragScan = await _context.IndexScanRuns
                    .Where(r => r.ServerId == serverId
                             && (r.Status == IndexScanStatus.Succeeded || r.Status == IndexScanStatus.Partial)
                             && r.ScanType == IndexScanType.Fragmented
                             && r.CompletedAt != null
                             && r.CompletedAt >= sinceFrag
                             && r.AverageFragmentation != null)
                    .OrderByDescending(r => r.CompletedAt)
                    .FirstOrDefaultAsync();
                return fragScan != null && fragScan.AverageFragmentation != null
                    ? (true, fragScan.AverageFragmentation.Value)
                    : (false, 0);
            }
            case MetricType.TempDbUsage:
            {
                // Use the latest *fresh* reading. A snapshot that has stopped
                // updating is not evidence of pressure, so anything older than the
                // window is discarded.
                var since15 = since.AddMinutes(-15);
                var tempDb = await _context.TempDbUsageHistories
                    .Where(t => t.ServerId == serverId && t.Timestamp >= since15)
                    .OrderByDescending(t => t.Timestamp)
                    .FirstOrDefaultAsync();
                // The TotalSizeMB > 0 test prevents a divide-by-zero. Example: 512 MB used of 2048
                // MB gives 25.0. A row with a zero or negative total counts as no reading.
                return tempDb != null && tempDb.TotalSizeMB > 0
                    ? (true, tempDb.UsedMB * 100.0 / tempDb.TotalSizeMB)
                    : (false, 0);
            }
            case MetricType.OsCpuUsage:
            case MetricType.OsMemoryUsedPercent:
            case MetricType.OsVolumeFreePercent:
            {
                // Host metrics, from the OS collector. Fresh-window only: a host that
                // has stopped reporting is not evidence of pressure.
                var since15 = since.AddMinutes(-15);
                var os = await _context.OsMetricSnapshots
                    .Include(s => s.Volumes)
                    .Where(s => s.ServerId == serverId && s.Timestamp >= since15)
                    .OrderByDescending(s => s.Timestamp)
                    .FirstOrDefaultAsync();
                if (os == null)
                {
                    return (false, 0);
                }
                if (metric == MetricType.OsCpuUsage)
                {
                    return (true, os.CpuUsagePercent);
                }
                if (metric == MetricType.OsMemoryUsedPercent)
                {
                    // When UsedPercent yields null, this is treated as no reading rather than as 0
                    // percent used, which would otherwise count as a good sample.
                    var used = OsMetricsEvaluator.UsedPercent(os.MemoryTotalMB, os.MemoryFreeMB);
                    return used.HasValue ? (true, used.Value) : (false, 0);
                }
                // Worst volume drives the alert — a full D: must not be hidden by a
                // roomy C:. A host with no readable volume has no reading at all.
                var volumeFree = OsMetricsEvaluator.WorstFreePercent(os.Volumes);
                // No readable volume means no reading, so the alert is left as it is instead of
                // being resolved.
                return volumeFree.HasValue ? (true, volumeFree.Value) : (false, 0);
            }
            default:
                // A metric type outside the switch never breaches and never resolves.
                return (false, 0);
        }
    }

    // -----------------------------------------------------------------
    // Server unreachable
    // -----------------------------------------------------------------

    // Fires when the live probe found the server down. One active alert per
    // server: while it is still open, further calls do nothing.
    public async Task FireServerUnreachableAsync(string serverId, string reason)
    {
        try
        {
            var rule = await EnsureServerUnreachableRuleAsync(serverId);
            // An existing rule is returned even if an operator disabled it. Disabling is the only
            // way to stop this alert, because the rule is looked up and never re-created as
            // enabled.
            if (!rule.IsEnabled)
            {
                _logger.LogDebug("ServerUnreachable alert for {ServerId} suppressed: the rule is disabled.", serverId);
                return;
            }

            var existing = await _context.ActiveAlerts
                .FirstOrDefaultAsync(a => a.ServerId == serverId && a.AlertRuleId == rule.Id);
            // Unlike the metric path, no cooldown or maintenance silence is checked here. Only an
            // already open alert stops a new one.
            if (existing != null)
            {
                return;
            }

            var alert = new AlertInstance
            {
                ServerId = serverId,
                AlertRuleId = rule.Id,
                ActualValue = 1, // boolean: 1 = unreachable
                TriggeredAt = DateTime.UtcNow,
                IsActive = true,
                AdditionalData = JsonSerializer.Serialize(new { reason, at = DateTime.UtcNow })
            };
            _context.AlertInstances.Add(alert);
            await _context.SaveChangesAsync();

            _logger.LogWarning("ServerUnreachable alert fired for {ServerId}: {Reason}", serverId, reason);

            try
            {
                await _notificationService.SendAlertNotificationAsync(alert, rule);
            }
            catch (Exception notifyEx)
            {
                _logger.LogError(notifyEx, "Notification for unreachable {ServerId} failed", serverId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FireServerUnreachableAsync failed for {ServerId}", serverId);
        }
    }

    // Called by the live collector when metrics come back. Resolves the active alert
    // if one is open; a no-op otherwise. Routed through ResolveAlertAsync so the
    // recovery email that closes the loop is sent.
    public async Task ClearServerUnreachableAsync(string serverId)
    {
        try
        {
            // Matches only the server-scoped rule, which is the form
            // EnsureServerUnreachableRuleAsync creates. With no rule yet, there is nothing to
            // clear.
            var rule = await _context.AlertRules
                .FirstOrDefaultAsync(r => r.MetricType == MetricType.ServerUnreachable && r.ServerId == serverId);
            if (rule == null) return;

            var active = await _context.ActiveAlerts
                .FirstOrDefaultAsync(a => a.ServerId == serverId && a.AlertRuleId == rule.Id);
            if (active != null)
            {
                // Resolves at once, with no good-sample hysteresis: the first successful
                // collection closes the alert.
                await ResolveAlertAsync(active.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ClearServerUnreachableAsync failed for {ServerId}", serverId);
        }
    }

    // Fires when the error-log poller finds new WARNING-or-worse lines. One
    // alert per (server, level), not one per burst — a failing login produces a
    // WARNING every time a client notices, and emailing on each of those is how
    // you end up ignoring the next one. The cooldown is that check.
    public async Task FireErrorLogAlertAsync(
        string serverId,
        ErrorLogLevel level,
        int occurrences,
        string sampleMessage,
        DateTime loggedAt,
        int cooldownMinutes)
    {
        try
        {
            // The cooldownMinutes argument only shapes a newly created rule. For an existing rule
            // the stored CooldownMinutes applies, so later changes to the caller's value have no
            // effect.
            var rule = await EnsureErrorLogRuleAsync(serverId, level, cooldownMinutes);
            if (!rule.IsEnabled)
            {
                return;
            }

            // Still open from an earlier burst: leave it the way it is.
            var open = await _context.ActiveAlerts
                .FirstOrDefaultAsync(a => a.ServerId == serverId && a.AlertRuleId == rule.Id);
            // An open alert absorbs later bursts without updating its count or sample message.
            // These rules never resolve by themselves, so no new alert fires until the open one is
            // resolved by other means.
            if (open != null)
            {
                return;
            }

            // Belt and braces: a row inside the cooldown means we already told
            // someone, whether or not that alert has been acknowledged.
            var cooldownStart = DateTime.UtcNow.AddMinutes(-Math.Max(1, rule.CooldownMinutes));
            bool inCooldown = await _context.AlertInstances.AnyAsync(a =>
                a.ServerId == serverId
                && a.AlertRuleId == rule.Id
                && a.TriggeredAt > cooldownStart);
            if (inCooldown)
            {
                return;
            }

            // Maintenance window: not emailed. Checked after the cooldown — if we
            // already told someone recently there is nothing to suppress.
            if (await IsSilencedAsync(serverId, rule.Id))
            {
                _logger.LogInformation(
                    "Error log alert suppressed by maintenance window: {Level} on {ServerId}",
                    level, serverId);
                return;
            }

            var alert = new AlertInstance
            {
                ServerId = serverId,
                AlertRuleId = rule.Id,
                ActualValue = occurrences,
                TriggeredAt = DateTime.UtcNow,
                IsActive = true,
                AdditionalData = JsonSerializer.Serialize(new
                {
                    level = level.ToString(),
                    occurrences,
                    loggedAt,
                    sampleMessage
                })
            };
            _context.AlertInstances.Add(alert);
            await _context.SaveChangesAsync();

            _logger.LogWarning(
                "Error log alert fired for {ServerId}: {Count} {Level} line(s), sample: {Message}",
                serverId, occurrences, level, sampleMessage);

            try
            {
                await _notificationService.SendAlertNotificationAsync(alert, rule);
            }
            catch (Exception notifyEx)
            {
                _logger.LogError(notifyEx, "Notification for error log alert on {ServerId} failed", serverId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FireErrorLogAlertAsync failed for {ServerId}", serverId);
        }
    }

    // Created on first use rather than seeded. Keyed by the threshold too, so
    // the Warning and Error/Critical rules sit side by side and can each be
    // tuned or disabled on their own.
    private async Task<AlertRule> EnsureErrorLogRuleAsync(
        string serverId, ErrorLogLevel level, int cooldownMinutes)
    {
        // The threshold is the level's enum number, used as a key. Exact double equality is
        // reliable here because the value is a whole number stored without rounding.
        double threshold = (int)level;
        var rule = await _context.AlertRules.FirstOrDefaultAsync(r =>
            r.MetricType == MetricType.ErrorLogEvent
            && r.ServerId == serverId
            && r.Threshold == threshold);
        if (rule != null)
        {
            return rule;
        }

        rule = new AlertRule
        {
            // Rule names are unique across the store, and there is one such rule per server.
            RuleName = $"Error log: {level} ({serverId})",
            Description = $"A {level} entry appeared in the SQL Server error log. " +
                          "Point-in-time event — it does not resolve itself; acknowledge it once handled.",
            MetricType = MetricType.ErrorLogEvent,
            Threshold = threshold,
            Condition = "GreaterThan",
            Severity = level switch
            {
                ErrorLogLevel.Critical => AlertSeverity.Critical,
                ErrorLogLevel.Error => AlertSeverity.High,
                _ => AlertSeverity.Warning
            },
            IsEnabled = true,
            ServerId = serverId,
            CooldownMinutes = Math.Max(1, cooldownMinutes),
            NotificationChannels = level == ErrorLogLevel.Critical ? "email,pagerduty" : "email",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _context.AlertRules.Add(rule);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Auto-created error log rule for {ServerId} ({Level}, rule id {RuleId})",
            serverId, level, rule.Id);
        return rule;
    }

    // Emits a sustained-anomaly alert: login read far above its own baseline.
    // One ACTIVE alert per server plus a cooldown, because an exfiltration that
    // spans polls should not email once per poll. ActualValue is the finding count.
    public async Task FireLoginAnomalyAlertAsync(string serverId, string loginName, string summary, int findingCount, int cooldownMinutes)
    {
        try
        {
            // As with the other Ensure helpers, cooldownMinutes matters only on the call that
            // creates the rule.
            var rule = await EnsureLoginAnomalyRuleAsync(serverId, cooldownMinutes);
            if (!rule.IsEnabled)
            {
                return;
            }

            var active = await _context.ActiveAlerts
                .FirstOrDefaultAsync(a => a.ServerId == serverId && a.AlertRuleId == rule.Id);
            if (active != null)
            {
                return;
            }

            var cooldownStart = DateTime.UtcNow.AddMinutes(-Math.Max(1, rule.CooldownMinutes));
            bool inCooldown = await _context.AlertInstances.AnyAsync(a =>
                a.ServerId == serverId && a.AlertRuleId == rule.Id && a.TriggeredAt > cooldownStart);
            if (inCooldown)
            {
                return;
            }

            if (await IsSilencedAsync(serverId, rule.Id))
            {
                _logger.LogInformation("Login anomaly alert suppressed by maintenance window on {ServerId}", serverId);
                return;
            }

            var alert = new AlertInstance
            {
                ServerId = serverId,
                AlertRuleId = rule.Id,
                ActualValue = findingCount,
                TriggeredAt = DateTime.UtcNow,
                IsActive = true,
                AdditionalData = JsonSerializer.Serialize(new { login = loginName, findingCount, summary })
            };
            _context.AlertInstances.Add(alert);
            await _context.SaveChangesAsync();

            _logger.LogWarning("Login anomaly alert fired for {ServerId}: {Summary}", serverId, summary);
            try
            {
                await _notificationService.SendAlertNotificationAsync(alert, rule);
            }
            catch (Exception notifyEx)
            {
                _logger.LogError(notifyEx, "Notification for login anomaly on {ServerId} failed", serverId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FireLoginAnomalyAlertAsync failed for {ServerId}", serverId);
        }
    }

    private async Task<AlertRule> EnsureLoginAnomalyRuleAsync(string serverId, int cooldownMinutes)
    {
        var rule = await _context.AlertRules.FirstOrDefaultAsync(r =>
            r.MetricType == MetricType.LoginAnomaly && r.ServerId == serverId);
        if (rule != null)
        {
            return rule;
        }

        rule = new AlertRule
        {
            // Rule names are unique across the store, and there is one such rule per server.
            RuleName = $"Unusual login read volume ({serverId})",
            Description = "A login returned far more rows than it usually does at this hour of the week. " +
                          "Intended as an exfiltration signal; review who, from where, and with which client.",
            MetricType = MetricType.LoginAnomaly,
            Threshold = 0,
            Condition = "GreaterThan",
            Severity = AlertSeverity.High,
            IsEnabled = true,
            ServerId = serverId,
            CooldownMinutes = Math.Max(1, cooldownMinutes),
            NotificationChannels = "email",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        _context.AlertRules.Add(rule);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Auto-created login anomaly rule for {ServerId} (rule id {RuleId})", serverId, rule.Id);
        return rule;
    }

    // Fires on a backup threshold breach. One alert per server: an open alert is
    // refreshed in place, and one inside the cooldown means we told someone
    // recently. ActualValue is the database count.
    public async Task FireBackupAlertAsync(
        string serverId, BackupStatusLevel level, int databaseCount, string summary, int cooldownMinutes)
    {
        try
        {
            var rule = await EnsureBackupRuleAsync(serverId, level, cooldownMinutes);
            if (!rule.IsEnabled)
            {
                return;
            }

            // A breach still open from last time: refresh its counts rather than
            // either re-emailing or silently leaving a stale figure in place.
            var active = await _context.ActiveAlerts
                .FirstOrDefaultAsync(a => a.ServerId == serverId && a.AlertRuleId == rule.Id);
            if (active != null)
            {
                // A refresh keeps the original TriggeredAt and sends nothing, so the cooldown and
                // the alert's age still run from the first breach.
                active.ActualValue = databaseCount;
                active.AdditionalData = JsonSerializer.Serialize(new
                {
                    level = level.ToString(),
                    databaseCount,
                    summary,
                    checkedAt = DateTime.UtcNow
                });
                await _context.SaveChangesAsync();
                return;
            }

            var cooldownStart = DateTime.UtcNow.AddMinutes(-Math.Max(1, rule.CooldownMinutes));
            bool inCooldown = await _context.AlertInstances.AnyAsync(a =>
                a.ServerId == serverId
                && a.AlertRuleId == rule.Id
                && a.TriggeredAt > cooldownStart);
            if (inCooldown)
            {
                return;
            }

            // Same check as the other triggers: inside a maintenance window the
            // breach is not mailed.
            if (await IsSilencedAsync(serverId, rule.Id))
            {
                _logger.LogInformation("Backup alert suppressed by maintenance window on {ServerId}", serverId);
                return;
            }

            var alert = new AlertInstance
            {
                ServerId = serverId,
                AlertRuleId = rule.Id,
                ActualValue = databaseCount,
                TriggeredAt = DateTime.UtcNow,
                IsActive = true,
                AdditionalData = JsonSerializer.Serialize(new
                {
                    level = level.ToString(),
                    databaseCount,
                    summary
                })
            };
            _context.AlertInstances.Add(alert);
            await _context.SaveChangesAsync();

            _logger.LogWarning("Backup alert fired for {ServerId}: {Summary}", serverId, summary);
            try
            {
                await _notificationService.SendAlertNotificationAsync(alert, rule);
            }
            catch (Exception notifyEx)
            {
                _logger.LogError(notifyEx, "Notification for backup alert on {ServerId} failed", serverId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FireBackupAlertAsync failed for {ServerId}", serverId);
        }
    }

    // One per server, auto-created on first use — same pattern as the
    // error-log rules.
    private async Task<AlertRule> EnsureBackupRuleAsync(string serverId, BackupStatusLevel level, int cooldownMinutes)
    {
        // Keyed by server alone, not by level. The severity chosen from the first level seen stays
        // on the rule, so a later Critical breach reuses a High rule unchanged.
        var rule = await _context.AlertRules.FirstOrDefaultAsync(r =>
            r.MetricType == MetricType.BackupRpo && r.ServerId == serverId);
        if (rule != null)
        {
            return rule;
        }

        rule = new AlertRule
        {
            // Rule names are unique across the store, and there is one such rule per server.
            RuleName = $"Backup RPO ({serverId})",
            Description = "One or more databases are outside their backup thresholds. " +
                          "Resolves by itself once every database is back within them.",
            MetricType = MetricType.BackupRpo,
            Threshold = 0,
            Condition = "GreaterThan",
            Severity = level == BackupStatusLevel.Critical ? AlertSeverity.Critical : AlertSeverity.High,
            IsEnabled = true,
            ServerId = serverId,
            CooldownMinutes = Math.Max(1, cooldownMinutes),
            NotificationChannels = "email",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _context.AlertRules.Add(rule);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Auto-created backup RPO rule for {ServerId} (rule id {RuleId})", serverId, rule.Id);
        return rule;
    }

    // Resolves the active backup alert when the next check comes back clean —
    // routed through ResolveAlertAsync so the recovery email is sent.
    public async Task ClearBackupAlertAsync(string serverId)
    {
        try
        {
            var rule = await _context.AlertRules.FirstOrDefaultAsync(r =>
                r.MetricType == MetricType.BackupRpo && r.ServerId == serverId);
            // With no rule, no backup alert can exist, so a clean check has nothing to resolve.
            if (rule == null) return;

            var active = await _context.ActiveAlerts
                .FirstOrDefaultAsync(a => a.ServerId == serverId && a.AlertRuleId == rule.Id);
            if (active != null)
            {
                // Resolves on the first clean check. There is no consecutive-sample hold here.
                await ResolveAlertAsync(active.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ClearBackupAlertAsync failed for {ServerId}", serverId);
        }
    }

    // Auto-creates (first use only) and returns the server's unreachable rule.
    // This must exist and be enabled, or the monitor goes blind while
    // reporting healthy.
    private async Task<AlertRule> EnsureServerUnreachableRuleAsync(string serverId)
    {
        // Together with the GreaterThan condition and an ActualValue of 1, this makes the rule
        // read as a simple on/off flag.
        const double UnreachableThreshold = 0;
        var rule = await _context.AlertRules.FirstOrDefaultAsync(r =>
            r.MetricType == MetricType.ServerUnreachable && r.ServerId == serverId);
        if (rule != null) return rule;

        rule = new AlertRule
        {
            // Rule names are unique across the store, and there is one such rule per server.
            RuleName = $"Server unreachable ({serverId})",
            Description = "The live monitoring probe failed to collect metrics from this server.",
            MetricType = MetricType.ServerUnreachable,
            Threshold = UnreachableThreshold,
            Condition = "GreaterThan", // boolean rule: fires when the flag (1) > threshold (0)
            Severity = AlertSeverity.Critical,
            IsEnabled = true,
            ServerId = serverId,
            CooldownMinutes = 5,
            NotificationChannels = "email,pagerduty",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        _context.AlertRules.Add(rule);
        await _context.SaveChangesAsync();
        _logger.LogInformation("Auto-created ServerUnreachable rule for {ServerId} (rule id {RuleId})", serverId, rule.Id);
        return rule;
    }

    // True if any silence window covers this server and this rule right now.
    // A silence with no server is an estate-wide freeze; one with no rule covers every rule.
    private async Task<bool> IsSilencedAsync(string serverId, int ruleId)
    {
        var now = DateTime.UtcNow;
        // The window is half-open. A silence is active from StartsAtUtc inclusive until just
        // before EndsAtUtc, so one ending at 02:00 no longer applies at 02:00. Null ServerId and
        // null AlertRuleId act as wildcards, so a silence with both null mutes every rule on every
        // server.
        return await _context.AlertSilences.AnyAsync(s =>
            s.StartsAtUtc <= now
            && s.EndsAtUtc > now
            && (s.ServerId == null || s.ServerId == serverId)
            && (s.AlertRuleId == null || s.AlertRuleId == ruleId));
    }
}
