/*
 * Runs a background loop that deletes monitoring data older than per-category retention windows,
 * with one pass a day. Each pass opens a fresh DI scope and resolves the scoped monitoring
 * services and the database context from it. It then calls their cleanup methods in a fixed order,
 * and finally deletes old index-scan, query-store, OS-metric, change, login, error-log and license
 * rows. History and alert windows come from a MonitoringSettings snapshot taken at construction,
 * while index-scan and query-store windows are read from options monitors on every pass. A failed
 * pass is logged and retried after one hour instead of 24.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Services.Extensions;

namespace SqlServerHealthMonitor.Services;

public class DataCleanupService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<DataCleanupService> _logger;
    /// <summary>
    /// Captured once from IOptions in the constructor, so the history and alert retention windows
    /// stay fixed for the life of the service.
    /// </summary>
    private readonly MonitoringSettings _settings;
    /// <summary>
    /// The monitors are kept rather than their values so the two run-cleanup helpers read
    /// CurrentValue on each pass and see reloaded settings.
    /// </summary>
    private readonly IOptionsMonitor<IndexScanSettings> _indexScanSettings;
    private readonly IOptionsMonitor<QueryStoreSettings> _queryStoreSettings;

    public DataCleanupService(
        IServiceProvider serviceProvider,
        ILogger<DataCleanupService> logger,
        IOptions<MonitoringSettings> settings,
        IOptionsMonitor<IndexScanSettings> indexScanSettings,
        IOptionsMonitor<QueryStoreSettings> queryStoreSettings)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _settings = settings.Value;
        _indexScanSettings = indexScanSettings;
        _queryStoreSettings = queryStoreSettings;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Data cleanup service started");

        // A cancelled Task.Delay throws OperationCanceledException, which the first catch turns
        // into a loop exit, so shutdown need not wait for this check.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope per pass gives the scoped services and the DbContext a fresh
                // lifetime; they are disposed when the try block ends, which is after the 24-hour
                // wait below.
                using var scope = _serviceProvider.CreateScope();
                var historicalDataService = scope.ServiceProvider.GetRequiredService<IHistoricalDataService>();
                var alertingService = scope.ServiceProvider.GetRequiredService<IAlertingService>();
                var storageService = scope.ServiceProvider.GetRequiredService<IStorageMonitoringService>();
                var tempDbService = scope.ServiceProvider.GetRequiredService<ITempDbMonitoringService>();
                var db = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();

                // These calls run one after another; an exception from any of them skips the
                // remaining steps of this pass and lands in the general catch, which waits one
                // hour before trying again.
                await historicalDataService.CleanupOldDataAsync(_settings.HistoryRetentionDays);
                await alertingService.CleanupOldAlertsAsync(_settings.AlertRetentionDays);
                await storageService.CleanupOldStorageDataAsync(_settings.HistoryRetentionDays);
                await tempDbService.CleanupOldTempDbDataAsync(_settings.HistoryRetentionDays);
                await scope.ServiceProvider.GetRequiredService<IBlockingMonitoringService>().CleanupOldBlockingDataAsync(_settings.HistoryRetentionDays);
                await scope.ServiceProvider.GetRequiredService<IDeadlockParserService>().CleanupOldDeadlockDataAsync(_settings.HistoryRetentionDays);

                // Both helpers use the context resolved above and do nothing when their retention
                // setting is zero or negative.
                await CleanupOldIndexScanRunsAsync(db, stoppingToken);
                await CleanupOldQueryStoreRunsAsync(db, stoppingToken);

                var wmi = scope.ServiceProvider.GetRequiredService<IWmiCollectorService>();
                var osRetention = scope.ServiceProvider.GetRequiredService<IOptions<OsMetricsSettings>>().Value.RetentionDays;
                await wmi.CleanupOldAsync(osRetention, stoppingToken);

                // ── Change tracking / login activity / license assessments ───
                await CleanupChangeAndLicenseDataAsync(scope.ServiceProvider, stoppingToken);

                // Reached only when every step succeeded; passing the token lets shutdown
                // interrupt the day-long wait.
                await Task.Delay(TimeSpan.FromHours(24), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in data cleanup service");
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
            }
        }

        _logger.LogInformation("Data cleanup service stopped");
    }

    private async Task CleanupOldIndexScanRunsAsync(MonitoringDbContext db, CancellationToken ct)
    {
        var retentionDays = _indexScanSettings.CurrentValue.RetentionDays;
        // A zero or negative window disables this cleanup. Example: with RetentionDays 30, the
        // cutoff is 30 days before the current UTC time and every run whose StartedAt is earlier
        // is removed.
        if (retentionDays <= 0) return;
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        // ExecuteDeleteAsync runs one set-based DELETE in the database without loading rows into
        // the context; the returned row count decides whether anything is logged.
        var deleted = await db.IndexScanRuns.Where(r => r.StartedAt < cutoff).ExecuteDeleteAsync(ct);
        if (deleted > 0)
            _logger.LogInformation("Deleted {Count} IndexScanRun row(s) older than {Days} days.", deleted, retentionDays);
    }

    private async Task CleanupOldQueryStoreRunsAsync(MonitoringDbContext db, CancellationToken ct)
    {
        var retentionDays = _queryStoreSettings.CurrentValue.RetentionDays;
        // Same rule as the index-scan cleanup: a non-positive window skips deletion.
        if (retentionDays <= 0) return;
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        var deleted = await db.QueryStoreCollectionRuns.Where(r => r.StartedAt < cutoff).ExecuteDeleteAsync(ct);
        if (deleted > 0)
            _logger.LogInformation("Deleted {Count} QueryStoreCollectionRun row(s) older than {Days} days.", deleted, retentionDays);
    }

    /// <summary>
    /// Deletes old records from the change event, login activity, error log and
    /// license assessment tables using the per-table retention windows from their
    /// respective settings classes.
    /// </summary>
    private async Task CleanupChangeAndLicenseDataAsync(IServiceProvider sp, CancellationToken ct)
    {
        // Failures here are logged and swallowed, so they never trigger the one-hour retry in
        // ExecuteAsync; an exception on one table skips the tables after it.
        try
        {
            var db = sp.GetRequiredService<MonitoringDbContext>();

            // server_change_events
            var changeRetention = sp.GetRequiredService<IOptions<ChangeTrackingSettings>>().Value.RetentionDays;
            // Each table has its own window and cutoff and is skipped when that window is zero or
            // negative.
            if (changeRetention > 0)
            {
                var cutoff = DateTime.UtcNow.AddDays(-changeRetention);
                var deleted = await db.ServerChangeEvents.Where(e => e.OccurredAt < cutoff).ExecuteDeleteAsync(ct);
                if (deleted > 0)
                    _logger.LogInformation("Cleanup removed {Count} change event(s) older than {Days} days.", deleted, changeRetention);
            }

            // login_activity_snapshots
            var loginRetention = sp.GetRequiredService<IOptions<LoginActivitySettings>>().Value.RetentionDays;
            if (loginRetention > 0)
            {
                var cutoff = DateTime.UtcNow.AddDays(-loginRetention);
                var deleted = await db.LoginActivitySnapshots.Where(s => s.CapturedAt < cutoff).ExecuteDeleteAsync(ct);
                if (deleted > 0)
                    _logger.LogInformation("Cleanup removed {Count} login activity snapshot(s) older than {Days} days.", deleted, loginRetention);
            }

            // error_log_events
            var errorLogRetention = sp.GetRequiredService<IOptions<ErrorLogMonitoringSettings>>().Value.RetentionDays;
            if (errorLogRetention > 0)
            {
                // LoggedAt is stored in SQL Server's local time on most installs; compare
                // against sp_readerrorlog's datetime semantics.
                var cutoff = DateTime.Now.AddDays(-errorLogRetention);
                var deleted = await db.ErrorLogEvents.Where(e => e.LoggedAt < cutoff).ExecuteDeleteAsync(ct);
                if (deleted > 0)
                    _logger.LogInformation("Cleanup removed {Count} error log event(s) older than {Days} days.", deleted, errorLogRetention);
            }

            // license_assessments
            var licenseRetention = sp.GetRequiredService<IOptions<LicenseCostSettings>>().Value.RetentionDays;
            if (licenseRetention > 0)
            {
                var cutoff = DateTime.UtcNow.AddDays(-licenseRetention);
                var deleted = await db.LicenseAssessments.Where(a => a.AssessedAt < cutoff).ExecuteDeleteAsync(ct);
                if (deleted > 0)
                    _logger.LogInformation("Cleanup removed {Count} license assessment(s) older than {Days} days.", deleted, licenseRetention);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Change/license retention cleanup failed");
        }
    }
}
