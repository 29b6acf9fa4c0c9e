/*
 * Runs in the background and, after a startup pause, takes infrastructure snapshots of every
 * enabled SQL Server instance that is not marked offline. Each tick opens its own DI scope and
 * loads the server list. Where a server's edition is unknown, it detects the edition first. It
 * then runs the storage, TempDB, backup-history and OS-metric collectors, each gated by that
 * edition's feature flags, and finishes with alert evaluation. Every step of the pipeline is
 * wrapped so that a failure is logged and the next step still runs. A failing tick is retried
 * after a shorter back-off, and cancellation ends the loop.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services.Extensions;

namespace SqlServerHealthMonitor.Services;

public class InfrastructureSnapshotService : BackgroundService
{
    // Snapshot cadence. Storage/TempDB change slowly, so 5 minutes gives
    // enough points for capacity forecasting without hammering the targets.
    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromMinutes(5);
    // Wait a little after startup before hitting the targets.
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Used only after a tick throws something other than cancellation; it replaces the normal
    /// interval, so the next attempt comes after 2 minutes instead of 5.
    /// </summary>
    private static readonly TimeSpan ErrorBackoff = TimeSpan.FromMinutes(2);

    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<InfrastructureSnapshotService> _logger;

    public InfrastructureSnapshotService(
        IServiceProvider serviceProvider,
        ILogger<InfrastructureSnapshotService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Infrastructure snapshot service started");

        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Returning here skips the "stopped" log line, which is written only when the loop
            // itself exits.
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunSnapshotTickAsync(stoppingToken);
                // The interval is counted from the end of a tick, so the real period is 5 minutes
                // plus however long the tick took.
                await Task.Delay(SnapshotInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in infrastructure snapshot tick");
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

        _logger.LogInformation("Infrastructure snapshot service stopped");
    }

    internal async Task RunSnapshotTickAsync(CancellationToken stoppingToken)
    {
        // A scoped DbContext can't be injected directly into a singleton hosted
        // service, so we create a new scope per tick.
        using var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        var cloudCompat = scope.ServiceProvider.GetRequiredService<ICloudCompatibilityService>();
        var storage = scope.ServiceProvider.GetRequiredService<IStorageMonitoringService>();
        var tempDb = scope.ServiceProvider.GetRequiredService<ITempDbMonitoringService>();
        var backups = scope.ServiceProvider.GetRequiredService<IBackupMonitoringService>();
        var backupSettings = scope.ServiceProvider.GetRequiredService<IOptionsMonitor<BackupMonitoringSettings>>();
        var wmi = scope.ServiceProvider.GetRequiredService<IWmiCollectorService>();
        var osSettings = scope.ServiceProvider.GetRequiredService<IOptionsMonitor<OsMetricsSettings>>();
        var alerting = scope.ServiceProvider.GetRequiredService<IAlertingService>();

        // The list is re-queried every tick, so enabling, disabling or marking a server offline
        // takes effect on the next tick.
        var servers = await dbContext.SqlServerInstances
            .Where(s => s.IsEnabled && s.Status != ServerStatus.Offline)
            .ToListAsync(stoppingToken);

        foreach (var server in servers)
        {
            // Cancellation is checked only between servers; a server already in progress still
            // runs its remaining steps, passing the token to the calls that accept one.
            if (stoppingToken.IsCancellationRequested) break;

            if (!server.ServerEdition.HasValue)
            {
                try
                {
                    // The edition is persisted by another service, so the tracked entity is
                    // reloaded afterwards; without the reload, ServerEdition here would stay null.
                    await cloudCompat.UpdateServerEditionAsync(server.Id, server.ConnectionString);
                    await dbContext.Entry(server).ReloadAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Could not detect edition for server {ServerName}, skipping snapshots", server.Name);
                    // The edition stays null after a failure, so detection is attempted again on
                    // the next tick.
                    continue;
                }
            }

            // These flags decide which collectors below do any work; a collector whose flag is
            // false returns at once without querying the server.
            var features = cloudCompat.GetFeatureAvailability(server.ServerEdition);

            // Each server+resource pair gets an independent try/catch: a
            // collector hitting a missing permission or an offline server should
            // never block the remaining collectors for the same target.
            await TryAsync($"storage [{server.Name}]", async () =>
            {
                if (!features.SupportsMasterFiles) return;
                var storageInfo = await storage.GetStorageInfoAsync(server.ConnectionString);
                await storage.SaveStorageSnapshotAsync(server.Id, storageInfo);
            });

            await TryAsync($"tempdb [{server.Name}]", async () =>
            {
                if (!features.SupportsTempDbMonitoring) return;
                var status = await tempDb.GetTempDbStatusAsync(server.ConnectionString);
                await tempDb.SaveTempDbSnapshotAsync(server.Id, status);
            });

            await TryAsync($"backups [{server.Name}]", async () =>
            {
                if (!features.SupportsMsdbBackupHistory) return;
                // CurrentValue is read on every tick, so configuration changes apply without
                // restarting the service.
                if (!backupSettings.CurrentValue.Enabled) return;
                await backups.RefreshAsync(server.Id, server.ConnectionString, stoppingToken);
            });

            await TryAsync($"os-metrics [{server.Name}]", async () =>
            {
                if (!features.SupportsWmi) return;
                if (!osSettings.CurrentValue.Enabled) return;

                var host = await wmi.ResolveHostNameAsync(server.ConnectionString, stoppingToken);
                // A null host means the OS host name could not be resolved, and the step ends
                // without logging or saving anything.
                if (host == null) return;

                var result = await wmi.CollectAsync(host, stoppingToken);
                // An unavailable result is logged at information level and nothing is saved for
                // this server.
                if (!result.Available)
                {
                    _logger.LogInformation(
                        "OS metrics unavailable for {ServerName}: {Reason}",
                        server.Name, result.UnavailableReason);
                    return;
                }

                await wmi.SaveSnapshotAsync(server.Id, result, stoppingToken);
            });

            // After the snapshots for this server land, give AlertingService a
            // chance to evaluate the new data against any configured
            // thresholds.
            await TryAsync($"alert-eval [{server.Name}]", () =>
                alerting.ProcessInfrastructureMetricsAsync(server.Id));
        }
    }

    /// <summary>
    /// Catches every exception, including OperationCanceledException, and logs it as a warning
    /// tagged with the label. Cancellation inside a step therefore does not escape; the run stops
    /// through the token check before the next server or through the interval delay.
    /// </summary>
    private async Task TryAsync(string label, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Snapshot pipeline failed: {Label}", label);
        }
    }
}
