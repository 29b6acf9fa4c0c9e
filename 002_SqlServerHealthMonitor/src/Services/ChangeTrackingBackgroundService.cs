/*
 * Hosted loop that periodically runs change harvesting for every enabled server instance. After a
 * startup delay, each pass rereads the settings and, if tracking is enabled, opens a fresh DI
 * scope and calls HarvestAsync once per server. A failure for one server is logged and the loop
 * moves on to the next. A failure of the pass itself triggers a fixed backoff instead of the
 * normal interval.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Erhebt in regelmäßigen Abständen die nicht-metrischen Änderungen aller
/// aktiven Instanzen.
/// </summary>
public class ChangeTrackingBackgroundService : BackgroundService
{
    /// <summary>
    /// Delays the first pass after host start.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromMinutes(2);

    private readonly IServiceProvider _serviceProvider;
    private readonly IOptionsMonitor<ChangeTrackingSettings> _settings;
    private readonly ILogger<ChangeTrackingBackgroundService> _logger;

    public ChangeTrackingBackgroundService(
        IServiceProvider serviceProvider,
        IOptionsMonitor<ChangeTrackingSettings> settings,
        ILogger<ChangeTrackingBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _settings = settings;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Change tracking background service started");

        try
        {
            // Cancellation during the startup delay returns at once, so the "stopped" message is
            // not logged.
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Read on every pass, so changes to the settings take effect on the next iteration
            // without a restart.
            var settings = _settings.CurrentValue;
            // A zero or negative IntervalMinutes falls back to 10 minutes.
            var interval = TimeSpan.FromMinutes(settings.IntervalMinutes > 0
                ? settings.IntervalMinutes : 10);

            try
            {
                // When disabled, the loop still waits the interval and checks the settings again.
                if (settings.Enabled)
                {
                    await RunTickAsync(stoppingToken);
                }

                // The wait starts after the pass ends, so the period is pass duration plus
                // interval.
                await Task.Delay(interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in change tracking tick");
                try
                {
                    await Task.Delay(ErrorBackoff, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        _logger.LogInformation("Change tracking background service stopped");
    }

    private async Task RunTickAsync(CancellationToken ct)
    {
        // A new scope per pass gives a fresh DbContext and tracker, both disposed when the pass
        // ends.
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var tracker = scope.ServiceProvider.GetRequiredService<IChangeTrackingService>();

        var serverIds = await db.SqlServerInstances
            .Where(s => s.IsEnabled)
            .Select(s => s.Id)
            .ToListAsync(ct);

        foreach (var serverId in serverIds)
        {
            // Returning early leaves the next Task.Delay to throw on the cancelled token, which
            // ends the loop.
            if (ct.IsCancellationRequested) return;
            // Errors are caught per server, so one failing instance does not stop harvesting of
            // the rest.
            try
            {
                await tracker.HarvestAsync(serverId, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Change harvest threw for server {ServerId}", serverId);
            }
        }
    }
}
