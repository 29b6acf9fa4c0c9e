/*
 * Coordinates monitoring across every registered SQL Server instance: it polls enabled servers,
 * stores their readings and alerts, and turns stored history and the in-memory dashboard cache
 * into summaries, dashboard cards, a health matrix and a merged error log.
 * RefreshAllServerStatusAsync is the write path; it runs each server through the monitoring,
 * history and alerting services, then upserts a snapshot into the dashboard cache.
 * BuildDashboardSnapshot, BuildHealthMatrixAsync and the collection part of GetRecentErrorsAsync
 * read that cache, so they only have data after a refresh has filled it. The other read methods
 * query the database through the shared context, and DeleteServerAsync removes a server together
 * with its rows in every per-server table inside one retried transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services.Extensions;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Every method shares one MonitoringDbContext, so entities loaded by one call stay tracked for
/// later SaveChangesAsync calls on the same instance.
/// </summary>
public class MultiServerService : IMultiServerService
{
    private readonly MonitoringDbContext _context;
    private readonly ILogger<MultiServerService> _logger;
    private readonly ISqlServerMonitoringService _monitoringService;
    private readonly IHistoricalDataService _historicalDataService;
    private readonly IDashboardCacheService _dashboardCache;
    /// <summary>
    /// Read through CurrentValue on every call, so a changed refresh interval or query-history flag
    /// takes effect on the next refresh or dashboard build.
    /// </summary>
    private readonly IOptionsMonitor<DashboardSettings> _dashboardOptions;
    private readonly IAlertingService _alertingService;

    public MultiServerService(
        MonitoringDbContext context,
        ILogger<MultiServerService> logger,
        ISqlServerMonitoringService monitoringService,
        IHistoricalDataService historicalDataService,
        IDashboardCacheService dashboardCache,
        IOptionsMonitor<DashboardSettings> dashboardOptions,
        IAlertingService alertingService)
    {
        _context = context;
        _logger = logger;
        _monitoringService = monitoringService;
        _historicalDataService = historicalDataService;
        _dashboardCache = dashboardCache;
        _dashboardOptions = dashboardOptions;
        _alertingService = alertingService;
    }

    /// <summary>
    /// Builds the summary from stored data only and opens no server connection; status counts come
    /// from each server's persisted Status, not from the metrics read here.
    /// </summary>
    public async Task<MultiServerSummary> GetMultiServerSummaryAsync()
    {
        try
        {
            // Only enabled servers become ServerHealth entries and count toward the totals.
            var servers = await _context.SqlServerInstances.Where(s => s.IsEnabled).ToListAsync();
            var serverHealths = new List<ServerHealth>();
            
            foreach (var server in servers)
            {
                // Newest history row for this server; a server with no history gets null metrics
                // and a performance score of 0.
                var latestPerfHistory = await _context.PerformanceHistories
                    .Where(p => p.ServerId == server.Id)
                    .OrderByDescending(p => p.Timestamp)
                    .FirstOrDefaultAsync();

                DatabaseHealthMetrics? currentMetrics = null;
                if (latestPerfHistory != null)
                {
                    // Only the scalar readings are kept in history, so the slow-query, index and
                    // wait lists start empty rather than null.
                    currentMetrics = new DatabaseHealthMetrics
                    {
                        DatabaseName = latestPerfHistory.DatabaseName,
                        CpuUsagePercent = latestPerfHistory.CpuUsagePercent,
                        MemoryUsageMB = latestPerfHistory.MemoryUsageMB,
                        DiskUsageMB = latestPerfHistory.DiskUsageMB,
                        DiskUsagePercent = latestPerfHistory.DiskUsagePercent,
                        ActiveConnections = latestPerfHistory.ActiveConnections,
                        BlockedProcesses = latestPerfHistory.BlockedProcesses,
                        LastUpdated = latestPerfHistory.Timestamp,
                        SlowQueries = new List<QueryAnalysis.Core.Models.QueryPerformanceInfo>(),
                        FragmentedIndexes = new List<IndexFragmentationInfo>(),
                        WaitStats = new List<WaitStatistic>()
                    };
                }

                // Get active alerts for this server
                var activeAlerts = await _context.AlertInstances
                    .Include(a => a.AlertRule)
                    .Where(a => a.ServerId == server.Id && a.IsActive && !a.AcknowledgedAt.HasValue)
                    .ToListAsync();

                // Active alerts here are limited to this server and exclude acknowledged ones,
                // matching the global list below.
                var serverHealth = new ServerHealth
                {
                    Server = server,
                    CurrentMetrics = currentMetrics,
                    ActiveAlerts = activeAlerts,
                    PerformanceScore = currentMetrics?.CalculatePerformanceScore() ?? 0,
                    LastHealthCheck = server.LastCheck
                };

                serverHealths.Add(serverHealth);
            }

            // A status outside these four still counts in totalCount, so the four counts need not
            // add up to the total.
            var onlineCount = serverHealths.Count(sh => sh.Server.Status == ServerStatus.Online);
            var warningCount = serverHealths.Count(sh => sh.Server.Status == ServerStatus.Warning);
            var criticalCount = serverHealths.Count(sh => sh.Server.Status == ServerStatus.Critical);
            var offlineCount = serverHealths.Count(sh => sh.Server.Status == ServerStatus.Offline);
            var totalCount = serverHealths.Count;

            // Get all active, unacknowledged alerts, newest first
            var openAlerts = await _context.AlertInstances
                .Include(a => a.AlertRule)
                .Where(a => a.IsActive && !a.AcknowledgedAt.HasValue)
                .OrderByDescending(a => a.TriggeredAt)
                .ToListAsync();

            _logger.LogInformation("Server Status Counts - Total: {Total}, Online: {Online}, Warning: {Warning}, Critical: {Critical}, Offline: {Offline}",
                totalCount, onlineCount, warningCount, criticalCount, offlineCount);

            return new MultiServerSummary
            {
                TotalServers = totalCount,
                OnlineServers = onlineCount,
                WarningServers = warningCount,
                CriticalServers = criticalCount,
                OfflineServers = offlineCount,
                ActiveAlerts = openAlerts,
                ServerHealths = serverHealths,
                LastUpdated = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting multi-server summary");
            // Any failure yields an all-zero summary with empty lists instead of an exception, so
            // callers can't tell "no servers" from "query failed" except through the log.
            return new MultiServerSummary
            {
                TotalServers = 0,
                OnlineServers = 0,
                WarningServers = 0,
                CriticalServers = 0,
                OfflineServers = 0,
                ActiveAlerts = new List<AlertInstance>(),
                ServerHealths = new List<ServerHealth>(),
                LastUpdated = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Sorted by Environment and then Name; disabled servers are included, and on error an empty
    /// list is returned after logging.
    /// </summary>
    public async Task<List<SqlServerInstance>> GetAllServersAsync()
    {
        try
        {
            return await _context.SqlServerInstances
                .OrderBy(s => s.Environment)
                .ThenBy(s => s.Name)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting all servers");
            return new List<SqlServerInstance>();
        }
    }

    /// <summary>
    /// Same ordering as GetAllServersAsync, restricted to IsEnabled; this is the set that
    /// RefreshAllServerStatusAsync polls.
    /// </summary>
    public async Task<List<SqlServerInstance>> GetEnabledServersAsync()
    {
        try
        {
            return await _context.SqlServerInstances
                .Where(s => s.IsEnabled)
                .OrderBy(s => s.Environment)
                .ThenBy(s => s.Name)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting enabled servers");
            return new List<SqlServerInstance>();
        }
    }

    /// <summary>
    /// Returns every server, disabled ones included, exactly as GetAllServersAsync does.
    /// </summary>
    public async Task<List<SqlServerInstance>> GetServersAsync()
    {
        return await GetAllServersAsync();
    }

    /// <summary>
    /// Polls enabled servers one after another; each server has its own try block, so one failing
    /// server is marked offline without stopping the rest of the loop.
    /// </summary>
    public async Task RefreshAllServerStatusAsync()
    {
        try
        {
            var servers = await GetEnabledServersAsync();
            _logger.LogInformation("Refreshing status for {Count} servers", servers.Count);

            foreach (var server in servers)
            {
                try
                {
                    // Test database connectivity and get health metrics
                    var healthMetrics = await _monitoringService.GetHealthMetricsAsync(
                        server.ConnectionString, true, false);
                    
                    // Save historical data
                    await _historicalDataService.SavePerformanceHistoryAsync(server.Id, healthMetrics);

                    // Opt-in: persist query history when feature is enabled
                    if (_dashboardOptions.CurrentValue.PersistQueryHistory && healthMetrics.SlowQueries.Count > 0)
                    {
                        // Query-history persistence has its own try block, so a failure there only
                        // logs a warning and the server still counts as reachable.
                        try
                        {
                            await _historicalDataService.SaveQueryPerformanceHistoryAsync(server.Id, healthMetrics.SlowQueries);
                        }
                        catch (Exception qex)
                        {
                            _logger.LogWarning(qex, "Failed to persist query history for {ServerId}", server.Id);
                        }
                    }
                    
                    // Process alerts based on health metrics
                    await _alertingService.ProcessHealthMetricsAsync(server.Id, healthMetrics);
                    
                    // Determine server status based on metrics
                    var newStatus = healthMetrics.DetermineServerStatus();
                    // The cache is updated before the database, so the dashboard shows the new
                    // reading even if the status save below fails.
                    _dashboardCache.Upsert(BuildCacheSnapshot(server, healthMetrics, newStatus));
                    // A successful poll clears any earlier unreachable alert for this server.
                    await _alertingService.ClearServerUnreachableAsync(server.Id);
                    
                    // Update server status if changed
                    if (server.Status != newStatus)
                    {
                        // UpdateServerStatusAsync also stamps LastCheck and UpdatedAt, so the else
                        // branch only needs to touch LastCheck.
                        await UpdateServerStatusAsync(server.Id, newStatus);
                    }
                    else
                    {
                        // Just update last check time
                        server.LastCheck = DateTime.UtcNow;
                        // Saves through the shared context, so any other pending tracked changes
                        // are written too.
                        await _context.SaveChangesAsync();
                    }
                }
                catch (Exception serverEx)
                {
                    // Reached by any exception from the steps above, not only by connection
                    // errors, for example a failure while saving history or processing alerts.
                    _logger.LogWarning(serverEx, "Server {ServerName} is not reachable", server.Name);
                    // The cache keeps an error snapshot for the server; the dashboard and the
                    // recent-errors log report it from there.
                    _dashboardCache.MarkError(server.Id, server.Name, serverEx.Message);
                    await _alertingService.FireServerUnreachableAsync(server.Id, serverEx.Message);
                    
                    // Mark server as offline if we can't connect
                    if (server.Status != ServerStatus.Offline)
                    {
                        // Skipped when the server is already Offline, so repeated failures don't
                        // rewrite its timestamps.
                        await UpdateServerStatusAsync(server.Id, ServerStatus.Offline);
                    }
                }
            }

            _logger.LogInformation("Server status refresh completed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing all server statuses");
        }
    }

    /// <summary>
    /// The dashboard's copy of one reading, with the reasons behind a status other than Online.
    /// </summary>
    private static ServerDashboardSnapshot BuildCacheSnapshot(SqlServerInstance server, DatabaseHealthMetrics metrics, ServerStatus status)
    {
        // CollectedAt is the time of caching, not the time of the reading; dashboard staleness is
        // measured from it.
        var snapshot = new ServerDashboardSnapshot
        {
            ServerId = server.Id,
            ServerName = server.Name,
            Status = status,
            CpuUsagePercent = metrics.CpuUsagePercent,
            MemoryUsageMB = metrics.MemoryUsageMB,
            ActiveConnections = metrics.ActiveConnections,
            BlockedProcesses = metrics.BlockedProcesses,
            CollectedAt = DateTime.UtcNow,
            WaitStats = metrics.WaitStats
        };
        // One severity serves every reason: "critical" only when the status is Critical, otherwise
        // "warning", even when the status is Online.
        var severity = status == ServerStatus.Critical ? "critical" : "warning";
        // The CPU reason needs both a non-Online status and CPU above 80; for example status
        // Warning with CPU 85.4 adds ("warning", "CPU 85%"), while an Online server at 95% adds
        // nothing.
        if (status != ServerStatus.Online && metrics.CpuUsagePercent > 80)
            snapshot.HealthReasons.Add(new HealthReason(severity, $"CPU {metrics.CpuUsagePercent:F0}%"));
        // Blocking adds a reason whatever the status; on an Online server with 2 blocked processes
        // it adds ("warning", "2 blocked process(es)").
        if (metrics.BlockedProcesses > 0)
            snapshot.HealthReasons.Add(new HealthReason(severity, $"{metrics.BlockedProcesses} blocked process(es)"));
        return snapshot;
    }

    /// <summary>
    /// Returns false for an empty or unknown id; exceptions from the delete itself are not caught,
    /// so they reach the caller and the cache entry stays in place.
    /// </summary>
    public async Task<bool> DeleteServerAsync(string serverId)
    {
        if (string.IsNullOrEmpty(serverId))
            return false;

        // Only the name is read here, untracked, for the final log line; the tracked entity is
        // loaded again inside the retried block.
        var serverName = await _context.SqlServerInstances
            .Where(s => s.Id == serverId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync();

        if (serverName == null)
            return false;

        // The cascading deletes below can run long, so raise the command
        // timeout and run them in a single execution strategy call so
        // transient failures retry as a unit.
        _context.Database.SetCommandTimeout(600);

        // The execution strategy can rerun the whole delegate, so it must open its own transaction
        // and look up the server again each time.
        var strategy = _context.Database.CreateExecutionStrategy();

        await strategy.ExecuteAsync(async () =>
        {
            // If the delegate throws before CommitAsync, disposing the transaction rolls back
            // every delete made so far in this attempt.
            await using var txn = await _context.Database.BeginTransactionAsync();

            // Re-resolve inside the retry block so the operation is
            // idempotent after a mid-flight failure.
            var server = await _context.SqlServerInstances
                .FirstOrDefaultAsync(s => s.Id == serverId);

            // A server already gone, for example deleted by an earlier attempt that committed,
            // ends with an empty commit; the method still goes on to return true.
            if (server == null)
            {
                await txn.CommitAsync();
                return;
            }

            // Each ExecuteDeleteAsync runs one set-based DELETE straight away inside the
            // transaction, without loading rows or using the change tracker.
            await _context.AlertInstances
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            await _context.AlertRules
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            await _context.AlertSilences
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            await _context.PerformanceHistories
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            await _context.QueryPerformanceHistories
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            await _context.WaitStatisticsHistories
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            await _context.BlockingHistories
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            await _context.DeadlockHistories
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            await _context.MetricBaselines
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            await _context.StorageHistories
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            await _context.TempDbUsageHistories
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            // Cascade-delete index-scan history with set-based deletes
            // (no entity materialisation).
            // Child tables (results + skips) first, then the parent run rows.
            await _context.IndexScanIndexResults
                .Where(r => _context.IndexScanRuns.Any(run => run.Id == r.ScanRunId && run.ServerId == serverId))
                .ExecuteDeleteAsync();
            await _context.IndexScanSkips
                .Where(r => _context.IndexScanRuns.Any(run => run.Id == r.ScanRunId && run.ServerId == serverId))
                .ExecuteDeleteAsync();
            await _context.IndexScanRuns
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            // Report schedules for the server are removed along with its history.
            await _context.ServerReportSchedules
                .Where(x => x.ServerId == serverId)
                .ExecuteDeleteAsync();
            // The history of the other collectors goes the same way; runs and assessments take
            // their child rows with them (cascade).
            await _context.AvailabilityGroupStatuses.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.BackupHistories.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.DatabaseBackupStatuses.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.OsMetricSnapshots.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            // Rows that hang off these collection runs, and off the license assessments below, go
            // with their parents through the database cascade.
            await _context.QueryStoreCollectionRuns.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.ErrorLogEvents.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.ErrorLogHarvestStates.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.ServerChangeEvents.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.ChangeHarvestStates.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.ServerConfigBaselines.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.LoginActivitySnapshots.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.LoginActivityBaselines.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.LoginAnomalies.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();
            await _context.LicenseAssessments.Where(x => x.ServerId == serverId).ExecuteDeleteAsync();

            // The server row is the only tracked delete; it is written by SaveChangesAsync after
            // every dependent table has been cleared.
            _context.SqlServerInstances.Remove(server);

            await _context.SaveChangesAsync();

            await txn.CommitAsync();
        });

        // The cache is cleared only after a successful commit, so a failed delete leaves the
        // dashboard entry in place.
        _dashboardCache.Remove(serverId);
        _logger.LogInformation("Deleted server {ServerId} ({ServerName}) and all associated history", serverId, serverName);
        return true;
    }

    /// <summary>
    /// Looks the server up by key; an unknown id does nothing. LastCheck and UpdatedAt are stamped
    /// even when the status is unchanged, and errors are logged, not thrown.
    /// </summary>
    public async Task UpdateServerStatusAsync(string serverId, ServerStatus status)
    {
        try
        {
            var server = await _context.SqlServerInstances.FindAsync(serverId);
            if (server != null)
            {
                var oldStatus = server.Status;
                server.Status = status;
                server.LastCheck = DateTime.UtcNow;
                server.UpdatedAt = DateTime.UtcNow;

                await _context.SaveChangesAsync();

                // Only a real change is logged; the save above happens either way.
                if (oldStatus != status)
                {
                    _logger.LogInformation("Server {ServerId} status changed from {OldStatus} to {NewStatus}",
                        serverId, oldStatus, status);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating server status for {ServerId}", serverId);
        }
    }

    /// <summary>
    /// Flattens stored history into one point per metric per row: with 10 rows in the window the
    /// result holds 40 points, ordered by time and then in the fixed order CPU, memory,
    /// connections, blocked.
    /// </summary>
    public async Task<PerformanceTrend[]> GetPerformanceTrendsAsync(string serverId, int hours = 24)
    {
        try
        {
            // The window reaches back from now; hours of 0 leaves only rows stamped at or after
            // the current instant.
            var cutoffTime = DateTime.UtcNow.AddHours(-hours);
            
            var historicalData = await _context.PerformanceHistories
                .Where(p => p.ServerId == serverId && p.Timestamp >= cutoffTime)
                .OrderBy(p => p.Timestamp)
                .ToListAsync();

            var trends = new List<PerformanceTrend>();
            
            foreach (var data in historicalData)
            {
                trends.AddRange(new[]
                {
                    new PerformanceTrend
                    {
                        Timestamp = data.Timestamp,
                        Value = data.CpuUsagePercent,
                        MetricName = "CPU Usage %",
                        ServerId = serverId
                    },
                    new PerformanceTrend
                    {
                        Timestamp = data.Timestamp,
                        Value = data.MemoryUsageMB,
                        MetricName = "Memory Usage MB",
                        ServerId = serverId
                    },
                    new PerformanceTrend
                    {
                        Timestamp = data.Timestamp,
                        Value = data.ActiveConnections,
                        MetricName = "Active Connections",
                        ServerId = serverId
                    },
                    new PerformanceTrend
                    {
                        Timestamp = data.Timestamp,
                        Value = data.BlockedProcesses,
                        MetricName = "Blocked Processes",
                        ServerId = serverId
                    }
                });
            }

            return trends.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting performance trends for {ServerId}", serverId);
            // Errors give an empty array, the same as a server with no history in the window.
            return Array.Empty<PerformanceTrend>();
        }
    }

    /// <summary>
    /// Built entirely from the in-memory cache with no database access; servers never cached are
    /// absent from the cards and from TotalServers.
    /// </summary>
    public DashboardSnapshotDto BuildDashboardSnapshot()
    {
        var settings = _dashboardOptions.CurrentValue;
        var snapshots = _dashboardCache.GetAll();
        var now = DateTime.UtcNow;
        // Stale after twice the refresh interval, but never under 10 seconds: an interval of 30
        // gives 60 seconds, an interval of 3 gives 10.
        var staleThreshold = TimeSpan.FromSeconds(Math.Max(10, settings.RefreshIntervalSeconds * 2));

        var dto = new DashboardSnapshotDto
        {
            GeneratedAt = now,
            RefreshIntervalSeconds = settings.RefreshIntervalSeconds,
            TotalServers = snapshots.Count
        };

        foreach (var s in snapshots.OrderBy(x => x.ServerName))
        {
            var age = now - s.CollectedAt;
            // A snapshot counts as stale if the cache flagged it or it is older than the
            // threshold.
            var stale = s.IsStale || age > staleThreshold;

            switch (s.Status)
            {
                // A status outside these four cases adds to no counter, though it is still in
                // TotalServers.
                case ServerStatus.Online: dto.OnlineServers++; break;
                case ServerStatus.Warning: dto.WarningServers++; break;
                case ServerStatus.Critical: dto.CriticalServers++; break;
                case ServerStatus.Offline: dto.OfflineServers++; break;
            }

            // The wait with the largest WaitTimeMs becomes the card's dominant wait; with no wait
            // stats the type and category are null and the time is 0.
            var dominantWait = s.WaitStats.OrderByDescending(w => w.WaitTimeMs).FirstOrDefault();

            dto.Servers.Add(new ServerDashboardCardDto
            {
                ServerId = s.ServerId,
                ServerName = s.ServerName,
                Status = s.Status.ToString(),
                CpuUsagePercent = s.CpuUsagePercent,
                MemoryUsageMB = s.MemoryUsageMB,
                ActiveConnections = s.ActiveConnections,
                BlockedProcesses = s.BlockedProcesses,
                CollectedAt = s.CollectedAt,
                SecondsSinceCollection = (int)age.TotalSeconds,
                IsStale = stale,
                CollectionError = s.CollectionError,
                DominantWaitType = dominantWait?.WaitType,
                DominantWaitCategory = dominantWait != null ? WaitCategoryClassifier.Classify(dominantWait.WaitType).ToString() : null,
                DominantWaitTimeMs = dominantWait?.WaitTimeMs ?? 0,
                HealthReasons = s.HealthReasons.ToList()
            });

            // Heatmap rows follow the same server-name order as the cards.
            dto.WaitHeatmap.Add(BuildWaitHeatmapRow(s));
        }

        return dto;
    }

    /// <summary>
    /// Builds one heatmap row: every WaitCategory gets an empty cell first, then each category that
    /// has waits is replaced with its total, its share of the server's total wait and its biggest
    /// wait type.
    /// </summary>
    private static ServerWaitCategoryRowDto BuildWaitHeatmapRow(ServerDashboardSnapshot snapshot)
    {
        var row = new ServerWaitCategoryRowDto { ServerId = snapshot.ServerId, ServerName = snapshot.ServerName };

        // Always emit a cell per category (even zero) so the client can render a full grid.
        foreach (var cat in Enum.GetValues<WaitCategory>())
        {
            row.Categories[cat.ToString()] = new WaitCategoryCellDto();
        }

        // A server with no waits, or only zero waits, keeps a share of 0 in every cell because of
        // the guard below.
        var totalServerWait = snapshot.WaitStats.Sum(w => w.WaitTimeMs);
        var grouped = snapshot.WaitStats.GroupBy(w => WaitCategoryClassifier.Classify(w.WaitType));

        foreach (var g in grouped)
        {
            var catTotal = g.Sum(w => w.WaitTimeMs);
            // Each group holds at least one wait, so First cannot throw.
            var topWait = g.OrderByDescending(w => w.WaitTimeMs).First();
            row.Categories[g.Key.ToString()] = new WaitCategoryCellDto
            {
                WaitTimeMs = catTotal,
                PercentageOfServerTotal = totalServerWait > 0 ? (catTotal / totalServerWait) * 100.0 : 0,
                TopWaitType = topWait.WaitType
            };
        }

        // The row-level top wait is taken across all categories and is null when the server has no
        // wait stats.
        row.TopWaitType = snapshot.WaitStats.OrderByDescending(w => w.WaitTimeMs).FirstOrDefault()?.WaitType;
        return row;
    }

    /// <summary>
    /// Builds the per-server health matrix: status, staleness, deadlock count and
    /// storage / tempdb / index severities, together with the reasons behind them.
    /// Deadlock counts come from a single grouped query across all servers.
    /// </summary>
    public async Task<List<ServerHealthMatrixRow>> BuildHealthMatrixAsync()
    {
        // Only enabled servers get a row; ordering by name happens later, in the loop.
        var servers = await _context.SqlServerInstances
            .Where(s => s.IsEnabled)
            .ToListAsync();

        var serverIds = servers.Select(s => s.Id).ToList();
        // ToDictionary needs each ServerId at most once in the cache; a duplicate id would throw
        // here.
        var snapshots = _dashboardCache.GetAll().ToDictionary(s => s.ServerId);
        var settings = _dashboardOptions.CurrentValue;
        var now = DateTime.UtcNow;
        // Same staleness rule as BuildDashboardSnapshot: twice the refresh interval with a
        // 10-second floor.
        var staleThreshold = TimeSpan.FromSeconds(Math.Max(10, settings.RefreshIntervalSeconds * 2));

        // Last 24h deadlock counts, grouped on the DB side so we hit one query
        // instead of one per server.
        var deadlockSince = now.AddHours(-24);
        var deadlockCounts = await _context.DeadlockHistories
            .Where(d => serverIds.Contains(d.ServerId) && d.Timestamp >= deadlockSince)
            .GroupBy(d => d.ServerId)
            .Select(g => new { ServerId = g.Key, Count = g.Count() })
            .ToListAsync();
        // Servers with no deadlocks in the window have no entry and are read as 0 below.
        var deadlockByServer = deadlockCounts.ToDictionary(x => x.ServerId, x => x.Count);

        var rows = new List<ServerHealthMatrixRow>();
        // Storage and tempdb rows older than 15 minutes are ignored, so a server whose collector
        // has stopped shows "na" on those axes.
        var recentWindow = now.AddMinutes(-15);

        // ─── Per-server storage / tempdb / index signals ─────────────────────────
        // Three small queries (recent storage / recent tempdb / recent index-scan
        // runs). The per-server aggregation is done client-side after each bulk fetch.

        // Storage: rows from the last 15 minutes, keeping the smallest
        // free% across that server's volumes.
        var storageLatest = await _context.StorageHistories
            .Where(s => serverIds.Contains(s.ServerId) && s.Timestamp >= recentWindow)
            .ToListAsync();
        // Rows without a free percentage are dropped; of the rest, each server keeps the single
        // row with the lowest free space, for example 40% and 12% volumes give 12%.
        var storageByServer = storageLatest
            .Where(s => s.DiskFreePercent.HasValue)
            .GroupBy(s => s.ServerId)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.DiskFreePercent!.Value).First());

        // TempDB: latest usage per server.
        var tempdbLatest = await _context.TempDbUsageHistories
            .Where(t => serverIds.Contains(t.ServerId) && t.Timestamp >= recentWindow)
            .ToListAsync();
        // The newest row in the window represents the server; older tempdb rows are ignored.
        var tempdbByServer = tempdbLatest
            .GroupBy(t => t.ServerId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Timestamp).First());

        // Index: latest finished fragmentation scan run per server (last 7 days).
        var indexScanSince = now.AddDays(-7);
        var indexLatestRuns = await _context.IndexScanRuns
            .Where(r => serverIds.Contains(r.ServerId)
                     && (r.Status == IndexScanStatus.Succeeded || r.Status == IndexScanStatus.Partial)
                     && r.ScanType == IndexScanType.Fragmented
                     && r.CompletedAt != null
                     && r.CompletedAt >= indexScanSince)
            .ToListAsync();
        // Partially completed scans also count as the latest run.
        var indexByServer = indexLatestRuns
            .GroupBy(r => r.ServerId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.CompletedAt).First());

        foreach (var server in servers.OrderBy(s => s.Name))
        {
            var row = new ServerHealthMatrixRow
            {
                ServerId = server.Id,
                ServerName = server.Name
            };

            // The cached snapshot supplies status, staleness, live counters and the reasons
            // already worked out at caching time.
            if (snapshots.TryGetValue(server.Id, out var snapshot))
            {
                var age = now - snapshot.CollectedAt;
                row.Status = snapshot.Status.ToString();
                row.IsStale = snapshot.IsStale || age > staleThreshold;
                row.CollectionError = snapshot.CollectionError;
                row.CollectedAt = snapshot.CollectedAt;
                row.CpuPercent = snapshot.CpuUsagePercent;
                row.MemoryUsageMB = snapshot.MemoryUsageMB;
                row.ActiveConnections = snapshot.ActiveConnections;
                row.BlockedProcesses = snapshot.BlockedProcesses;
                row.HealthReasons.AddRange(snapshot.HealthReasons);

                // Add a synthetic "collection error" reason if the snapshot has one.
                if (!string.IsNullOrEmpty(snapshot.CollectionError))
                {
                    // The error text is cut to 60 characters plus an ellipsis so the reason stays
                    // short.
                    row.HealthReasons.Add(new HealthReason("critical",
                        $"Collection failed: {Truncate(snapshot.CollectionError, 60)}"));
                }
            }
            else
            {
                // A server with no snapshot shows Offline whatever its stored Status is, since
                // nothing has been cached for it since the cache was last filled or cleared.
                row.Status = ServerStatus.Offline.ToString();
                row.IsStale = true;
                row.HealthReasons.Add(new HealthReason("critical",
                    "No recent sample — server unreachable or just added"));
            }

            row.Deadlocks24h = deadlockByServer.TryGetValue(server.Id, out var dl) ? dl : 0;
            if (row.Deadlocks24h > 0)
            {
                // Five or more deadlocks in 24 hours is critical; one to four is a warning.
                var sev = row.Deadlocks24h >= 5 ? "critical" : "warning";
                row.HealthReasons.Add(new HealthReason(sev, $"{row.Deadlocks24h} deadlock(s) in 24h"));
            }

            // ─── Storage / tempdb / index axis derivation ─────────────────────
            // Storage: worst volume's free %, with traffic-light thresholds (10/25).
            if (storageByServer.TryGetValue(server.Id, out var worst) && worst.DiskFreePercent.HasValue)
            {
                row.StorageWorstFreePercent = worst.DiskFreePercent.Value;
                // The mount point is preferred as the label; the database name is used when it is
                // empty.
                row.StorageWorstDb = string.IsNullOrEmpty(worst.VolumeMountPoint) ? worst.DatabaseName : worst.VolumeMountPoint;
                // Below 10% free is "crit", below 25% is "warn": 12% gives "warn", while exactly
                // 25% gives "ok" and adds no reason.
                row.StorageSeverity = worst.DiskFreePercent.Value < 10 ? "crit"
                                    : worst.DiskFreePercent.Value < 25 ? "warn"
                                    : "ok";
                if (row.StorageSeverity != "ok")
                {
                    row.HealthReasons.Add(new HealthReason(
                        row.StorageSeverity == "crit" ? "critical" : "warning",
                        $"Volume {row.StorageWorstDb}: {worst.DiskFreePercent.Value:F0}% free"));
                }
            }
            else
            {
                // "na" means no recent storage reading with a free percentage, which is not the
                // same as healthy.
                row.StorageSeverity = "na";
            }

            // TempDB: % used vs total. >75% warn, >90% crit.
            if (tempdbByServer.TryGetValue(server.Id, out var tdb))
            {
                // Used over total as a percentage: 800 MB used of 1000 MB gives 80, which is
                // "warn"; a total of 0 gives 0 and "ok".
                var pct = tdb.TotalSizeMB > 0 ? (tdb.UsedMB * 100.0) / tdb.TotalSizeMB : 0;
                row.TempDbUsedPercent = pct;
                // The limits are exclusive: exactly 90% is "warn" and exactly 75% is "ok".
                row.TempDbSeverity = pct > 90 ? "crit" : pct > 75 ? "warn" : "ok";
                if (row.TempDbSeverity != "ok")
                {
                    row.HealthReasons.Add(new HealthReason(
                        row.TempDbSeverity == "crit" ? "critical" : "warning",
                        $"tempdb {pct:F0}% used"));
                }
            }
            else
            {
                row.TempDbSeverity = "na";
            }

            // Index: average fragmentation from the latest scan run. >30% warn, >50% crit.
            if (indexByServer.TryGetValue(server.Id, out var ir) && ir.AverageFragmentation != null)
            {
                // Above 50 is "crit" and above 30 is "warn", so exactly 30% is "ok"; a run with no
                // average recorded falls through to "na".
                row.IndexFragPercent = ir.AverageFragmentation!.Value;
                row.IndexSeverity = ir.AverageFragmentation!.Value > 50 ? "crit"
                                  : ir.AverageFragmentation!.Value > 30 ? "warn"
                                  : "ok";
                if (row.IndexSeverity != "ok")
                {
                    row.HealthReasons.Add(new HealthReason(
                        row.IndexSeverity == "crit" ? "critical" : "warning",
                        $"Avg index fragmentation {ir.AverageFragmentation!.Value:F0}%"));
                }
            }
            else
            {
                row.IndexSeverity = "na";
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Returns an empty string for null or empty input, and otherwise the first n characters plus
    /// "…" when the text is longer than n; a 70-character message with n of 60 keeps 60 characters.
    /// </summary>
    private static string Truncate(string s, int n) => string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= n ? s : s[..n] + "…");

    /// <summary>
    /// Same as the three-argument form with no server filter.
    /// </summary>
    public Task<List<RecentErrorRow>> GetRecentErrorsAsync(int hours, HashSet<string>? sources = null)
        => GetRecentErrorsAsync(hours, sources, null);

    /// <summary>
    /// Pulls the merged errors-and-warnings log from every available source
    /// for the last <paramref name="hours"/>, optionally narrowed to a single
    /// server via <paramref name="serverIdFilter"/>. Sources:
    ///
    ///   • Alert — <see cref="AlertInstance"/> rows, severity translated to
    ///     critical/warning; resolved and acknowledged alerts are marked as such.
    ///   • Deadlock — every <see cref="DeadlockHistory"/> row, since any
    ///     deadlock is worth seeing.
    ///   • Blocking — <see cref="BlockingHistory"/> rows that had a wait time
    ///     ≥ 10s, severity scaled by wait magnitude.
    ///   • Collection — dashboard-cache snapshots whose last collection failed,
    ///     so the operator can see collection failures without opening the
    ///     server detail.
    /// </summary>
    public async Task<List<RecentErrorRow>> GetRecentErrorsAsync(int hours, HashSet<string>? sources, string? serverIdFilter)
    {
        // The hours window covers alerts, deadlocks and blocking; collection failures come from
        // the cache and are not limited by it.
        var since = DateTime.UtcNow.AddHours(-hours);

        // ServerId on every alert / blocking / deadlock row identifies the server;
        // the server-name dictionary is kept solely for display.
        var servers = await _context.SqlServerInstances.ToListAsync();
        // Every server is loaded, disabled ones included, so their rows still get a display name;
        // an id with no match is shown as the id itself.
        var nameById = servers.ToDictionary(s => s.Id, s => s.Name);

        // A null set includes every source; otherwise matching follows the set's own comparer.
        bool IncludeSource(string src) => sources == null || sources.Contains(src);
        string ServerName(string id) => nameById.TryGetValue(id, out var n) ? n : id;

        var rows = new List<RecentErrorRow>();

        // ─── 1. Alerts ──────────────────────────────────────────────────────
        if (IncludeSource("Alert"))
        {
            // Limited to the 100 newest alerts before merging; the other two database sources are
            // limited to 50.
            var alerts = await _context.AlertInstances
                .Include(a => a.AlertRule)
                .Where(a => a.TriggeredAt >= since && (serverIdFilter == null || a.ServerId == serverIdFilter))
                .OrderByDescending(a => a.TriggeredAt)
                .Take(100)
                .ToListAsync();

            foreach (var a in alerts)
            {
                rows.Add(new RecentErrorRow
                {
                    When = a.TriggeredAt,
                    ServerId = a.ServerId,
                    ServerName = ServerName(a.ServerId),
                    Source = "Alert",
                    Severity = a.AlertRule?.Severity == AlertSeverity.Critical ? "critical" : "warning",
                    Title = a.AlertRule?.RuleName ?? "Alert",
                    Detail = $"value={a.ActualValue:F2}" + (a.ResolvedAt != null ? " (resolved)" : (a.AcknowledgedAt != null ? " (ack)" : "")),
                    DetailUrl = "/Settings/Alerts"
                });
            }
        }

        // ─── 2. Deadlocks ───────────────────────────────────────────────────
        if (IncludeSource("Deadlock"))
        {
            var deadlocks = await _context.DeadlockHistories
                .Where(d => d.Timestamp >= since && (serverIdFilter == null || d.ServerId == serverIdFilter))
                .OrderByDescending(d => d.Timestamp)
                .Take(50)
                .ToListAsync();

            foreach (var d in deadlocks)
            {
                rows.Add(new RecentErrorRow
                {
                    When = d.Timestamp,
                    ServerId = d.ServerId,
                    ServerName = ServerName(d.ServerId),
                    Source = "Deadlock",
                    Severity = "critical",
                    Title = $"Deadlock victim SPID {d.VictimSpid}",
                    Detail = string.IsNullOrEmpty(d.DatabaseNames) ? null : $"dbs: {d.DatabaseNames}",
                    DetailUrl = $"/blocking/deadlocks?SelectedServerId={d.ServerId}"
                });
            }
        }

        // ─── 3. Blocking events ≥ 10s ───────────────────────────────────────
        if (IncludeSource("Blocking"))
        {
            // Only blocking whose longest wait reached 10 seconds is listed; 60 seconds or more is
            // critical, so a 45-second block is a warning.
            double blockingMinSeconds = 10.0;
            var blocking = await _context.BlockingHistories
                .Where(b => b.Timestamp >= since
                          && b.MaxWaitTimeSeconds >= blockingMinSeconds
                          && (serverIdFilter == null || b.ServerId == serverIdFilter))
                .OrderByDescending(b => b.Timestamp)
                .Take(50)
                .ToListAsync();

            foreach (var b in blocking)
            {
                rows.Add(new RecentErrorRow
                {
                    When = b.Timestamp,
                    ServerId = b.ServerId,
                    ServerName = ServerName(b.ServerId),
                    Source = "Blocking",
                    Severity = b.MaxWaitTimeSeconds >= 60 ? "critical" : "warning",
                    Title = $"Blocking: {b.BlockedSessionCount} sessions, {b.MaxWaitTimeSeconds:F1}s",
                    Detail = string.IsNullOrEmpty(b.WaitType) ? null : b.WaitType,
                    DetailUrl = $"/blocking/history?SelectedServerId={b.ServerId}"
                });
            }
        }

        // ─── 4. Failed collections (dashboard cache) ────────────────────────
        if (IncludeSource("Collection"))
        {
            // The dashboard cache is ephemeral — we read its current state rather
            // than persisted history, and only report snapshots whose last
            // collection failed.
            foreach (var snap in _dashboardCache.GetAll())
            {
                // The server filter is applied by hand here because the cache is not queried
                // through the database.
                if (serverIdFilter != null && snap.ServerId != serverIdFilter) continue;
                // Snapshots without an error are skipped, so a server that recovers drops out of
                // this source once its next successful refresh replaces the snapshot.
                if (string.IsNullOrEmpty(snap.CollectionError)) continue;

                rows.Add(new RecentErrorRow
                {
                    When = snap.CollectedAt,
                    ServerId = snap.ServerId,
                    ServerName = snap.ServerName,
                    Source = "Collection",
                    Severity = "warning",
                    Title = "Collection failed",
                    Detail = snap.CollectionError,
                    DetailUrl = $"/servers/edit/{snap.ServerId}"
                });
            }
        }

        // The up to 250 gathered rows are merged by time, and only the 50 newest survive, so a
        // burst from one source can crowd out the others.
        return rows.OrderByDescending(r => r.When).Take(50).ToList();
    }
}
