using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Services.Extensions;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// The live poll: every <see cref="MonitoringSettings.BackgroundMonitoringIntervalSeconds"/> it
/// reads every enabled server, which stores performance history, evaluates the metric alerts,
/// updates each server's status and refreshes the dashboard cache.
/// </summary>
public class LiveMonitoringBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<LiveMonitoringBackgroundService> _logger;
    private readonly IOptionsMonitor<MonitoringSettings> _settings;

    public LiveMonitoringBackgroundService(
        IServiceProvider serviceProvider,
        ILogger<LiveMonitoringBackgroundService> logger,
        IOptionsMonitor<MonitoringSettings> settings)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _settings = settings;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Live monitoring background service started");

        while (!stoppingToken.IsCancellationRequested)
        {
            // Read each pass so a changed interval takes effect on the next wait; at least 5 s.
            var interval = TimeSpan.FromSeconds(Math.Max(5, _settings.CurrentValue.BackgroundMonitoringIntervalSeconds));
            try
            {
                using var scope = _serviceProvider.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IMultiServerService>().RefreshAllServerStatusAsync();
                await scope.ServiceProvider.GetRequiredService<IAlertingService>().ResolveOrphanedAlertsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Live monitoring pass failed");
            }

            try { await Task.Delay(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        _logger.LogInformation("Live monitoring background service stopped");
    }
}
