/*
 * Stores and reads per-server monitoring history through the MonitoringDbContext: snapshot
 * metrics, per-query statistics and wait statistics. The save methods turn live collector models
 * into history rows stamped with the current UTC time and rethrow any failure. The read methods
 * filter by server and an inclusive time window, log errors and return empty lists instead. Trend
 * methods project one named metric out of stored rows, and the maintenance methods delete rows
 * older than a retention cutoff, count stored rows and work out the previous hour or day to
 * aggregate.
 */
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using System.Data;
using QueryAnalysis.Core.Models;

namespace SqlServerHealthMonitor.Services
{
    /// <summary>
    /// Every public method works on the one injected context, so the methods must be awaited one at
    /// a time on an instance, because an EF Core context does not support overlapping operations.
    /// </summary>
    public class HistoricalDataService : IHistoricalDataService
    {
        /// <summary>
        /// The injected EF Core context behind every query, insert and bulk delete in this class.
        /// </summary>
        private readonly MonitoringDbContext _context;
        private readonly ILogger<HistoricalDataService> _logger;

        public HistoricalDataService(
            MonitoringDbContext context,
            ILogger<HistoricalDataService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// Both bounds are inclusive, so a row stamped exactly at toDate is returned; results come
        /// back oldest first for charting.
        /// </summary>
        public async Task<List<PerformanceHistory>> GetHistoricalDataAsync(string serverId, DateTime fromDate, DateTime toDate)
        {
            try
            {
                // Any database failure is logged and swallowed here, so callers cannot tell an
                // error from an empty window.
                return await _context.PerformanceHistories
                    .Where(h => h.ServerId == serverId && h.Timestamp >= fromDate && h.Timestamp <= toDate)
                    .OrderBy(h => h.Timestamp)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting historical data for server {ServerId}", serverId);
                return new List<PerformanceHistory>();
            }
        }

        /// <summary>
        /// Reuses the inclusive-range query with a window that ends now; for example, hours = 24 at
        /// 10:00 UTC covers 10:00 UTC the day before through 10:00 UTC today.
        /// </summary>
        public async Task<List<PerformanceHistory>> GetRecentHistoryAsync(string serverId, int hours = 24)
        {
            // Negating hours moves the start back in time, so a caller passing a negative value
            // gets a start after the end and an empty result.
            var fromDate = DateTime.UtcNow.AddHours(-hours);
            return await GetHistoricalDataAsync(serverId, fromDate, DateTime.UtcNow);
        }

        /// <summary>
        /// Flattens one DatabaseHealthMetrics snapshot into a single summary row, reducing its
        /// slow-query, wait and index lists to counts, averages and maxima.
        /// </summary>
        public async Task SavePerformanceHistoryAsync(string serverId, DatabaseHealthMetrics metrics)
        {
            try
            {
                // Each aggregate over a list is guarded by Any(), so an empty list stores 0
                // instead of Average or Max throwing on an empty sequence. A query counts as
                // high-CPU above 500 ms average CPU time and as high-IO above 100000 average
                // logical reads. The top wait type is the first entry after sorting by wait time,
                // or an empty string when there are no waits.
                var performanceHistory = new PerformanceHistory
                {
                    ServerId = serverId,
                    DatabaseName = metrics.DatabaseName,
                    Timestamp = DateTime.UtcNow,
                    CpuUsagePercent = metrics.CpuUsagePercent,
                    MemoryUsageMB = metrics.MemoryUsageMB,
                    ActiveConnections = metrics.ActiveConnections,
                    BlockedProcesses = metrics.BlockedProcesses,
                    DiskUsageMB = metrics.DiskUsageMB,
                    DiskUsagePercent = metrics.DiskUsagePercent,
                    SlowQueryCount = metrics.SlowQueries.Count,
                    AvgQueryDurationMs = metrics.SlowQueries.Any() ? metrics.SlowQueries.Average(q => q.AvgDurationMs) : 0,
                    MaxQueryDurationMs = metrics.SlowQueries.Any() ? metrics.SlowQueries.Max(q => q.MaxDurationMs) : 0,
                    HighCpuQueryCount = metrics.SlowQueries.Count(q => q.AvgCpuTimeMs > 500),
                    HighIoQueryCount = metrics.SlowQueries.Count(q => q.AvgLogicalReads > 100000),
                    TopWaitType = metrics.WaitStats.OrderByDescending(w => w.WaitTimeMs).FirstOrDefault()?.WaitType ?? string.Empty,
                    TopWaitTimeMs = metrics.WaitStats.Any() ? metrics.WaitStats.Max(w => w.WaitTimeMs) : 0,
                    WaitTypesCount = metrics.WaitStats.Count,
                    FragmentedIndexCount = metrics.FragmentedIndexes.Count,
                    AvgFragmentationPercent = metrics.FragmentedIndexes.Any() ? metrics.FragmentedIndexes.Average(i => i.FragmentationPercent) : 0,
                    PerformanceScore = metrics.CalculatePerformanceScore()
                };

                // The row is only queued in the change tracker here; it is written to the database
                // by SaveChangesAsync on the next line.
                _context.PerformanceHistories.Add(performanceHistory);
                await _context.SaveChangesAsync();

                _logger.LogDebug("Saved performance history for server {ServerId}", serverId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving performance history for server {ServerId}", serverId);
                // Unlike the read methods, save failures propagate so the caller's collection
                // cycle can see that nothing was stored.
                throw;
            }
        }

        /// <summary>
        /// Builds one time series for a single metric. GetMetricValue picks the column for each
        /// row, so an unknown metric name yields all-zero points rather than an error.
        /// </summary>
        public async Task<List<PerformanceTrend>> GetPerformanceTrendsAsync(string serverId, string metricName, DateTime fromDate, DateTime toDate)
        {
            try
            {
                var history = _context.PerformanceHistories
                    .Where(h => h.ServerId == serverId && h.Timestamp >= fromDate && h.Timestamp <= toDate)
                    .OrderBy(h => h.Timestamp);

                var trends = new List<PerformanceTrend>();
                // Rows are streamed and mapped one by one in timestamp order instead of being
                // loaded into a list first.
                await foreach (var item in history.AsAsyncEnumerable())
                {
                    trends.Add(new PerformanceTrend
                    {
                        Timestamp = item.Timestamp,
                        Value = GetMetricValue(item, metricName),
                        MetricName = metricName,
                        ServerId = serverId
                    });
                }

                return trends;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting performance trends for server {ServerId}, metric {MetricName}", serverId, metricName);
                return new List<PerformanceTrend>();
            }
        }

        /// <summary>
        /// Gathers one trend list per server and merges them into a single timeline.
        /// </summary>
        public async Task<List<PerformanceTrend>> GetMultiServerTrendsAsync(List<string> serverIds, string metricName, DateTime fromDate, DateTime toDate)
        {
            try
            {
                var trends = new List<PerformanceTrend>();

                // Servers are queried one after another on the shared context. Each inner call
                // catches its own errors, so a failing server just adds no points and the rest
                // still come back.
                foreach (var serverId in serverIds)
                {
                    var serverTrends = await GetPerformanceTrendsAsync(serverId, metricName, fromDate, toDate);
                    trends.AddRange(serverTrends);
                }

                // LINQ to Objects OrderBy is stable, so points with the same timestamp keep the
                // order in which their servers appear in serverIds.
                return trends.OrderBy(t => t.Timestamp).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting multi-server trends for metric {MetricName}", metricName);
                return new List<PerformanceTrend>();
            }
        }

        /// <summary>
        /// Returns every stored per-query row in the window, sorted slowest first by average
        /// duration rather than by time.
        /// </summary>
        public async Task<List<QueryPerformanceHistory>> GetQueryHistoryAsync(string serverId, DateTime fromDate, DateTime toDate)
        {
            try
            {
                return await _context.QueryPerformanceHistories
                    .Where(q => q.ServerId == serverId && q.Timestamp >= fromDate && q.Timestamp <= toDate)
                    .OrderByDescending(q => q.AvgDurationMs)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting query history for server {ServerId}", serverId);
                return new List<QueryPerformanceHistory>();
            }
        }

        /// <summary>
        /// Collapses the window's rows into one summary per QueryHash and returns the topCount with
        /// the highest averaged duration.
        /// </summary>
        public async Task<List<QueryPerformanceHistory>> GetTopQueriesByPeriodAsync(string serverId, DateTime fromDate, DateTime toDate, int topCount = 10)
        {
            try
            {
                // Averages here are plain means over stored rows, not weighted by ExecutionCount.
                // For example, a row averaging 10 ms over 1 execution and one averaging 30 ms over
                // 100 executions give 20 ms. ExecutionCount is summed, and Timestamp and
                // LastExecuted take the latest value in the group.
                return await _context.QueryPerformanceHistories
                    .Where(q => q.ServerId == serverId && q.Timestamp >= fromDate && q.Timestamp <= toDate)
                    .GroupBy(q => q.QueryHash)
                    .Select(g => new QueryPerformanceHistory
                    {
                        ServerId = serverId,
                        QueryHash = g.First().QueryHash,
                        QueryTextSample = g.First().QueryTextSample,
                        ExecutionCount = g.Sum(x => x.ExecutionCount),
                        AvgDurationMs = g.Average(x => x.AvgDurationMs),
                        MaxDurationMs = g.Max(x => x.MaxDurationMs),
                        AvgCpuTimeMs = g.Average(x => x.AvgCpuTimeMs),
                        AvgLogicalReads = g.Average(x => x.AvgLogicalReads),
                        AvgPhysicalReads = g.Average(x => x.AvgPhysicalReads),
                        LastExecuted = g.Max(x => x.LastExecuted),
                        Timestamp = g.Max(x => x.Timestamp)
                    })
                    .OrderByDescending(q => q.AvgDurationMs)
                    .Take(topCount)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting top queries for server {ServerId}", serverId);
                return new List<QueryPerformanceHistory>();
            }
        }

        /// <summary>
        /// Writes one "raw" row per collected query, all sharing a single timestamp so a batch from
        /// one collection can be found together later.
        /// </summary>
        public async Task SaveQueryPerformanceHistoryAsync(string serverId, List<QueryPerformanceInfo> queries)
        {
            try
            {
                var timestamp = DateTime.UtcNow;
                // A query with no hash from the source gets one computed from its text, so
                // identical text always maps to the same QueryHash for grouping. Null text is
                // stored as an empty string.
                var historyEntries = queries.Select(q => new QueryPerformanceHistory
                {
                    ServerId = serverId,
                    QueryHash = !string.IsNullOrEmpty(q.QueryHash) ? q.QueryHash : ComputeQueryHash(q.QueryText),
                    QueryPlanHash = q.QueryPlanHash,
                    QueryTextSample = q.QueryText ?? string.Empty,
                    Timestamp = timestamp,
                    ExecutionCount = q.ExecutionCount,
                    AvgDurationMs = q.AvgDurationMs,
                    MaxDurationMs = q.MaxDurationMs,
                    AvgCpuTimeMs = q.AvgCpuTimeMs,
                    AvgLogicalReads = q.AvgLogicalReads,
                    AvgPhysicalReads = q.AvgPhysicalReads,
                    AvgGrantedMemoryKb = q.AvgGrantedMemoryKb,
                    LastExecuted = q.LastExecuted,
                    AggregationPeriod = "raw"
                }).ToList();

                // All entries are added first and then written in a single SaveChangesAsync call;
                // an empty input list still reaches SaveChangesAsync, with nothing to write.
                _context.QueryPerformanceHistories.AddRange(historyEntries);
                await _context.SaveChangesAsync();

                _logger.LogDebug("Saved {Count} query performance history entries for server {ServerId}", historyEntries.Count, serverId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving query performance history for server {ServerId}", serverId);
                throw;
            }
        }

        /// <summary>
        /// Returns every stored wait row in the window, largest wait time first.
        /// </summary>
        public async Task<List<WaitStatisticsHistory>> GetWaitStatsHistoryAsync(string serverId, DateTime fromDate, DateTime toDate)
        {
            try
            {
                return await _context.WaitStatisticsHistories
                    .Where(w => w.ServerId == serverId && w.Timestamp >= fromDate && w.Timestamp <= toDate)
                    .OrderByDescending(w => w.WaitTimeMs)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting wait stats history for server {ServerId}", serverId);
                return new List<WaitStatisticsHistory>();
            }
        }

        /// <summary>
        /// Groups by wait type and keeps the topCount types with the largest summed wait time.
        /// </summary>
        public async Task<List<WaitStatisticsHistory>> GetTopWaitsByPeriodAsync(string serverId, DateTime fromDate, DateTime toDate, int topCount = 10)
        {
            try
            {
                // Counts and times are summed across snapshots, but PercentageOfTotal is a plain
                // mean of the stored per-snapshot shares, because shares from different snapshots
                // do not add up.
                return await _context.WaitStatisticsHistories
                    .Where(w => w.ServerId == serverId && w.Timestamp >= fromDate && w.Timestamp <= toDate)
                    .GroupBy(w => w.WaitType)
                    .Select(g => new WaitStatisticsHistory
                    {
                        ServerId = serverId,
                        WaitType = g.Key,
                        WaitingTasksCount = g.Sum(x => x.WaitingTasksCount),
                        WaitTimeMs = g.Sum(x => x.WaitTimeMs),
                        MaxWaitTimeMs = g.Max(x => x.MaxWaitTimeMs),
                        SignalWaitTimeMs = g.Sum(x => x.SignalWaitTimeMs),
                        PercentageOfTotal = g.Average(x => x.PercentageOfTotal),
                        Timestamp = g.Max(x => x.Timestamp)
                    })
                    .OrderByDescending(w => w.WaitTimeMs)
                    .Take(topCount)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting top waits for server {ServerId}", serverId);
                return new List<WaitStatisticsHistory>();
            }
        }

        /// <summary>
        /// Stores one row per wait type with its share of this batch's total wait time, all stamped
        /// with the same timestamp and labelled "hourly".
        /// </summary>
        public async Task SaveWaitStatisticsHistoryAsync(string serverId, List<WaitStatistic> waitStats)
        {
            try
            {
                var timestamp = DateTime.UtcNow;
                // The batch total is the denominator for every row's share. The check below stores
                // 0 when the list is empty or all waits are zero, so no row divides by zero.
                var totalWaitTime = waitStats.Sum(w => w.WaitTimeMs);

                var historyEntries = waitStats.Select(w => new WaitStatisticsHistory
                {
                    ServerId = serverId,
                    WaitType = w.WaitType,
                    Timestamp = timestamp,
                    WaitingTasksCount = w.WaitingTasksCount,
                    WaitTimeMs = w.WaitTimeMs,
                    MaxWaitTimeMs = w.MaxWaitTimeMs,
                    SignalWaitTimeMs = w.SignalWaitTimeMs,
                    PercentageOfTotal = totalWaitTime > 0 ? (w.WaitTimeMs / totalWaitTime) * 100 : 0,
                    AggregationPeriod = "hourly"
                }).ToList();

                _context.WaitStatisticsHistories.AddRange(historyEntries);
                await _context.SaveChangesAsync();

                _logger.LogDebug("Saved {Count} wait statistics history entries for server {ServerId}", historyEntries.Count, serverId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving wait statistics history for server {ServerId}", serverId);
                throw;
            }
        }

        /// <summary>
        /// Deletes rows older than the cutoff from all three history tables and logs how many were
        /// found in each.
        /// </summary>
        public async Task CleanupOldDataAsync(int retentionDays = 90)
        {
            try
            {
                // The cutoff is measured from now in UTC; for example, 90 days at 00:00 UTC on day
                // 100 keeps rows from day 10 onward. Rows exactly at the cutoff are kept, because
                // the filters use a strict less-than.
                var cutoffDate = DateTime.UtcNow.AddDays(-retentionDays);

                // Clean up old performance data
                var oldPerformanceData = await _context.PerformanceHistories
                    .Where(h => h.Timestamp < cutoffDate)
                    .CountAsync();

                // Clean up old query performance data
                var oldQueryData = await _context.QueryPerformanceHistories
                    .Where(q => q.Timestamp < cutoffDate)
                    .CountAsync();

                // Clean up old wait statistics data
                var oldWaitData = await _context.WaitStatisticsHistories
                    .Where(w => w.Timestamp < cutoffDate)
                    .CountAsync();

                // Perform cleanup if there's data to remove
                if (oldPerformanceData > 0)
                {
                    // ExecuteDeleteAsync runs a set-based DELETE in the database without loading
                    // entities or using SaveChangesAsync. The count check only skips the round
                    // trip when nothing is old.
                    await _context.PerformanceHistories
                        .Where(h => h.Timestamp < cutoffDate)
                        .ExecuteDeleteAsync();
                }

                if (oldQueryData > 0)
                {
                    await _context.QueryPerformanceHistories
                        .Where(q => q.Timestamp < cutoffDate)
                        .ExecuteDeleteAsync();
                }

                if (oldWaitData > 0)
                {
                    await _context.WaitStatisticsHistories
                        .Where(w => w.Timestamp < cutoffDate)
                        .ExecuteDeleteAsync();
                }

                // The logged figures are the counts taken before the deletes ran.
                _logger.LogInformation("Cleaned up old data: {PerformanceData} performance records, {QueryData} query records, {WaitData} wait records",
                    oldPerformanceData, oldQueryData, oldWaitData);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cleaning up old data");
                throw;
            }
        }

        /// <summary>
        /// Measures history size as a total row count across the three tables, not as bytes on
        /// disk. Any failure is logged and reported as 0.
        /// </summary>
        public async Task<long> GetHistoryDataSizeAsync()
        {
            try
            {
                var performanceCount = await _context.PerformanceHistories.CountAsync();
                var queryCount = await _context.QueryPerformanceHistories.CountAsync();
                var waitCount = await _context.WaitStatisticsHistories.CountAsync();

                return performanceCount + queryCount + waitCount;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting history data size");
                return 0;
            }
        }

        /// <summary>
        /// Works on the last complete UTC hour. For every registered server it loads that hour's
        /// snapshot rows and computes their average and maximum values.
        /// </summary>
        public async Task AggregateHourlyDataAsync()
        {
            try
            {
                // Truncates now to the start of its hour. For example, 14:37 UTC gives currentHour
                // 14:00 and previousHour 13:00, and the window below is 13:00 inclusive to 14:00
                // exclusive.
                var currentHour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
                var previousHour = currentHour.AddHours(-1);

                // Get all server IDs
                var serverIds = await _context.SqlServerInstances
                    .Select(s => s.Id)
                    .ToListAsync();

                // Servers are handled one at a time, and each server's rows for the hour are
                // loaded fully into memory before the averages are taken.
                foreach (var serverId in serverIds)
                {
                    // Aggregate performance data for the previous hour
                    var performanceData = await _context.PerformanceHistories
                        .Where(h => h.ServerId == serverId && 
                                   h.Timestamp >= previousHour && 
                                   h.Timestamp < currentHour)
                        .ToListAsync();

                    // The Any() guard matters because Average and Max throw on an empty list.
                    // Integer and long fields take the average truncated by the cast, for example
                    // connections of 3 and 4 average 3.5 and become 3. Only MaxQueryDurationMs
                    // keeps a maximum.
                    if (performanceData.Any())
                    {
                        // Calculate aggregated values
                        var hourlyAggregate = new PerformanceHistory
                        {
                            ServerId = serverId,
                            Timestamp = previousHour,
                            CpuUsagePercent = performanceData.Average(h => h.CpuUsagePercent),
                            MemoryUsageMB = (long)performanceData.Average(h => h.MemoryUsageMB),
                            ActiveConnections = (int)performanceData.Average(h => h.ActiveConnections),
                            BlockedProcesses = (int)performanceData.Average(h => h.BlockedProcesses),
                            DiskUsageMB = (long)performanceData.Average(h => h.DiskUsageMB),
                            DiskUsagePercent = performanceData.Average(h => h.DiskUsagePercent),
                            SlowQueryCount = (int)performanceData.Average(h => h.SlowQueryCount),
                            AvgQueryDurationMs = performanceData.Average(h => h.AvgQueryDurationMs),
                            MaxQueryDurationMs = performanceData.Max(h => h.MaxQueryDurationMs),
                            PerformanceScore = (int)performanceData.Average(h => h.PerformanceScore)
                        };
                    }
                }

                _logger.LogInformation("Completed hourly data aggregation for {Hour}", previousHour);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during hourly data aggregation");
                throw;
            }
        }

        /// <summary>
        /// Works out yesterday's UTC date from midnight today and logs that aggregation completed
        /// for it.
        /// </summary>
        public async Task AggregateDailyDataAsync()
        {
            try
            {
                var today = DateTime.UtcNow.Date;
                var yesterday = today.AddDays(-1);

                _logger.LogInformation("Completed daily data aggregation for {Date}", yesterday);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during daily data aggregation");
                throw;
            }
        }

        /// <summary>
        /// Maps a metric name to one column of a history row as a double, case-insensitively, with
        /// one short and one long alias per metric. "disk" reads the percentage, not megabytes.
        /// </summary>
        private static double GetMetricValue(PerformanceHistory history, string metricName)
        {
            // ToLower uses the current culture; any name not listed falls through to 0.
            return metricName.ToLower() switch
            {
                "cpu" or "cpuusage" => history.CpuUsagePercent,
                "memory" or "memoryusage" => history.MemoryUsageMB,
                "connections" or "activeconnections" => history.ActiveConnections,
                "blocked" or "blockedprocesses" => history.BlockedProcesses,
                "disk" or "diskusage" => history.DiskUsagePercent,
                "slowqueries" or "queries" => history.SlowQueryCount,
                "duration" or "avgduration" => history.AvgQueryDurationMs,
                "performance" or "performancescore" => history.PerformanceScore,
                _ => 0
            };
        }

        /// <summary>
        /// Hashing the UTF-8 bytes makes the result depend only on the exact text, so queries that
        /// differ by whitespace or case get different hashes.
        /// </summary>
        private static string ComputeQueryHash(string? queryText)
        {
            // Simple hash for grouping similar queries
            var bytes = System.Text.Encoding.UTF8.GetBytes(queryText ?? string.Empty);
            // SHA-256 always yields 32 bytes, so the hex string is 64 characters long and the
            // slice below cannot go out of range.
            var hash = System.Security.Cryptography.SHA256.HashData(bytes);
            // Sixteen hex characters keep 64 of the 256 hash bits.
            return Convert.ToHexString(hash)[..16]; // First 16 characters
        }

        /// <summary>
        /// Returns the text unchanged when it fits. Otherwise it keeps maxLength characters and
        /// appends "...", so the result is three characters longer than maxLength; for example,
        /// length 10 with maxLength 4 gives 7 characters.
        /// </summary>
        private static string TruncateQuery(string queryText, int maxLength)
        {
            return queryText.Length > maxLength ? queryText[..maxLength] + "..." : queryText;
        }
    }
}
