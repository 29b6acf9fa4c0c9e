using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Drives scheduled Query Store collection. Independent of the health-check loop: a
/// slow collection never delays a connectivity check.
/// </summary>
public class QueryStoreCollectionBackgroundService : BackgroundService
{
    /// <summary>How often the scheduler wakes to find due servers. Per-server schedules are
    /// enforced against QueryStoreCollectionRuns, not by this number.</summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);

    /// <summary>Give the app time to finish migrating and startup health checks.</summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(3);

    /// <summary>Back off after an unexpected scheduler fault so a bad tick cannot spin.</summary>
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromMinutes(2);

    private readonly IServiceProvider _serviceProvider;
    private readonly IOptionsMonitor<QueryStoreSettings> _settings;
    private readonly ILogger<QueryStoreCollectionBackgroundService> _logger;

    public QueryStoreCollectionBackgroundService(
        IServiceProvider serviceProvider,
        IOptionsMonitor<QueryStoreSettings> settings,
        ILogger<QueryStoreCollectionBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _settings = settings;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Query Store collection service started");

        // Cancellation during the startup wait exits without ever running a tick.
        try { await Task.Delay(StartupDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A tick that throws skips the normal delay and waits ErrorBackoff instead, so a
                // failing tick repeats every two minutes rather than every minute.
                await RunTickAsync(stoppingToken);
                await Task.Delay(TickInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Query Store collection tick");
                try { await Task.Delay(ErrorBackoff, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        _logger.LogInformation("Query Store collection service stopped");
    }

    private async Task RunTickAsync(CancellationToken stoppingToken)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var multiServer = scope.ServiceProvider.GetRequiredService<IMultiServerService>();
        var queryStore = scope.ServiceProvider.GetRequiredService<IQueryStoreService>();

        var settings = _settings.CurrentValue;

        // Reaping happens before the Enabled check, so stale Running rows are still cleared while
        // collection is switched off.
        await ReapStaleRunsAsync(db, settings, stoppingToken);

        if (!settings.Enabled)
            return;

        // IntervalMinutes <= 0 is how a disabled interval is still expressible in configuration,
        // and without this guard it would make the interval clock look "due" on every single tick.
        if (settings.IntervalMinutes <= 0)
            return;

        var servers = (await multiServer.GetServersAsync())
            .Where(s => s.IsEnabled)
            .ToList();

        if (servers.Count == 0)
            return;

        var now = DateTime.UtcNow;
        // A server is due when its latest run started at or before this instant; with a 60 minute
        // interval at 10:00, a run started at 09:30 means it is skipped.
        var due = now.AddMinutes(-settings.IntervalMinutes);

        foreach (var server in servers)
        {
            if (stoppingToken.IsCancellationRequested)
                return;

            // A Running row blocks a new collection for that server; the reaper is what eventually
            // clears one left behind.
            var alreadyRunning = await db.QueryStoreCollectionRuns
                .AsNoTracking()
                .AnyAsync(r => r.ServerId == server.Id && r.Status == QueryStoreRunStatus.Running, stoppingToken);
            if (alreadyRunning)
                continue;

            // Any run counts towards the schedule, including failed and manual ones; a server with
            // no history is due at once.
            var lastStarted = await db.QueryStoreCollectionRuns
                .AsNoTracking()
                .Where(r => r.ServerId == server.Id)
                .OrderByDescending(r => r.StartedAt)
                .Select(r => (DateTime?)r.StartedAt)
                .FirstOrDefaultAsync(stoppingToken);
            if (lastStarted.HasValue && lastStarted.Value > due)
                continue;

            try
            {
                // Via the service, so every scheduled collection lands in the same run history
                // as a manual "Collect Now".
                await queryStore.CollectAsync(server.Id, triggeredManually: false, ct: stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the remaining servers; other errors are logged and the loop
                // moves on, so one bad server does not starve the rest.
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Query Store collection threw for server {ServerName}", server.Name);
            }
        }
    }

    /// <summary>
    /// A run left at Running for longer than the timeout was abandoned: the process that
    /// started it is gone. Mark it Failed so it stops blocking scheduled collection.
    /// </summary>
    private async Task ReapStaleRunsAsync(MonitoringDbContext db, QueryStoreSettings settings, CancellationToken ct)
    {
        // The timeout never goes below five minutes, so a small or zero setting cannot fail runs
        // that are still genuinely in progress.
        var cutoff = DateTime.UtcNow.AddMinutes(-Math.Max(5, settings.StaleRunTimeoutMinutes));

        // Tracked on purpose: the status changes below are saved through this context.
        var stale = await db.QueryStoreCollectionRuns
            .Where(r => r.Status == QueryStoreRunStatus.Running && r.StartedAt < cutoff)
            .ToListAsync(ct);

        if (stale.Count == 0)
            return;

        foreach (var run in stale)
        {
            run.Status = QueryStoreRunStatus.Failed;
            run.CompletedAt = DateTime.UtcNow;
            run.ErrorMessage = "Abandoned — the process that started this collection did not finish it.";
        }
        await db.SaveChangesAsync(ct);

        _logger.LogWarning("Reaped {Count} abandoned Query Store collection run(s).", stale.Count);
    }
}
