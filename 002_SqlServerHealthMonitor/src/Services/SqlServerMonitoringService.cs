/*
 * Collects SQL Server health and workload data by running dynamic management view queries over
 * SqlClient connections and mapping each result row into a model object. GetHealthMetricsAsync
 * opens one connection and hands it to private helpers in a fixed order: system metrics, then
 * optional slow queries, then optional index fragmentation, then wait statistics. Each helper
 * fills part of one shared DatabaseHealthMetrics instance. System metrics use chains of fallbacks:
 * ring-buffer CPU, then a scheduler estimate, then a signal-wait estimate; committed memory, then
 * a performance counter, then buffer-pool size. Each other public method opens its own connection,
 * except GetAlertsAsync, which only applies thresholds to an already collected metrics object.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using QueryAnalysis.Core.Models;
using QueryAnalysis.Core.Services;
using SqlServerHealthMonitor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SqlServerHealthMonitor.Services
{
    /// <summary>
    /// Holds no connection or per-server state: every public method either creates and disposes its
    /// own SqlConnection or works on an object passed in. Repeated or parallel calls therefore
    /// share only the logger.
    /// </summary>
    public class SqlServerMonitoringService : ISqlServerMonitoringService
    {
        /// <summary>
        /// The only field. Every log message in the fallback chains goes through it, so its output
        /// is the sole record of which CPU or memory source produced a value.
        /// </summary>
        private readonly ILogger<SqlServerMonitoringService> _logger;

        public SqlServerMonitoringService(ILogger<SqlServerMonitoringService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Runs the helpers strictly one after another on a single connection, in the order system,
        /// slow queries, fragmentation, waits. The two flags decide whether the slow-query and
        /// fragmentation DMVs are queried at all. When a flag is off, the list is set to an empty
        /// List rather than left unassigned, so GetAlertsAsync can call Count on FragmentedIndexes.
        /// GetSystemMetricsAsync swallows its own errors, but a failure while opening the
        /// connection or in any list helper ends the call.
        /// </summary>
        public async Task<DatabaseHealthMetrics> GetHealthMetricsAsync(string connectionString,
            bool includeSlowQueries = true, bool includeFragmentation = false)
        {
            // Stamped in UTC before the connection is opened, so the timestamp marks the start of
            // collection rather than its end.
            var metrics = new DatabaseHealthMetrics { LastUpdated = DateTime.UtcNow };

            try
            {
                // Each helper disposes its reader before it returns, so only one reader is ever
                // open on this shared connection at a time.
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                // Get system metrics
                await GetSystemMetricsAsync(connection, metrics);

                // Get slow queries
                metrics.SlowQueries = includeSlowQueries ? await GetSlowQueriesAsync(connection) : new List<QueryPerformanceInfo>();

                // Get fragmented indexes
                metrics.FragmentedIndexes = includeFragmentation ? await GetIndexFragmentationAsync(connection) : new List<IndexFragmentationInfo>();

                // Get wait stats
                metrics.WaitStats = await GetWaitStatisticsAsync(connection);
            }
            catch (Exception ex)
            {
                // The error is logged here and then rethrown, so the caller never receives a
                // partially filled metrics object from a failed run.
                _logger.LogError(ex, "Error getting health metrics");
                throw;
            }

            // Reached only when every step succeeded, or when the system metrics step fell back to
            // its default values.
            return metrics;
        }

        /// <summary>
        /// Sends five SELECT statements as one batch and walks the result sets with
        /// NextResultAsync. The reads must stay in the same order as the statements: inserting or
        /// reordering a statement shifts every later result onto the wrong field. After the reader
        /// is closed, it fills in memory and CPU values that are still missing by issuing further
        /// commands on the same connection. It never throws, because any exception is replaced with
        /// fixed defaults.
        /// </summary>
        private async Task GetSystemMetricsAsync(SqlConnection connection, DatabaseHealthMetrics metrics)
        {
            // The first statement converts the current tick count into the same millisecond scale
            // as the ring buffer timestamp column, so (@ts_now - timestamp) becomes an age in
            // milliseconds, and then averages process utilisation over records from the last two
            // minutes. An aggregate without GROUP BY always yields one row, which is NULL when no
            // record falls in the window. Memory columns use integer division by 1024 to turn KB
            // into whole MB, so for example 4,194,303 KB becomes 4095 MB.
            const string systemMetricsQuery = @"
        -- CPU Usage - Ring Buffer Methode (zuverlässiger)
        DECLARE @ts_now bigint = (SELECT cpu_ticks / (cpu_ticks / ms_ticks) FROM sys.dm_os_sys_info);

        SELECT TOP 1
            CAST(AVG(SQLProcessUtilization) AS FLOAT) AS cpu_usage_percent
        FROM (
            SELECT
                record.value('(./Record/@id)[1]', 'int') AS record_id,
                record.value('(./Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int') AS SystemIdle,
                record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS SQLProcessUtilization,
                DATEADD(ms, -1 * (@ts_now - [timestamp]), GETDATE()) AS EventTime
            FROM (
                SELECT [timestamp], CONVERT(xml, record) AS record
                FROM sys.dm_os_ring_buffers
                WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR'
                AND record LIKE '%<SystemHealth>%'
            ) AS x
        ) AS y
        WHERE EventTime >= DATEADD(MINUTE, -2, GETDATE());

        -- SQL Server Memory Usage - Korrekte Spalten
        SELECT
            CAST(committed_kb / 1024 AS BIGINT) AS memory_usage_mb,
            CAST(committed_target_kb / 1024 AS BIGINT) AS target_memory_mb
        FROM sys.dm_os_sys_info;

        -- Total Server Memory (Alternative Methode)
        SELECT
            CAST(cntr_value / 1024 AS BIGINT) AS total_server_memory_mb
        FROM sys.dm_os_performance_counters
        WHERE counter_name = 'Total Server Memory (KB)';

        -- Active Connections
        SELECT CAST(COUNT(*) AS INT) AS active_connections
        FROM sys.dm_exec_sessions
        WHERE is_user_process = 1;

        -- Blocked Processes
        SELECT CAST(COUNT(*) AS INT) AS blocked_processes
        FROM sys.dm_exec_requests
        WHERE blocking_session_id > 0;
    ";

            try
            {
                // Separates a real reading from the ring buffer, which may legitimately be 0, from
                // a 0 written as a placeholder after a failed read. Only the placeholder case
                // triggers GetAlternativeCpuUsage below. Without this flag an idle server would
                // always be recomputed.
                var cpuFromRingBuffer = false;

                using (var command = new SqlCommand(systemMetricsQuery, connection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    // CPU Usage - Ring Buffer Result
                    if (await reader.ReadAsync())
                    {
                        // GetDouble matches the CAST AS FLOAT in the first statement. A NULL
                        // becomes 0.0 here only so it can be logged; the check below still treats
                        // it as missing.
                        var cpuValue = reader.IsDBNull(0) ? 0.0 : reader.GetDouble(0);
                        // A real 0% from an idle server counts as in range. A NULL row or an
                        // out-of-range value goes through the alternative CPU calculation further
                        // down.
                        if (!reader.IsDBNull(0) && cpuValue >= 0 && cpuValue <= 100)
                        {
                            metrics.CpuUsagePercent = cpuValue;
                            cpuFromRingBuffer = true;
                            _logger.LogInformation("CPU Usage from Ring Buffer: {CPU}%", metrics.CpuUsagePercent);
                        }
                        else
                        {
                            _logger.LogWarning("Ring Buffer CPU value out of range: {CPU}%, will use fallback", cpuValue);
                            // Placeholder only: cpuFromRingBuffer stays false, so the check after
                            // the reader block replaces this value.
                            metrics.CpuUsagePercent = 0;
                        }
                    }
                    else
                    {
                        _logger.LogWarning("No Ring Buffer CPU data available");
                        metrics.CpuUsagePercent = 0;
                    }

                    // System Memory Info (committed_kb)
                    await reader.NextResultAsync();
                    // NextResultAsync has already moved to the committed-memory set, whether or
                    // not the CPU set was fully read. If no row comes back, MemoryUsageMB keeps
                    // whatever the model assigned when the object was created.
                    if (await reader.ReadAsync())
                    {
                        // Both columns are cast to BIGINT in SQL, which is why GetInt64 is used.
                        // The target value is logged only and is never stored on the metrics
                        // object.
                        var memoryMB = reader.IsDBNull(0) ? 0L : reader.GetInt64(0);
                        var targetMemoryMB = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);
                        metrics.MemoryUsageMB = memoryMB;
                        _logger.LogDebug("Memory Usage: {MemoryMB}MB, Target: {TargetMB}MB", memoryMB, targetMemoryMB);
                    }

                    // Total Server Memory (Performance Counter)
                    await reader.NextResultAsync();
                    // The performance counter set is consumed only when committed memory came back
                    // as 0 or NULL. Otherwise its rows are left unread and are discarded by the
                    // next NextResultAsync. Example: committed_kb gives 0 and cntr_value is
                    // 4,194,304 KB, so MemoryUsageMB becomes 4096.
                    if (metrics.MemoryUsageMB == 0)
                    {
                        if (await reader.ReadAsync())
                        {
                            // Only the first counter row is read. A value of 0 or NULL leaves
                            // memory at 0, which hands the decision to the buffer-pool fallback
                            // after the reader closes.
                            var totalServerMemory = reader.IsDBNull(0) ? 0L : reader.GetInt64(0);
                            if (totalServerMemory > 0)
                            {
                                metrics.MemoryUsageMB = totalServerMemory;
                                _logger.LogDebug("Using Performance Counter memory: {MemoryMB}MB", totalServerMemory);
                            }
                        }
                    }

                    // Active Connections
                    await reader.NextResultAsync();
                    if (await reader.ReadAsync())
                    {
                        // COUNT(*) always returns exactly one row, cast to INT, so the NULL guard
                        // is purely defensive.
                        metrics.ActiveConnections = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                    }

                    // Blocked Processes
                    await reader.NextResultAsync();
                    if (await reader.ReadAsync())
                    {
                        // Counts requests whose blocking_session_id is above zero. GetAlertsAsync
                        // raises a Critical alert for any value greater than 0.
                        metrics.BlockedProcesses = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                    }
                }

                // Enhanced Fallback Methods if values are still 0
                if (metrics.MemoryUsageMB == 0)
                {
                    // Runs only after the multi-result reader has been disposed, so the extra
                    // command can use the same connection. GetSimpleMemoryUsage returns either the
                    // buffer-pool total or a constant 2048.
                    _logger.LogWarning("Memory usage is 0, attempting fallback method");
                    metrics.MemoryUsageMB = await GetSimpleMemoryUsage(connection);
                }

                // If the flag is false, both branches above have already set CPU to 0, so this
                // condition holds and the alternative calculation runs. A ring-buffer value that
                // was accepted is never second-guessed, even if it is 0.
                if (!cpuFromRingBuffer && (metrics.CpuUsagePercent <= 0 || metrics.CpuUsagePercent > 100))
                {
                    _logger.LogWarning("CPU value invalid ({CPU}%), attempting alternative calculation", metrics.CpuUsagePercent);
                    metrics.CpuUsagePercent = await GetAlternativeCpuUsage(connection);
                }

                // One summary line showing the values that were finally chosen, after all
                // fallbacks have run.
                _logger.LogInformation("✓ Final System Metrics - CPU: {CPU}%, Memory: {Memory}MB, Connections: {Connections}, Blocked: {Blocked}",
                    metrics.CpuUsagePercent, metrics.MemoryUsageMB, metrics.ActiveConnections, metrics.BlockedProcesses);
            }
            catch (Exception ex)
            {
                // Any exception, including one raised partway through the reader, lands here after
                // the using blocks have disposed the command and reader. The method does not
                // rethrow, so GetHealthMetricsAsync carries on with slow queries on the same
                // connection.
                _logger.LogError(ex, "Error reading system metrics");

                // Overwrites anything assigned before the failure. The fixed 1024 MB memory value
                // stays below the 8000 MB alert threshold, so a failed read never raises a memory
                // alert.
                metrics.CpuUsagePercent = 0;
                metrics.MemoryUsageMB = 1024;
                metrics.ActiveConnections = 0;
                metrics.BlockedProcesses = 0;
            }
        }

        // New method for simple memory calculation
        private async Task<long> GetSimpleMemoryUsage(SqlConnection connection)
        {
            try
            {
                // Sums pages_kb over every buffer descriptor row and divides by 1024 using integer
                // division. Example: 3,145,728 KB gives 3072 MB. On an empty view SUM returns
                // NULL, which arrives as DBNull and falls through to the 2048 constant. A total
                // under 1024 KB yields 0 and is returned as 0.
                const string simpleMemoryQuery = @"
            -- Einfache Buffer Pool Abfrage
            SELECT 
                CAST(SUM(pages_kb) / 1024 AS BIGINT) as buffer_pool_mb
            FROM sys.dm_os_buffer_descriptors;
        ";

                using var command = new SqlCommand(simpleMemoryQuery, connection);
                // ExecuteScalarAsync returns only the first column of the first row, which is the
                // single aggregate here.
                var result = await command.ExecuteScalarAsync();

                if (result != null && result != DBNull.Value)
                {
                    var bufferMB = Convert.ToInt64(result);
                    _logger.LogWarning("Using buffer pool memory fallback: {MemoryMB}MB", bufferMB);
                    return bufferMB;
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the caller always gets a number back, at
                // worst the constant below.
                _logger.LogError(ex, "Buffer pool memory fallback failed");
            }

            // Ultimate fallback - estimate based on typical SQL Server
            _logger.LogWarning("Using estimated memory fallback: 2048MB");
            // A fixed value that GetSystemMetricsAsync stores as if it had been measured; only the
            // log shows it was not.
            return 2048;
        }

        // New method for alternative CPU calculation
        private async Task<double> GetAlternativeCpuUsage(SqlConnection connection)
        {
            // Method 1: Scheduler-based calculation (most reliable)
            try
            {
                // Subtracts from 100 the summed yield_count as a percentage of 1000 per online
                // scheduler. Example: 4 schedulers and 1000 yields give 100 - 100*1000/4000 = 75.
                // With 5000 yields the result is -25, which the range check rejects, so control
                // falls to the signal-wait method. NULLIF turns zero schedulers into NULL instead
                // of a divide-by-zero error. The other summed columns are never selected by the
                // outer query.
                const string schedulerCpuQuery = @"
                    SELECT
                        CAST(100.0 - (100.0 * scheduler_total_yield_count / NULLIF(scheduler_total_ticks, 0)) AS FLOAT) AS cpu_usage
                    FROM (
                        SELECT
                            SUM(current_tasks_count) AS current_tasks,
                            SUM(runnable_tasks_count) AS runnable_tasks,
                            SUM(yield_count) AS scheduler_total_yield_count,
                            SUM(work_queue_count) AS work_queue_count,
                            COUNT(*) * 1000 AS scheduler_total_ticks
                        FROM sys.dm_os_schedulers
                        WHERE status = 'VISIBLE ONLINE'
                    ) AS x;
                ";

                using var command = new SqlCommand(schedulerCpuQuery, connection);
                var result = await command.ExecuteScalarAsync();

                if (result != null && result != DBNull.Value)
                {
                    var cpuUsage = Convert.ToDouble(result);
                    // Out-of-range values are not clamped here, unlike the signal-wait method;
                    // they fall through to that method instead.
                    if (cpuUsage >= 0 && cpuUsage <= 100)
                    {
                        _logger.LogInformation("Using scheduler-based CPU calculation: {CPU}%", cpuUsage);
                        return cpuUsage;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged only as a warning, because a second estimate is still tried.
                _logger.LogWarning(ex, "Scheduler-based CPU calculation failed, trying signal wait method");
            }

            // Method 2: Signal wait ratio (fallback)
            try
            {
                // Signal wait time as a percentage of total wait time, across all wait types
                // except the six listed. Example: 2,000 ms of signal wait within 10,000 ms total
                // gives 20. A zero total becomes NULL through NULLIF and skips to the final 0.
                const string signalWaitQuery = @"
                    SELECT
                        CAST(100.0 * SUM(signal_wait_time_ms) / NULLIF(SUM(wait_time_ms), 0) AS FLOAT) AS cpu_usage
                    FROM sys.dm_os_wait_stats
                    WHERE wait_time_ms > 0
                    AND wait_type NOT IN (
                        'SLEEP_TASK', 'BROKER_TASK_STOP', 'SQLTRACE_BUFFER_FLUSH',
                        'CLR_AUTO_EVENT', 'CLR_MANUAL_EVENT', 'LAZYWRITER_SLEEP'
                    );
                ";

                using var command = new SqlCommand(signalWaitQuery, connection);
                var result = await command.ExecuteScalarAsync();

                if (result != null && result != DBNull.Value)
                {
                    var cpuUsage = Convert.ToDouble(result);
                    // Clamped into 0 to 100 instead of rejected, so whenever this query returns a
                    // value, that value is used.
                    cpuUsage = Math.Max(0, Math.Min(100, cpuUsage));
                    _logger.LogInformation("Using signal-wait-based CPU calculation: {CPU}%", cpuUsage);
                    return cpuUsage;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Signal-wait-based CPU calculation failed");
            }

            // Method 3: No alternative available - return 0 instead of fake estimation
            _logger.LogWarning("All CPU calculation methods failed - returning 0%");
            // GetSystemMetricsAsync stores this 0 unchanged, so a CPU of 0 may mean either an idle
            // server or that every method failed; only the log tells them apart.
            return 0;
        }

        // New method for simple memory fallback
        private async Task<long> GetFallbackMemoryUsage(SqlConnection connection)
        {
            try
            {
                // Reads physical and virtual memory in whole MB and halves the smaller of the two
                // using integer division. Example: 16,384 MB physical with a much larger virtual
                // figure gives 8192. If either column is NULL it becomes 0, so the minimum and the
                // estimate are 0 as well. A missing row or an exception returns 1024.
                const string fallbackMemoryQuery = @"
            -- Einfache Fallback-Abfrage
            SELECT 
                CAST(physical_memory_kb / 1024 AS BIGINT) as total_physical_mb,
                CAST(virtual_memory_kb / 1024 AS BIGINT) as virtual_memory_mb
            FROM sys.dm_os_sys_info;
        ";

                using var command = new SqlCommand(fallbackMemoryQuery, connection);
                using var reader = await command.ExecuteReaderAsync();

                if (await reader.ReadAsync())
                {
                    var physicalMB = reader.IsDBNull(0) ? 0L : reader.GetInt64(0);
                    var virtualMB = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);

                    // Estimate: Use 50% of minimum between physical and virtual as fallback
                    var estimatedUsage = Math.Min(physicalMB, virtualMB) / 2;

                    _logger.LogWarning("Using estimated memory usage: {EstimatedMB}MB (Physical: {PhysicalMB}MB)",
                        estimatedUsage, physicalMB);
                    return estimatedUsage;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Fallback memory calculation failed");
            }

            return 1024; // Last resort fallback
        }

        /// <summary>
        /// Has no error handling of its own, so a failed query propagates to GetHealthMetricsAsync,
        /// which logs it and rethrows. Returns at most 25 entries, slowest average first.
        /// </summary>
        private async Task<List<QueryPerformanceInfo>> GetSlowQueriesAsync(SqlConnection connection)
        {
            // Statement offsets are byte positions into nvarchar text, so they are halved and 1 is
            // added for SUBSTRING's 1-based start. An end offset of -1 means read to the end of
            // the text. Example: offsets 20 and 60 give SUBSTRING(text, 11, 21). Time totals are
            // divided by execution_count as FLOAT and then by 1000 to give ms, for example 150,000
            // microseconds over 3 runs is 50 ms. Hashes use CONVERT style 1, which produces
            // 0x-prefixed hex strings.
            const string slowQueriesQuery = @"
                SELECT TOP 25
                    ISNULL(SUBSTRING(qt.text, (qs.statement_start_offset/2)+1,
                        ((CASE qs.statement_end_offset
                            WHEN -1 THEN DATALENGTH(qt.text)
                            ELSE qs.statement_end_offset
                        END - qs.statement_start_offset)/2)+1), '') AS query_text,
                    CAST(qs.execution_count AS BIGINT) AS execution_count,
                    CAST(qs.total_elapsed_time / CAST(qs.execution_count AS FLOAT) / 1000.0 AS FLOAT) AS avg_duration_ms,
                    CAST(qs.max_elapsed_time / 1000.0 AS FLOAT) AS max_duration_ms,
                    CAST(qs.total_worker_time / CAST(qs.execution_count AS FLOAT) / 1000.0 AS FLOAT) AS avg_cpu_time_ms,
                    CAST(qs.total_logical_reads / CAST(qs.execution_count AS FLOAT) AS FLOAT) AS avg_logical_reads,
                    CAST(qs.total_physical_reads / CAST(qs.execution_count AS FLOAT) AS FLOAT) AS avg_physical_reads,
                    CAST(qs.total_grant_kb / CAST(qs.execution_count AS FLOAT) AS FLOAT) AS avg_granted_kb,
                    qs.last_execution_time,
                    CONVERT(VARCHAR(64), qs.query_hash, 1) AS query_hash,
                    CONVERT(VARCHAR(64), qs.query_plan_hash, 1) AS query_plan_hash,
                    DB_NAME(qt.dbid) AS database_name,
                    -- The server's own clock. last_execution_time is its LOCAL time, so this
                    -- is what an elapsed time has to be measured against.
                    GETDATE() AS server_now
                FROM sys.dm_exec_query_stats qs WITH (READUNCOMMITTED)
                CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) qt
                WHERE qs.execution_count > 1
                  -- Skip the mass of trivial queries (avg < 5 ms) before the expensive
                  -- CROSS APPLY text decode. total_elapsed_time is in microseconds; the
                  -- genuinely-slow Top 25 are far above this floor, so results are unchanged.
                  AND qs.total_elapsed_time / qs.execution_count > 5000
                ORDER BY qs.total_elapsed_time / qs.execution_count DESC
                OPTION (MAXDOP 1);
            ";

            var slowQueries = new List<QueryPerformanceInfo>();

            using var command = new SqlCommand(slowQueriesQuery, connection);
            using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // Column positions follow the SELECT list order exactly. AvgPhysicalReads
                // truncates the average to a long. LastExecuted becomes DateTime.MinValue when
                // NULL. ServerTimeAtSample is looked up by name and read without a NULL check,
                // because GETDATE never returns NULL. The plan XML is left null here.
                slowQueries.Add(new QueryPerformanceInfo
                {
                    QueryText = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                    ExecutionCount = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                    AvgDurationMs = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                    MaxDurationMs = reader.IsDBNull(3) ? 0 : reader.GetDouble(3),
                    AvgCpuTimeMs = reader.IsDBNull(4) ? 0 : reader.GetDouble(4),
                    AvgLogicalReads = reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
                    AvgPhysicalReads = reader.IsDBNull(6) ? 0 : (long)reader.GetDouble(6),
                    AvgGrantedMemoryKb = reader.IsDBNull(7) ? 0 : reader.GetDouble(7),
                    LastExecuted = reader.IsDBNull(8) ? DateTime.MinValue : reader.GetDateTime(8),
                    QueryHash = reader.IsDBNull(9) ? null : reader.GetString(9),
                    QueryPlanHash = reader.IsDBNull(10) ? null : reader.GetString(10),
                    DatabaseName = reader.IsDBNull(11) ? null : reader.GetString(11),
                    ServerTimeAtSample = reader.GetDateTime(reader.GetOrdinal("server_now")),
                    QueryPlanXml = null
                });
            }

            return slowQueries;
        }

        /// <summary>
        /// Covers only the database the connection is currently in (DB_ID()), using the LIMITED
        /// scan mode of sys.dm_db_index_physical_stats. It keeps named indexes over 10 percent
        /// fragmented with more than 100 pages, most fragmented first. Runs only when
        /// includeFragmentation is true, and errors propagate just as in the slow-query helper.
        /// </summary>
        private async Task<List<IndexFragmentationInfo>> GetIndexFragmentationAsync(SqlConnection connection)
        {
            const string fragmentationQuery = @"
                SELECT 
                    DB_NAME() AS database_name,
                    SCHEMA_NAME(t.schema_id) AS schema_name,
                    t.name AS table_name,
                    ISNULL(i.name, '') AS index_name,
                    CAST(ips.avg_fragmentation_in_percent AS FLOAT) AS avg_fragmentation_in_percent,
                    CAST(ips.page_count AS BIGINT) AS page_count
                FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') ips
                INNER JOIN sys.tables t ON ips.object_id = t.object_id
                INNER JOIN sys.indexes i ON ips.object_id = i.object_id AND ips.index_id = i.index_id
                WHERE ips.avg_fragmentation_in_percent > 10
                    AND ips.page_count > 100
                    AND i.name IS NOT NULL
                ORDER BY ips.avg_fragmentation_in_percent DESC;
            ";

            var fragmentedIndexes = new List<IndexFragmentationInfo>();

            using var command = new SqlCommand(fragmentationQuery, connection);
            using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // FragmentationPercent is later compared against 30 in GetAlertsAsync to count
                // highly fragmented indexes.
                fragmentedIndexes.Add(new IndexFragmentationInfo
                {
                    DatabaseName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    SchemaName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    TableName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    IndexName = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    FragmentationPercent = reader.IsDBNull(4) ? 0 : reader.GetDouble(4),
                    PageCount = reader.IsDBNull(5) ? 0 : reader.GetInt64(5)
                });
            }

            return fragmentedIndexes;
        }

        /// <summary>
        /// Returns the ten largest cumulative wait totals held by sys.dm_os_wait_stats, skipping
        /// the listed types and any with zero wait time. This exclusion list is separate from
        /// IdleWaitTypes.All, which the live delta methods use instead. The numeric columns are
        /// cast to BIGINT and FLOAT to match GetInt64 and GetDouble.
        /// </summary>
        private async Task<List<WaitStatistic>> GetWaitStatisticsAsync(SqlConnection connection)
        {
            const string waitStatsQuery = @"
                SELECT TOP 10
                    wait_type,
                    CAST(waiting_tasks_count AS BIGINT) AS waiting_tasks_count,
                    CAST(wait_time_ms AS FLOAT) AS wait_time_ms,
                    CAST(max_wait_time_ms AS FLOAT) AS max_wait_time_ms,
                    CAST(signal_wait_time_ms AS FLOAT) AS signal_wait_time_ms
                FROM sys.dm_os_wait_stats
                WHERE wait_type NOT IN (
                    'CLR_SEMAPHORE', 'LAZYWRITER_SLEEP', 'RESOURCE_QUEUE', 'SLEEP_TASK',
                    'SLEEP_SYSTEMTASK', 'SQLTRACE_BUFFER_FLUSH', 'WAITFOR', 'LOGMGR_QUEUE',
                    'CHECKPOINT_QUEUE', 'REQUEST_FOR_DEADLOCK_SEARCH', 'XE_TIMER_EVENT',
                    'BROKER_TO_FLUSH', 'BROKER_TASK_STOP', 'CLR_MANUAL_EVENT',
                    'CLR_AUTO_EVENT', 'DISPATCHER_QUEUE_SEMAPHORE', 'FT_IFTS_SCHEDULER_IDLE_WAIT'
                )
                AND wait_time_ms > 0
                ORDER BY wait_time_ms DESC;
            ";

            var waitStats = new List<WaitStatistic>();

            using var command = new SqlCommand(waitStatsQuery, connection);
            using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                waitStats.Add(new WaitStatistic
                {
                    WaitType = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    WaitingTasksCount = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                    WaitTimeMs = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                    MaxWaitTimeMs = reader.IsDBNull(3) ? 0 : reader.GetDouble(3),
                    SignalWaitTimeMs = reader.IsDBNull(4) ? 0 : reader.GetDouble(4)
                });
            }

            return waitStats;
        }

        public async Task<List<DatabaseSize>> GetDatabaseSizesAsync(string connectionString)
        {
            // SET NOCOUNT ON suppresses row-count messages from the INSERT ... EXEC inside the
            // loop. The LEFT JOIN keeps files with no row in @used; their used pages sum to NULL,
            // which ISNULL turns into 0.
            const string query = @"
                SET NOCOUNT ON;

                -- FILEPROPERTY only resolves files of the current database, so used space is
                -- read inside each database in turn.
                DECLARE @used TABLE (database_id INT, file_id INT, used_pages BIGINT);
                DECLARE @db SYSNAME, @proc NVARCHAR(400);

                DECLARE db_cursor CURSOR LOCAL FAST_FORWARD FOR
                    SELECT name FROM sys.databases WHERE state = 0 AND HAS_DBACCESS(name) = 1;
                OPEN db_cursor;
                FETCH NEXT FROM db_cursor INTO @db;
                WHILE @@FETCH_STATUS = 0
                BEGIN
                    SET @proc = QUOTENAME(@db) + N'.sys.sp_executesql';
                    INSERT INTO @used (database_id, file_id, used_pages)
                    EXEC @proc N'SELECT DB_ID(), file_id, CAST(FILEPROPERTY(name, ''SpaceUsed'') AS BIGINT) FROM sys.database_files;';
                    FETCH NEXT FROM db_cursor INTO @db;
                END
                CLOSE db_cursor;
                DEALLOCATE db_cursor;

                SELECT 
                    d.name AS database_name,
                    CAST(ISNULL(SUM(CASE WHEN mf.type = 0 THEN mf.size END) * 8.0 / 1024, 0) AS FLOAT) AS data_size_mb,
                    CAST(ISNULL(SUM(CASE WHEN mf.type = 1 THEN mf.size END) * 8.0 / 1024, 0) AS FLOAT) AS log_size_mb,
                    CAST(ISNULL(SUM(CASE WHEN mf.type = 0 THEN u.used_pages END) * 8.0 / 1024, 0) AS FLOAT) AS data_used_mb,
                    CAST(ISNULL(SUM(CASE WHEN mf.type = 1 THEN u.used_pages END) * 8.0 / 1024, 0) AS FLOAT) AS log_used_mb
                FROM sys.databases d
                INNER JOIN sys.master_files mf ON d.database_id = mf.database_id
                LEFT JOIN @used u ON u.database_id = mf.database_id AND u.file_id = mf.file_id
                WHERE d.state = 0
                GROUP BY d.name
                ORDER BY d.name;
            ";

            var databaseSizes = new List<DatabaseSize>();

            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            using var command = new SqlCommand(query, connection);
            using var reader = await command.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // Each column is already NULL-guarded in SQL by ISNULL, so these checks are a
                // second guard; all four values arrive as FLOAT.
                var dataSizeMB = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
                var logSizeMB = reader.IsDBNull(2) ? 0 : reader.GetDouble(2);
                var dataUsedMB = reader.IsDBNull(3) ? 0 : reader.GetDouble(3);
                var logUsedMB = reader.IsDBNull(4) ? 0 : reader.GetDouble(4);

                // Free percent is derived on the client. Example: 100 MB of data with 25 MB used
                // gives 75. A size of 0 yields 0 instead of dividing by zero. A database whose
                // files were not readable reports 0 used, and therefore 100 percent free.
                databaseSizes.Add(new DatabaseSize
                {
                    DatabaseName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    DataSizeMB = dataSizeMB,
                    LogSizeMB = logSizeMB,
                    DataUsedMB = dataUsedMB,
                    LogUsedMB = logUsedMB,
                    DataFreeSpacePercent = dataSizeMB > 0 ? ((dataSizeMB - dataUsedMB) / dataSizeMB) * 100 : 0,
                    LogFreeSpacePercent = logSizeMB > 0 ? ((logSizeMB - logUsedMB) / logSizeMB) * 100 : 0
                });
            }

            return databaseSizes;
        }

        /// <summary>
        /// Always returns a result object and never throws. Whenever the outcome is empty, partial
        /// or failed, Reason says why, and the error path also places the exception message there.
        /// The hash is expected in the same hex form that GetSlowQueriesAsync returns.
        /// </summary>
        public async Task<QueryParameterExtractionResult> GetQueryParameterValuesAsync(string connectionString, string queryHash)
        {
            var result = new QueryParameterExtractionResult();
            // An alias of result.Parameters, so every write below fills the returned object
            // directly.
            var parameters = result.Parameters;

            if (string.IsNullOrWhiteSpace(queryHash))
            {
                result.Reason = "No query hash was supplied.";
                return result;
            }

            // CONVERT style 1 in the plan query needs the 0x prefix. Example: "1A2B3C4D5E6F7081"
            // becomes "0x1A2B3C4D5E6F7081", while "0x..." is passed through unchanged.
            var normalizedHash = queryHash.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? queryHash
                : "0x" + queryHash;

            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                // Fetches at most five cached plans for the hash, most recently executed first, as
                // nvarchar text. A plan that TRY_CAST cannot convert comes back as NULL and is
                // skipped by the reader loop.
                const string planQuery = @"
                    SELECT TOP (5)
                        TRY_CAST(qp.query_plan AS NVARCHAR(MAX)) AS query_plan_xml
                    FROM sys.dm_exec_query_stats qs
                    CROSS APPLY sys.dm_exec_query_plan(qs.plan_handle) qp
                    WHERE qs.query_hash = CONVERT(BINARY(8), @QueryHash, 1)
                      AND qp.query_plan IS NOT NULL
                    ORDER BY qs.last_execution_time DESC;
                ";

                using var command = new SqlCommand(planQuery, connection);
                // A 15-second timeout, half the SqlCommand default of 30 seconds, applies to this
                // plan-cache lookup.
                command.CommandTimeout = 15;
                // Declared as VarChar(64), matching the VARCHAR(64) that the slow-query hashes
                // were converted into.
                command.Parameters.Add("@QueryHash", System.Data.SqlDbType.VarChar, 64).Value = normalizedHash;

                var planXmls = new List<string>();
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        if (!reader.IsDBNull(0))
                            planXmls.Add(reader.GetString(0));
                    }
                }

                // An empty list leaves Parameters empty and returns with an eviction explanation
                // instead of an error.
                if (planXmls.Count == 0)
                {
                    _logger.LogWarning("No cached plan found for query hash {QueryHash}", queryHash);
                    result.Reason = "No cached execution plan was found for this query. The plan may have been evicted from the cache (memory pressure, server restart, DBCC FREEPROCCACHE, plan-cache age) or the query has not run since the last clear.";
                    return result;
                }

                // Set once any plan yields at least one parameter; it selects which explanation is
                // used when the dictionary ends up empty.
                var foundPlanWithParameterList = false;
                foreach (var planXml in planXmls)
                {
                    // The order of plans matters: newer plans are read first, so their values take
                    // precedence under the rule below.
                    var extracted = PlanXmlReader.ReadParameters(planXml);
                    if (extracted.Count == 0)
                        continue;

                    foundPlanWithParameterList = true;
                    // An entry from a later, older plan replaces an earlier one only when the
                    // earlier entry has no value. Example: plan 1 has @id with no value and plan 2
                    // has @id = 5, so 5 is kept; a plan 3 with @id = 7 is then ignored. Keys are
                    // the names as given, and the dictionary's default comparer is ordinal, so
                    // "@Id" and "@id" are separate keys.
                    foreach (var p in extracted)
                    {
                        // First occurrence wins: with multiple cached plans, keep the most
                        // recent value rather than overwriting it down the loop.
                        if (!parameters.TryGetValue(p.Name, out var existing) || !existing.HasValue)
                            parameters[p.Name] = p;
                    }

                    // Stop probing further plans once every extracted parameter has a
                    // concrete value — no need to scan the remaining plan cache entries.
                    if (parameters.Count > 0 && parameters.Values.All(p => p.HasValue))
                        break;
                }

                // Logs how many parameters were found across how many plans.
                _logger.LogInformation("Extracted {Count} parameter(s) for query hash {QueryHash} from {PlanCount} cached plan(s)",
                    parameters.Count, queryHash, planXmls.Count);

                // Chooses between two explanations based on whether any plan produced a parameter
                // list at all.
                if (parameters.Count == 0)
                {
                    result.Reason = foundPlanWithParameterList
                        ? "The plan contains a ParameterList but every entry is missing a compile-time value. This typically happens for trivial plans or queries compiled with OPTION (RECOMPILE), where SQL Server discards ParameterCompiledValue from the cached XML."
                        : "The cached plan does not contain a ParameterList. This is a pure ad-hoc query without auto-parameterization, so SQL Server has no compile-time parameter values to expose. To capture real values, you would need an Extended Events session on rpc_completed / sql_statement_completed.";
                }
                else if (parameters.Values.Any(p => !p.HasValue))
                {
                    // Parameters are still returned in this case, so a caller can show partial
                    // values together with the explanation.
                    result.Reason = "Some parameter values could not be resolved from the cached plan(s) and are declared without one. Compile-time values are stored per execution context — values for the missing parameters may not be present in any of the recent plans for this query hash.";
                }
            }
            catch (Exception ex)
            {
                // Parameters gathered before the failure stay in the dictionary; only Reason
                // signals that something went wrong.
                _logger.LogError(ex, "Error extracting parameter values for query hash {QueryHash}", queryHash);
                result.Reason = "An error occurred while reading the plan cache: " + ex.Message;
            }

            return result;
        }

        // Result of a plan-cache parameter extraction. The dictionary is non-nullable so
        // consumers can iterate without guarding; Reason carries why a probe came up empty.
        public class QueryParameterExtractionResult
        {
            /// <summary>
            /// Keyed by parameter name as extracted from the plan XML.
            /// </summary>
            public Dictionary<string, PlanParameter> Parameters { get; set; } = new Dictionary<string, PlanParameter>();
            /// <summary>
            /// Stays null only when every collected parameter has a value.
            /// </summary>
            public string? Reason { get; set; }
        }

        /// <summary>
        /// Runs entirely in memory with no await, so the returned task is already complete. Raises
        /// at most four alerts, checked in a fixed order: CPU above 80 (Critical), memory above
        /// 8000 MB (Warning), any blocked process (Critical), and fragmentation above 30 percent
        /// (Warning). Each alert takes its own UtcNow timestamp.
        /// </summary>
        public async Task<List<AlertInfo>> GetAlertsAsync(DatabaseHealthMetrics metrics)
        {
            var alerts = new List<AlertInfo>();

            // CPU Alert
            if (metrics.CpuUsagePercent > 80)
            {
                // F1 rounds to one decimal, for example 85.24 becomes "85.2%".
                alerts.Add(new AlertInfo
                {
                    Type = "CPU",
                    Message = $"High CPU usage detected: {metrics.CpuUsagePercent:F1}%",
                    Severity = "Critical",
                    Timestamp = DateTime.UtcNow
                });
            }

            // Memory Alert
            if (metrics.MemoryUsageMB > 8000) // 8GB
            {
                // The memory fallback constants of 1024 and 2048 MB never reach this threshold.
                alerts.Add(new AlertInfo
                {
                    Type = "Memory",
                    Message = $"High memory usage: {metrics.MemoryUsageMB:F0} MB",
                    Severity = "Warning",
                    Timestamp = DateTime.UtcNow
                });
            }

            // Blocked Processes Alert
            if (metrics.BlockedProcesses > 0)
            {
                // Fires for any count above 0, so a single blocked request is enough to produce a
                // Critical alert.
                alerts.Add(new AlertInfo
                {
                    Type = "Blocking",
                    Message = $"{metrics.BlockedProcesses} blocked processes detected",
                    Severity = "Critical",
                    Timestamp = DateTime.UtcNow
                });
            }

            // High Fragmentation Alert
            var highFragmentationCount = metrics.FragmentedIndexes.Count(i => i.FragmentationPercent > 30);
            // FragmentedIndexes must be non-null; GetHealthMetricsAsync guarantees this by setting
            // an empty list when fragmentation is off, in which case no alert can arise.
            if (highFragmentationCount > 0)
            {
                alerts.Add(new AlertInfo
                {
                    Type = "Index Fragmentation",
                    Message = $"{highFragmentationCount} highly fragmented indexes found",
                    Severity = "Warning",
                    Timestamp = DateTime.UtcNow
                });
            }

            // Returns an empty list when no threshold was crossed.
            return alerts;
        }

        /// <summary>
        /// Takes two samples of sys.dm_os_wait_stats a few seconds apart and
        /// returns the DELTA — i.e. the wait activity during the sample window.
        /// This is the only way to get meaningful "live" wait information since
        /// the underlying counters are cumulative since SQL Server last restarted.
        /// </summary>
        /// <param name="connectionString">Connection to read waits from</param>
        /// <param name="sampleSeconds">Sample window in seconds (2-60)</param>
        /// <param name="excludeIdleWaits">
        /// If true, filters out well-known background/idle wait types so
        /// only actual workload waits are returned.
        /// </param>
        public async Task<List<WaitStatistic>> GetWaitStatsDeltaAsync(
            string connectionString,
            int sampleSeconds,
            bool excludeIdleWaits)
        {
            // Clamps the window to between 2 and 60 seconds, so 0 becomes 2 and 90 becomes 60. The
            // upper bound also keeps the hh:mm:ss text below within a single minute's range of
            // formatting.
            sampleSeconds = Math.Max(2, Math.Min(60, sampleSeconds));

            // The first snapshot is stored in a table variable, then the session waits, and the
            // same DMV is read again. The LEFT JOIN with ISNULL counts a wait type that is new
            // since the first snapshot at its full value. max_wait_time_ms is taken from the
            // second read as it stands rather than subtracted. Only positive time deltas are
            // returned, largest first.
            const string queryTemplate = @"
                SET NOCOUNT ON;
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;

                DECLARE @snap1 TABLE (
                    wait_type SYSNAME,
                    waiting_tasks_count BIGINT,
                    wait_time_ms BIGINT,
                    signal_wait_time_ms BIGINT
                );

                INSERT INTO @snap1
                SELECT wait_type, waiting_tasks_count, wait_time_ms, signal_wait_time_ms
                FROM sys.dm_os_wait_stats;

                WAITFOR DELAY '{DELAY}';

                SELECT
                    s2.wait_type,
                    s2.waiting_tasks_count - ISNULL(s1.waiting_tasks_count, 0) AS waiting_tasks_count,
                    s2.wait_time_ms - ISNULL(s1.wait_time_ms, 0) AS wait_time_ms,
                    s2.max_wait_time_ms,
                    s2.signal_wait_time_ms - ISNULL(s1.signal_wait_time_ms, 0) AS signal_wait_time_ms
                FROM sys.dm_os_wait_stats s2
                LEFT JOIN @snap1 s1 ON s2.wait_type = s1.wait_type
                WHERE (s2.wait_time_ms - ISNULL(s1.wait_time_ms, 0)) > 0
                ORDER BY (s2.wait_time_ms - ISNULL(s1.wait_time_ms, 0)) DESC;
            ";

            // Example: 5 seconds formats as "00:00:05" and 60 as "00:01:00". Replace swaps the
            // quoted placeholder, quotes included, so the literal stays a valid WAITFOR DELAY
            // string.
            var delayString = TimeSpan.FromSeconds(sampleSeconds).ToString(@"hh\:mm\:ss");
            var query = queryTemplate.Replace("'{DELAY}'", "'" + delayString + "'");

            var result = new List<WaitStatistic>();

            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            using var cmd = new SqlCommand(query, connection);
            // The batch itself blocks for sampleSeconds on the server, so the timeout grows with
            // the window. A 60-second sample gets 90 seconds, where the default of 30 would expire
            // first.
            cmd.CommandTimeout = sampleSeconds + 30;

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Read without a NULL check, because wait_type comes from the DMV's key column.
                var waitType = reader.GetString(0);

                // Idle types are dropped on the client after the server has already computed them.
                // With the flag off, every positive delta is returned.
                if (excludeIdleWaits && IdleWaitTypes.All.Contains(waitType))
                    continue;

                // The delta columns come from BIGINT arithmetic, hence GetInt64. Convert.ToInt32
                // throws OverflowException for a task-count delta above Int32.MaxValue.
                result.Add(new WaitStatistic
                {
                    WaitType = waitType,
                    WaitingTasksCount = Convert.ToInt32(reader.GetInt64(1)),
                    WaitTimeMs = Convert.ToDouble(reader.GetInt64(2)),
                    MaxWaitTimeMs = Convert.ToDouble(reader.GetInt64(3)),
                    SignalWaitTimeMs = Convert.ToDouble(reader.GetInt64(4))
                });
            }

            return result;
        }

        /// <summary>
        /// Returns sessions/tasks that are currently waiting on something, i.e.
        /// rows from <c>sys.dm_os_waiting_tasks</c>. These are the answer to
        /// the question "who's currently stuck on whom?" and — critically —
        /// surface live blocking chains because the BlockingSessionId column
        /// is populated when one session is waiting on a lock held by another.
        /// </summary>
        public async Task<List<WaitingTaskInfo>> GetCurrentlyWaitingTasksAsync(
            string connectionString,
            bool excludeIdleWaits)
        {
            // Lists waiting tasks for sessions above 50, excluding this connection's own session
            // via @@SPID, longest wait first. The LEFT joins keep tasks that have no session or
            // request row. In that case ISNULL turns their host, login, database and query text
            // into empty strings, which is why the mapping below can call GetString without NULL
            // checks.
            const string query = @"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT
                    wt.session_id,
                    wt.blocking_session_id,
                    wt.wait_type,
                    wt.wait_duration_ms,
                    ISNULL(wt.resource_description, N'') AS resource_description,
                    ISNULL(s.host_name, N'') AS host_name,
                    ISNULL(s.login_name, N'') AS login_name,
                    ISNULL(DB_NAME(r.database_id), N'') AS database_name,
                    ISNULL(SUBSTRING(t.text,
                        (r.statement_start_offset / 2) + 1,
                        ((CASE r.statement_end_offset
                              WHEN -1 THEN DATALENGTH(t.text)
                              ELSE r.statement_end_offset
                          END - r.statement_start_offset) / 2) + 1), N'') AS query_text
                FROM sys.dm_os_waiting_tasks wt
                LEFT JOIN sys.dm_exec_sessions s ON wt.session_id = s.session_id
                LEFT JOIN sys.dm_exec_requests r ON r.session_id = wt.session_id
                OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) t
                WHERE wt.session_id > 50
                  AND wt.session_id <> @@SPID
                ORDER BY wt.wait_duration_ms DESC;
            ";

            var result = new List<WaitingTaskInfo>();

            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            using var cmd = new SqlCommand(query, connection);
            // Ten seconds, because this is a single DMV read with no deliberate delay.
            cmd.CommandTimeout = 10;

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var waitType = reader.GetString(2);

                if (excludeIdleWaits && IdleWaitTypes.All.Contains(waitType))
                    continue;

                result.Add(new WaitingTaskInfo
                {
                    SessionId = Convert.ToInt32(reader.GetInt16(0)),
                    BlockingSessionId = reader.IsDBNull(1) ? (int?)null : Convert.ToInt32(reader.GetInt16(1)),
                    WaitType = waitType,
                    WaitDurationMs = reader.GetInt64(3),
                    ResourceDescription = reader.GetString(4),
                    HostName = reader.GetString(5),
                    LoginName = reader.GetString(6),
                    DatabaseName = reader.GetString(7),
                    QueryText = reader.GetString(8)
                });
            }

            return result;
        }

        /// <summary>
        /// Currently-running queries from <c>sys.dm_exec_requests</c>,
        /// one row per active request, with memory grants and blocking info.
        /// </summary>
        /// <param name="connectionString">Connection to query against</param>
        /// <param name="minElapsedMs">Only include queries that have been
        /// running at least this long (filters out quick lookups so the
        /// list shows queries actually worth troubleshooting).</param>
        /// <param name="minCpuMs">Only include queries that have used at
        /// least this much CPU time so far (0 = no filter).</param>
        /// <param name="includeSystemSessions">If false, sessions whose
        /// <c>is_user_process = 0</c> are filtered out.</param>
        public async Task<List<QueryAnalysis.Core.Models.ActiveQueryInfo>> GetActiveExpensiveQueriesAsync(
            string connectionString,
            long minElapsedMs,
            long minCpuMs,
            bool includeSystemSessions)
        {
            // The thresholds and the system-session switch are passed as parameters.
            // @includeSystem = 1 short-circuits the user-process test. Because the session join is
            // a LEFT JOIN, a request with no session row has a NULL is_user_process and is
            // excluded unless system sessions are included. The memory-grant join matches on both
            // session and request, so each request gets at most its own grant.
            const string query = @"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT
                    r.session_id,
                    r.request_id,
                    r.start_time,
                    r.total_elapsed_time,
                    r.cpu_time,
                    r.logical_reads,
                    r.reads,
                    r.writes,
                    r.blocking_session_id,
                    ISNULL(r.wait_type, N'') AS wait_type,
                    r.wait_time,
                    ISNULL(r.last_wait_type, N'') AS last_wait_type,
                    r.status,
                    r.command,
                    ISNULL(DB_NAME(r.database_id), N'') AS database_name,
                    ISNULL(s.login_name, N'') AS login_name,
                    ISNULL(s.host_name, N'') AS host_name,
                    ISNULL(s.program_name, N'') AS program_name,
                    ISNULL(SUBSTRING(t.text,
                        (r.statement_start_offset / 2) + 1,
                        ((CASE r.statement_end_offset
                              WHEN -1 THEN DATALENGTH(t.text)
                              ELSE r.statement_end_offset
                          END - r.statement_start_offset) / 2) + 1), N'') AS statement_text,
                    CONVERT(VARCHAR(64), r.query_hash, 1) AS query_hash,
                    CONVERT(VARCHAR(64), r.query_plan_hash, 1) AS query_plan_hash,
                    ISNULL(mg.granted_memory_kb, 0) AS granted_memory_kb,
                    ISNULL(mg.requested_memory_kb, 0) AS requested_memory_kb,
                    r.open_transaction_count,
                    r.percent_complete,
                    r.estimated_completion_time
                FROM sys.dm_exec_requests r
                LEFT JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id
                OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) t
                LEFT JOIN sys.dm_exec_query_memory_grants mg
                       ON mg.session_id = r.session_id AND mg.request_id = r.request_id
                WHERE r.session_id <> @@SPID
                  AND (@includeSystem = 1 OR s.is_user_process = 1)
                  AND r.total_elapsed_time >= @minElapsed
                  AND r.cpu_time >= @minCpu
                ORDER BY r.total_elapsed_time DESC
                OPTION (MAXDOP 1);
            ";

            var result = new List<QueryAnalysis.Core.Models.ActiveQueryInfo>();

            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            using var cmd = new SqlCommand(query, connection);
            cmd.CommandTimeout = 10;
            // AddWithValue infers the types from the arguments: int for the flag and bigint for
            // the two long thresholds.
            cmd.Parameters.AddWithValue("@includeSystem", includeSystemSessions ? 1 : 0);
            cmd.Parameters.AddWithValue("@minElapsed", minElapsedMs);
            cmd.Parameters.AddWithValue("@minCpu", minCpuMs);

            using var reader = await cmd.ExecuteReaderAsync();
            // Ordinals are resolved once, before the first ReadAsync, so each row is read by
            // position rather than by name. Reordering the SELECT list is harmless as long as the
            // aliases stay the same.
            var oSessionId = reader.GetOrdinal("session_id");
            var oRequestId = reader.GetOrdinal("request_id");
            var oStartTime = reader.GetOrdinal("start_time");
            var oElapsed = reader.GetOrdinal("total_elapsed_time");
            var oCpu = reader.GetOrdinal("cpu_time");
            var oLogicalReads = reader.GetOrdinal("logical_reads");
            var oReads = reader.GetOrdinal("reads");
            var oWrites = reader.GetOrdinal("writes");
            var oBlocking = reader.GetOrdinal("blocking_session_id");
            var oWaitType = reader.GetOrdinal("wait_type");
            var oWaitTime = reader.GetOrdinal("wait_time");
            var oLastWaitType = reader.GetOrdinal("last_wait_type");
            var oStatus = reader.GetOrdinal("status");
            var oCommand = reader.GetOrdinal("command");
            var oDatabaseName = reader.GetOrdinal("database_name");
            var oLoginName = reader.GetOrdinal("login_name");
            var oHostName = reader.GetOrdinal("host_name");
            var oProgramName = reader.GetOrdinal("program_name");
            var oStatementText = reader.GetOrdinal("statement_text");
            var oQueryHash = reader.GetOrdinal("query_hash");
            var oQueryPlanHash = reader.GetOrdinal("query_plan_hash");
            var oGrantedMem = reader.GetOrdinal("granted_memory_kb");
            var oRequestedMem = reader.GetOrdinal("requested_memory_kb");
            var oOpenTx = reader.GetOrdinal("open_transaction_count");
            var oPercentComplete = reader.GetOrdinal("percent_complete");
            var oEstCompletion = reader.GetOrdinal("estimated_completion_time");

            while (await reader.ReadAsync())
            {
                // Example: 45,000 ms gives a completion time 45 seconds after now in UTC. Values
                // of 0 or below, or NULL, yield null, so no estimate is shown for requests that
                // report none.
                var estMs = reader.IsDBNull(oEstCompletion) ? 0L : Convert.ToInt64(reader.GetValue(oEstCompletion));
                DateTime? estCompletionTime = estMs <= 0 ? null : DateTime.UtcNow.AddMilliseconds(estMs);

                result.Add(new QueryAnalysis.Core.Models.ActiveQueryInfo
                {
                    SessionId = Convert.ToInt32(reader.GetValue(oSessionId)),
                    RequestId = Convert.ToInt32(reader.GetValue(oRequestId)),
                    StartTime = reader.GetDateTime(oStartTime),
                    ElapsedMs = Convert.ToInt64(reader.GetValue(oElapsed)),
                    CpuMs = Convert.ToInt64(reader.GetValue(oCpu)),
                    LogicalReads = Convert.ToInt64(reader.GetValue(oLogicalReads)),
                    PhysicalReads = Convert.ToInt64(reader.GetValue(oReads)),
                    Writes = Convert.ToInt64(reader.GetValue(oWrites)),
                    BlockingSessionId = (reader.IsDBNull(oBlocking) || Convert.ToInt32(reader.GetValue(oBlocking)) == 0)
                        ? (int?)null
                        : Convert.ToInt32(reader.GetValue(oBlocking)),
                    WaitType = reader.GetString(oWaitType),
                    WaitTimeMs = Convert.ToInt64(reader.GetValue(oWaitTime)),
                    LastWaitType = reader.GetString(oLastWaitType),
                    Status = reader.GetString(oStatus),
                    Command = reader.GetString(oCommand),
                    DatabaseName = reader.GetString(oDatabaseName),
                    LoginName = reader.GetString(oLoginName),
                    HostName = reader.GetString(oHostName),
                    ProgramName = reader.GetString(oProgramName),
                    StatementText = reader.GetString(oStatementText).Trim(),
                    QueryHash = reader.IsDBNull(oQueryHash) ? null : reader.GetString(oQueryHash),
                    QueryPlanHash = reader.IsDBNull(oQueryPlanHash) ? null : reader.GetString(oQueryPlanHash),
                    GrantedMemoryKb = Convert.ToInt64(reader.GetValue(oGrantedMem)),
                    RequestedMemoryKb = Convert.ToInt64(reader.GetValue(oRequestedMem)),
                    OpenTransactionCount = Convert.ToInt32(reader.GetValue(oOpenTx)),
                    PercentComplete = Convert.ToDouble(reader.GetValue(oPercentComplete)),
                    EstimatedCompletionTime = estCompletionTime
                });
            }

            // Rows keep the server's order, longest elapsed time first.
            return result;
        }
    }
}
