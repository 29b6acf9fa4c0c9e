using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Services.Extensions;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Harvests the SQL Server and SQL Agent error logs of every enabled server at a regular interval
/// and raises an alert for new lines at or above <see cref="ErrorLogMonitoringSettings.AlertMinLevel"/>.
/// </summary>
public class ErrorLogHarvestBackgroundService : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromMinutes(2);
    private static readonly ErrorLogSource[] Sources = [ErrorLogSource.SqlServer, ErrorLogSource.SqlAgent];

    private readonly IServiceProvider _serviceProvider;
    private readonly IOptionsMonitor<ErrorLogMonitoringSettings> _settings;
    private readonly ILogger<ErrorLogHarvestBackgroundService> _logger;

    public ErrorLogHarvestBackgroundService(
        IServiceProvider serviceProvider,
        IOptionsMonitor<ErrorLogMonitoringSettings> settings,
        ILogger<ErrorLogHarvestBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _settings = settings;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Error log harvest background service started");

        try
        {
            // A stop during the start delay returns at once, before the "stopped" message is
            // logged.
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Settings are read again each cycle; an IntervalMinutes of zero or less means 5.
            var settings = _settings.CurrentValue;
            var interval = TimeSpan.FromMinutes(settings.IntervalMinutes > 0 ? settings.IntervalMinutes : 5);

            try
            {
                // While the service is disabled, the loop still wakes up every interval, so
                // turning Enabled on takes effect by the next cycle.
                if (settings.Enabled)
                {
                    await RunTickAsync(stoppingToken);
                }

                await Task.Delay(interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure waits ErrorBackoff (2 minutes) before the next try instead of
                // the full interval.
                _logger.LogError(ex, "Error in error log harvest tick");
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

        _logger.LogInformation("Error log harvest background service stopped");
    }

    /// <summary>One pass: both logs of every enabled server, then the alerts for their new lines.</summary>
    public async Task RunTickAsync(CancellationToken ct)
    {
        // A new scope for each tick keeps the DbContext and the scoped services from living across
        // ticks.
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var harvester = scope.ServiceProvider.GetRequiredService<IErrorLogHarvestService>();
        var alerting = scope.ServiceProvider.GetRequiredService<IAlertingService>();
        var settings = _settings.CurrentValue;

        // The server list is read again at every tick, so servers enabled or disabled in between
        // are picked up.
        var serverIds = await db.SqlServerInstances
            .Where(s => s.IsEnabled)
            .Select(s => s.Id)
            .ToListAsync(ct);

        foreach (var serverId in serverIds)
        {
            foreach (var source in Sources)
            {
                // Cancellation is checked before each server and log pair. Pairs not yet reached
                // are skipped for this tick.
                if (ct.IsCancellationRequested) return;
                // One server's failure is logged and does not stop the others.
                try
                {
                    var result = await harvester.HarvestAsync(serverId, source, ct);
                    if (result.IsBaseline)
                        continue;

                    // One alert per level, carrying the newest line as its sample.
                    foreach (var group in result.Events
                                 .Where(e => e.Level >= settings.AlertMinLevel)
                                 .GroupBy(e => e.Level))
                    {
                        // OrderBy is stable: among lines with the same LoggedAt, the one harvested
                        // last is used.
                        var newest = group.OrderBy(e => e.LoggedAt).Last();
                        await alerting.FireErrorLogAlertAsync(serverId, group.Key, group.Count(),
                            newest.Message, newest.LoggedAt, settings.AlertCooldownMinutes);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error log harvest threw for server {ServerId} ({Source})", serverId, source);
                }
            }
        }
    }
}
