/*
 * Hosted loop that runs license assessments for enabled server instances that are due. After a
 * three-minute startup delay it wakes on a fixed 30-minute tick. A server is due when it has no
 * assessment yet or its newest one is older than the configured IntervalHours. Each tick uses its
 * own DI scope. Errors are logged per server, and a failure of the whole tick triggers a
 * five-minute backoff.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Bewertet die Lizenzoptimierung regelmäßig pro aktiver Instanz, sobald die
/// letzte Bewertung älter als das konfigurierte Intervall ist.
/// </summary>
public class LicenseAssessmentBackgroundService : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Fixed wake-up period, separate from IntervalHours, which decides only whether a server is
    /// due. A run can therefore start up to one tick later than its due time.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromMinutes(5);

    private readonly IServiceProvider _serviceProvider;
    private readonly IOptionsMonitor<LicenseCostSettings> _settings;
    private readonly ILogger<LicenseAssessmentBackgroundService> _logger;

    public LicenseAssessmentBackgroundService(
        IServiceProvider serviceProvider,
        IOptionsMonitor<LicenseCostSettings> settings,
        ILogger<LicenseAssessmentBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _settings = settings;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("License assessment background service started");

        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Reread on each tick, so switching Enabled takes effect without a restart.
                if (_settings.CurrentValue.Enabled)
                {
                    await RunTickAsync(stoppingToken);
                }

                await Task.Delay(TickInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in license assessment tick");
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

        _logger.LogInformation("License assessment background service stopped");
    }

    private async Task RunTickAsync(CancellationToken ct)
    {
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var service = scope.ServiceProvider.GetRequiredService<ILicenseOptimizationService>();

        // A zero or negative IntervalHours falls back to 24.
        var intervalHours = _settings.CurrentValue.IntervalHours > 0
            ? _settings.CurrentValue.IntervalHours : 24;
        // With 24 hours at 12:00 UTC, the cutoff is 12:00 UTC the previous day.
        var cutoff = DateTime.UtcNow.AddHours(-intervalHours);

        var serverIds = await db.SqlServerInstances
            .Where(s => s.IsEnabled)
            .Select(s => s.Id)
            .ToListAsync(ct);

        foreach (var serverId in serverIds)
        {
            // Returning early lets the next delay in the outer loop throw on cancellation and end
            // it.
            if (ct.IsCancellationRequested) return;
            // The cast to DateTime? makes a server with no assessments yield null instead of
            // DateTime.MinValue.
            var last = await db.LicenseAssessments.Where(a => a.ServerId == serverId)
                .OrderByDescending(a => a.AssessedAt).Select(a => (DateTime?)a.AssessedAt)
                .FirstOrDefaultAsync(ct);
            // A server assessed after the cutoff is skipped; for example, one assessed 20 hours
            // ago with a 24-hour interval waits. A server never assessed always runs.
            if (last.HasValue && last.Value > cutoff) continue;
            try
            {
                // Exceptions are caught per server so the remaining servers are still assessed in
                // this tick.
                await service.RunAssessmentAsync(serverId, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "License assessment threw for server {ServerId}", serverId);
            }
        }
    }
}
