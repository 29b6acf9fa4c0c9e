using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Scheduled (unattended) index-maintenance scans.
///
/// Every TickInterval this service walks the enabled servers × every scan type and
/// triggers <see cref="IIndexScanService.RunScanAsync"/> whenever a scan is due.
/// One server's failed scan never stops the rest of the tick (each call is guarded).
///
/// Schedule semantics (set per server):
///   • Daily mode — IndexScanScheduledTime set: fires at the first tick after that
///     time of day (UTC) with no start since it, and not again within 12 h of its last start.
///   • Interval mode — otherwise: fires when IndexScanIntervalMinutes (or the
///     configured default) minutes have elapsed since the last run of that scan type.
///     An interval of 0 or less means manual only.
/// </summary>
public class IndexScanBackgroundService : BackgroundService
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromMinutes(2);
    private static readonly IndexScanType[] ScanTypes =
    {
        IndexScanType.Fragmented, IndexScanType.Unused, IndexScanType.Duplicate, IndexScanType.Missing
    };

    private readonly IServiceProvider _serviceProvider;
    private readonly IOptionsMonitor<IndexScanSettings> _settings;
    private readonly ILogger<IndexScanBackgroundService> _logger;

    public IndexScanBackgroundService(
        IServiceProvider serviceProvider,
        IOptionsMonitor<IndexScanSettings> settings,
        ILogger<IndexScanBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _settings = settings;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Index scan background service started");

        // Let the app finish starting up before the first tick.
        try { await Task.Delay(StartupDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunTickAsync(stoppingToken);
                // The delay comes after the tick, so a tick starts one minute after the previous
                // one ends and ticks never overlap.
                await Task.Delay(TickInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from a scan or delay ends the loop instead of being logged as an
                // error.
                break;
            }
            catch (Exception ex)
            {
                // Defensive net — a tick-level failure must never kill the service.
                _logger.LogError(ex, "Error in index scan background tick");
                // A failed tick waits two minutes rather than one, so a failure that keeps
                // recurring is retried at half the usual rate.
                try { await Task.Delay(ErrorBackoff, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        _logger.LogInformation("Index scan background service stopped");
    }

    /// <summary>One pass: reap stale Running rows, then trigger any due scans.</summary>
    private async Task RunTickAsync(CancellationToken stoppingToken)
    {
        // A fresh scope per tick gives each pass its own DbContext, so tracked entities do not
        // build up across ticks.
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var multiServer = scope.ServiceProvider.GetRequiredService<IMultiServerService>();
        var scanService = scope.ServiceProvider.GetRequiredService<IIndexScanService>();
        // Read on each tick, so settings changes take effect without a restart.
        var settings = _settings.CurrentValue;

        // Reap orphaned Running rows even when scheduling is disabled — otherwise a
        // killed scan stays "Running" forever.
        await ReapStaleRunsAsync(db, settings, stoppingToken);

        if (!settings.Enabled) return;

        // Disabled servers are skipped here, but their stale Running rows were still reaped above.
        var servers = (await multiServer.GetServersAsync())
            .Where(s => s.IsEnabled)
            .ToList();

        foreach (var server in servers)
        {
            if (stoppingToken.IsCancellationRequested) return;
            foreach (var scanType in ScanTypes)
            {
                if (stoppingToken.IsCancellationRequested) return;
                // Each due check queries the database again, so a run made earlier in this tick is
                // already counted.
                if (!await IsScanDueAsync(db, server, scanType, settings, stoppingToken)) continue;

                // Sequential — scans never overlap.
                _logger.LogInformation(
                    "Triggering background index scan: server={ServerName} type={ScanType}",
                    server.Name, scanType);
                try
                {
                    // Awaited inline with the shared scope and context, so a long scan delays
                    // later servers and the next tick.
                    await scanService.RunScanAsync(server.Id, scanType, false, stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Background scan failed catastrophically: server={ServerName} type={ScanType}",
                        server.Name, scanType);
                }
            }
        }
    }

    private async Task ReapStaleRunsAsync(
        MonitoringDbContext db, IndexScanSettings settings, CancellationToken ct)
    {
        // A non-positive StaleRunTimeoutMinutes falls back to 120, so a bad setting can never reap
        // every Running row at once.
        int timeoutMin = settings.StaleRunTimeoutMinutes > 0 ? settings.StaleRunTimeoutMinutes : 120;
        // Example: with a 120-minute timeout at 14:00 UTC, the cutoff is 12:00 and only runs
        // started before noon count as stale.
        var cutoff = DateTime.UtcNow.AddMinutes(-timeoutMin);

        var stale = await db.IndexScanRuns
            .Where(r => r.Status == IndexScanStatus.Running && r.StartedAt < cutoff)
            .ToListAsync(ct);
        if (stale.Count == 0) return;

        foreach (var run in stale)
        {
            run.Status = IndexScanStatus.Failed;
            run.CompletedAt = DateTime.UtcNow;
            run.ErrorMessage = $"Abandoned — no completion after {timeoutMin} min " +
                               $"(the monitor process was likely stopped mid-scan). Marked failed by the scheduler.";
        }
        // One save for the whole batch, so the reaped rows are written together and a running scan
        // stays blocked until then.
        await db.SaveChangesAsync(ct);
        _logger.LogWarning(
            "Reaped {Count} orphaned Running index-scan row(s) older than {TimeoutMin} min.",
            stale.Count, timeoutMin);
    }

    /// <summary>
    /// Is this (server, scanType) due right now? False when: a scan is already
    /// Running, the Daily-mode window is not open or a run started within 12 h,
    /// the interval is 0 or less, or the interval hasn't elapsed since the last start.
    /// </summary>
    private async Task<bool> IsScanDueAsync(
        MonitoringDbContext db, SqlServerInstance server, IndexScanType scanType,
        IndexScanSettings settings, CancellationToken ct)
    {
        // Never stack on a running scan.
        bool running = await db.IndexScanRuns
            .AnyAsync(r => r.ServerId == server.Id
                        && r.ScanType == scanType
                        && r.Status == IndexScanStatus.Running, ct);
        if (running) return false;

        // Running rows are left out, so lastStarted is the start of the newest run that finished
        // or failed, and null if there is none.
        var lastStarted = await db.IndexScanRuns
            .Where(r => r.ServerId == server.Id
                     && r.ScanType == scanType
                     && r.Status != IndexScanStatus.Running)
            .OrderByDescending(r => r.StartedAt)
            .Select(r => (DateTime?)r.StartedAt)
            .FirstOrDefaultAsync(ct);

        var now = DateTime.UtcNow;

        // Daily mode takes precedence: fire once per day at the configured time.
        if (server.IndexScanScheduledTime.HasValue)
        {
            // Compared with UtcNow.TimeOfDay, so the scheduled time is read as UTC.
            var due = server.IndexScanScheduledTime.Value;
            var nowTime = now.TimeOfDay;
            // The latest slot (today's, or yesterday's before today's time) stays open until a run
            // starts after it, so a long scan earlier in the tick can't make later ones miss it.
            var slotStart = now.Date.Add(due);
            if (nowTime < due) slotStart = slotStart.AddDays(-1);
            bool inWindow  = !lastStarted.HasValue || lastStarted.Value < slotStart;
            // Example: a scan started at 02:01 blocks the 02:00 slot until 14:01, so later
            // ticks after the same slot do not fire it again.
            bool ranRecent = lastStarted.HasValue && (now - lastStarted.Value) < TimeSpan.FromHours(12);
            // Any failed run still counts as recent, so a failure in the window waits for the next
            // day's slot.
            return inWindow && !ranRecent;
        }

        // Interval mode (null ⇒ configured default).
        int interval = server.IndexScanIntervalMinutes ?? settings.IntervalMinutes;
        // An explicit server value of 0 overrides a positive default, so a single server can be
        // set to manual only.
        if (interval <= 0) return false;            // 0 ⇒ never (manual only)
        if (lastStarted is null) return true;       // never run ⇒ due immediately
        // Example: last start 10:00 with interval 60 makes the scan due from the first tick at or
        // after 11:00.
        return now - lastStarted.Value >= TimeSpan.FromMinutes(interval);
    }
}
