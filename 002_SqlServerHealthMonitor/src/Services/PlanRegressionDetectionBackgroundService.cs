/*
 * Runs plan-regression detection on a repeating timer after a one-minute startup wait. Each pass
 * reads the current settings, resolves the detection service from a fresh scope, runs it and logs
 * how many alerts it raised. Cancellation during the wait, the scan or the sleep ends the loop.
 */
using Microsoft.Extensions.Options;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Raises "query got slower" alerts for Query Store. The <i>why</i> dashboard tells a DBA what
/// happened after the fact; this is what makes someone look.
/// </summary>
public class PlanRegressionDetectionBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<PlanRegressionDetectionBackgroundService> _logger;
    private readonly IOptionsMonitor<PlanRegressionSettings> _settings;

    public PlanRegressionDetectionBackgroundService(
        IServiceProvider serviceProvider,
        ILogger<PlanRegressionDetectionBackgroundService> logger,
        IOptionsMonitor<PlanRegressionSettings> settings)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _settings = settings;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Plan regression detection background service started");

        // Let Query Store collection populate the dashboard the service reads from first.
        try { await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Read on every pass, so a changed interval takes effect from the next cycle without a
            // restart.
            var settings = _settings.CurrentValue;
            // Clamps zero or negative configuration to one minute: DetectionIntervalMinutes = 0
            // still sleeps 60 seconds instead of spinning.
            var interval = TimeSpan.FromMinutes(Math.Max(1, settings.DetectionIntervalMinutes));

            try
            {
                // A new scope per pass limits scoped dependencies to one scan; it is disposed when
                // the try block exits.
                using var scope = _serviceProvider.CreateScope();
                var detection = scope.ServiceProvider.GetRequiredService<IPlanRegressionDetectionService>();
                var raised = await detection.DetectAndAlertAsync(stoppingToken);
                if (raised > 0)
                {
                    _logger.LogInformation("Plan regression scan raised {Count} alerts", raised);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Swallowed so one failed scan does not stop the service; the sleep below still
                // runs, so the retry waits a normal interval.
                _logger.LogError(ex, "Plan regression scan failed");
            }

            try { await Task.Delay(interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        _logger.LogInformation("Plan regression detection background service stopped");
    }
}
