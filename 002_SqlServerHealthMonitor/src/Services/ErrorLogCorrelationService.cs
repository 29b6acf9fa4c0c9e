/*
 * Builds a timeline of what happened on one server around a chosen moment. It reads four event
 * sources (change events, deadlocks, blocking chains and fired alerts) and adds the performance
 * sample nearest that moment. Each source is filtered to the same window on both sides of the
 * moment and capped separately. All items are merged and ordered by their offset from the moment.
 * A failure is logged rather than thrown, so the caller always gets a result, possibly partial.
 */
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public class ErrorLogCorrelationService : IErrorLogCorrelationService
{
    private readonly MonitoringDbContext _context;
    private readonly ILogger<ErrorLogCorrelationService> _logger;
    /// <summary>
    /// Each source keeps only its earliest rows in the window, so in a busy window the later events
    /// of that source are dropped.
    /// </summary>
    private const int MaxItemsPerSource = 25;

    public ErrorLogCorrelationService(
        MonitoringDbContext context,
        ILogger<ErrorLogCorrelationService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<ErrorLogCorrelation> GetAsync(
        string serverId,
        DateTime at,
        int windowMinutes,
        CancellationToken ct = default)
    {
        var result = new ErrorLogCorrelation();
        // The window is clamped and applied on both sides, so 0 becomes 1 minute and 500 becomes
        // 240 minutes, a span of up to 480 minutes.
        var window = TimeSpan.FromMinutes(Math.Clamp(windowMinutes, 1, 240));
        // Change events are compared against the unconverted moment, so their window and offsets
        // use the same clock as OccurredAt.
        var localFrom = at - window;
        var localTo = at + window;

        // The history tables are timestamped in UTC; the event time the user picked
        // is local, so compare them on the UTC axis.
        var utcAt = at.ToUniversalTime();
        var utcFrom = utcAt - window;
        var utcTo = utcAt + window;

        try
        {
            // The earliest 25 change events in the local window, in time order.
            var changes = await _context.ServerChangeEvents
                .AsNoTracking()
                .Where(e => e.ServerId == serverId && e.OccurredAt >= localFrom && e.OccurredAt <= localTo)
                .OrderBy(e => e.OccurredAt)
                .Take(MaxItemsPerSource)
                .ToListAsync(ct);

            foreach (var e in changes)
            {
                result.Items.Add(new ErrorLogCorrelationItem
                {
                    At = e.OccurredAt,
                    Kind = "change",
                    Title = $"{e.ChangeType}: {e.ObjectName}",
                    Detail = string.IsNullOrWhiteSpace(e.DatabaseName) ? e.LoginName : $"{e.DatabaseName} · {e.LoginName}",
                    Tone = e.Severity switch
                    {
                        ChangeSeverity.Critical => "danger",
                        ChangeSeverity.Notable => "warning",
                        _ => "secondary"
                    },
                    OffsetSeconds = (e.OccurredAt - at).TotalSeconds
                });
            }

            var deadlocks = await _context.DeadlockHistories
                .AsNoTracking()
                .Where(d => d.ServerId == serverId && d.Timestamp >= utcFrom && d.Timestamp <= utcTo)
                .OrderBy(d => d.Timestamp)
                .Take(MaxItemsPerSource)
                .ToListAsync(ct);

            foreach (var d in deadlocks)
            {
                // At is shown in local time, but the offset is computed on the UTC axis so that it
                // lines up with the change offsets. For example, a deadlock at 10:05 UTC with
                // utcAt at 10:00 gives 300 seconds.
                result.Items.Add(new ErrorLogCorrelationItem
                {
                    At = d.Timestamp.ToLocalTime(),
                    Kind = "deadlock",
                    Title = $"Deadlock, {d.ProcessCount} process(es)",
                    Detail = d.DatabaseNames,
                    Tone = "warning",
                    OffsetSeconds = (d.Timestamp - utcAt).TotalSeconds
                });
            }

            var blocking = await _context.BlockingHistories
                .AsNoTracking()
                .Where(b => b.ServerId == serverId && b.Timestamp >= utcFrom && b.Timestamp <= utcTo)
                .OrderBy(b => b.Timestamp)
                .Take(MaxItemsPerSource)
                .ToListAsync(ct);

            foreach (var b in blocking)
            {
                result.Items.Add(new ErrorLogCorrelationItem
                {
                    At = b.Timestamp.ToLocalTime(),
                    Kind = "blocking",
                    Title = $"Blocking chain, {b.BlockedSessionCount} session(s) waiting {b.MaxWaitTimeSeconds:F0}s",
                    Detail = $"{b.HeadBlockerDatabaseName} · spid {b.HeadBlockerSpid} · {b.WaitType}",
                    Tone = "warning",
                    OffsetSeconds = (b.Timestamp - utcAt).TotalSeconds
                });
            }

            // The rule is included so that its name and severity can label the alert; without a
            // rule the item falls back to "Alert" with the info tone.
            var alerts = await _context.AlertInstances
                .AsNoTracking()
                .Include(a => a.AlertRule)
                .Where(a => a.ServerId == serverId && a.TriggeredAt >= utcFrom && a.TriggeredAt <= utcTo)
                .OrderBy(a => a.TriggeredAt)
                .Take(MaxItemsPerSource)
                .ToListAsync(ct);

            foreach (var a in alerts)
            {
                result.Items.Add(new ErrorLogCorrelationItem
                {
                    At = a.TriggeredAt.ToLocalTime(),
                    Kind = "alert",
                    Title = a.AlertRule?.RuleName ?? "Alert",
                    Detail = $"value {a.ActualValue:G4}",
                    Tone = a.AlertRule?.Severity == AlertSeverity.Critical ? "danger" : "info",
                    OffsetSeconds = (a.TriggeredAt - utcAt).TotalSeconds
                });
            }

            // This is the latest sample at or before the moment within the window; the query below
            // takes the earliest sample strictly after it.
            var before = await _context.PerformanceHistories
                .AsNoTracking()
                .Where(p => p.ServerId == serverId && p.Timestamp >= utcFrom && p.Timestamp <= utcAt)
                .OrderByDescending(p => p.Timestamp)
                .FirstOrDefaultAsync(ct);

            var after = await _context.PerformanceHistories
                .AsNoTracking()
                .Where(p => p.ServerId == serverId && p.Timestamp > utcAt && p.Timestamp <= utcTo)
                .OrderBy(p => p.Timestamp)
                .FirstOrDefaultAsync(ct);

            // A tie goes to the earlier sample. With one sample 30 s before and one 30 s after,
            // the before sample wins.
            var nearest = before == null ? after
                : after == null ? before
                : (utcAt - before.Timestamp <= after.Timestamp - utcAt ? before : after);

            // With no sample in the window, the metric fields keep their defaults and SampleAt is
            // not set.
            if (nearest != null)
            {
                result.CpuUsagePercent = nearest.CpuUsagePercent;
                result.MemoryUsageMB = nearest.MemoryUsageMB;
                result.ActiveConnections = nearest.ActiveConnections;
                result.BlockedProcesses = nearest.BlockedProcesses;
                result.SampleAt = nearest.Timestamp.ToLocalTime();
            }

            // Negative offsets come before the moment and positive ones after it. OrderBy is
            // stable, so items with equal offsets keep the order in which they were added:
            // changes, deadlocks, blocking, then alerts.
            result.Items = result.Items.OrderBy(i => i.OffsetSeconds).ToList();
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged and swallowed. Items added before
            // the failure are returned unsorted.
            _logger.LogWarning(ex,
                "Could not build the error log correlation for {ServerId} at {At}", serverId, at);
        }

        return result;
    }
}
