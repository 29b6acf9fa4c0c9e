/*
 * Reads a monitored server's live tempdb state in one batch of five result sets, turns it into a
 * TempDbStatus with file-count and contention verdicts, and writes or prunes history rows through
 * the EF context. GetTempDbStatusAsync opens its own connection, switches it to tempdb, and reads
 * the result sets strictly in the order the batch emits them. The static verdict methods run only
 * after every result set is read, because they need the CPU count, data file count and wait count.
 * SaveTempDbSnapshotAsync condenses one status into a single history row, and
 * CleanupOldTempDbDataAsync deletes rows past the retention window.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Reads the live tempdb state of a monitored server and keeps it as <see cref="TempDbUsageHistory"/>.
/// </summary>
public class TempDbMonitoringService : ITempDbMonitoringService
{
    /// <summary>More data files than this seldom help, whatever the CPU count.</summary>
    public const int MaxRecommendedFiles = 8;

    /// <summary>This many tasks waiting on tempdb page latches at once is Critical; one is a Warning.</summary>
    public const int ContentionCriticalCount = 10;

    /// <summary>How many sessions the top-consumer list shows.</summary>
    private const int TopConsumerCount = 10;

    /// <summary>
    /// Run in tempdb (FILEPROPERTY and sys.dm_db_file_space_usage answer for the current
    /// database), five result sets: CPU count; space by kind per data file; the files; tasks
    /// waiting now on a tempdb page latch; the user sessions holding the most tempdb space, their
    /// finished tasks (session_space_usage) plus their running ones (task_space_usage).
    /// </summary>
    private const string StatusQuery = @"
        SELECT cpu_count FROM sys.dm_os_sys_info;

        SELECT total_page_count, unallocated_extent_page_count, version_store_reserved_page_count,
               user_object_reserved_page_count, internal_object_reserved_page_count
        FROM sys.dm_db_file_space_usage;

        SELECT name, type, size, FILEPROPERTY(name, 'SpaceUsed') AS space_used
        FROM sys.database_files
        ORDER BY file_id;

        SELECT COUNT(*) AS ContentionCount
        FROM sys.dm_os_waiting_tasks
        WHERE wait_type LIKE N'PAGELATCH[_]%' AND resource_description LIKE N'2:%';

        SELECT TOP (@TopConsumers)
            su.session_id AS SessionId,
            s.login_name AS LoginName,
            s.host_name AS HostName,
            s.program_name AS ProgramName,
            DB_NAME(s.database_id) AS DatabaseName,
            CAST((su.user_objects_alloc_page_count + su.internal_objects_alloc_page_count
                  + ISNULL(tu.alloc_pages, 0)) / 128.0 AS float) AS TotalAllocMB,
            CAST((su.user_objects_alloc_page_count - su.user_objects_dealloc_page_count
                  + su.internal_objects_alloc_page_count - su.internal_objects_dealloc_page_count
                  + ISNULL(tu.net_pages, 0)) / 128.0 AS float) AS NetUsageMB,
            st.text AS QueryText
        FROM sys.dm_db_session_space_usage su
        INNER JOIN sys.dm_exec_sessions s ON s.session_id = su.session_id
        LEFT JOIN (
            SELECT session_id,
                   SUM(user_objects_alloc_page_count + internal_objects_alloc_page_count) AS alloc_pages,
                   SUM(user_objects_alloc_page_count - user_objects_dealloc_page_count
                       + internal_objects_alloc_page_count - internal_objects_dealloc_page_count) AS net_pages
            FROM sys.dm_db_task_space_usage
            GROUP BY session_id
        ) tu ON tu.session_id = su.session_id
        OUTER APPLY (
            SELECT TOP (1) t.text
            FROM sys.dm_exec_connections c
            CROSS APPLY sys.dm_exec_sql_text(c.most_recent_sql_handle) t
            WHERE c.session_id = su.session_id
        ) st
        WHERE su.database_id = 2 AND s.is_user_process = 1
          AND su.user_objects_alloc_page_count + su.internal_objects_alloc_page_count + ISNULL(tu.alloc_pages, 0) > 0
        ORDER BY NetUsageMB DESC, TotalAllocMB DESC;";

    private readonly MonitoringDbContext _context;
    private readonly ILogger<TempDbMonitoringService> _logger;

    public TempDbMonitoringService(MonitoringDbContext context, ILogger<TempDbMonitoringService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<TempDbStatus> GetTempDbStatusAsync(string connectionString)
    {
        var status = new TempDbStatus();
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        // The switch must happen before the batch runs: sys.dm_db_file_space_usage and
        // FILEPROPERTY report for the connection's current database, so without it the figures
        // would describe the login's default database instead of tempdb.
        await connection.ChangeDatabaseAsync("tempdb");
        await using var command = new SqlCommand(StatusQuery, connection) { CommandTimeout = 30 };
        // The batch's TOP (@TopConsumers) reads this parameter, so the top-consumer list length is
        // set here.
        command.Parameters.Add("@TopConsumers", System.Data.SqlDbType.Int).Value = TopConsumerCount;
        await using var reader = await command.ExecuteReaderAsync();

        // First result set: a single row with the logical CPU count; if no row comes back,
        // LogicalCpuCount is left unset.
        if (await reader.ReadAsync())
            status.LogicalCpuCount = reader.GetInt32(0);

        // Each NextResultAsync advances to the next SELECT in the batch's order; reordering the
        // query's statements would make the column reads below hit the wrong set.
        await reader.NextResultAsync();
        long totalPages = 0;
        // sys.dm_db_file_space_usage returns one row per tempdb data file, so the page counts are
        // summed across files.
        while (await reader.ReadAsync())
        {
            totalPages += reader.GetInt64(0);
            status.FreePageCount += reader.GetInt64(1);
            status.VersionStorePageCount += reader.GetInt64(2);
            status.UserObjectPageCount += reader.GetInt64(3);
            status.InternalObjectPageCount += reader.GetInt64(4);
        }
        // Pages are 8 KB, so dividing by 128 gives MB, truncated: 1,000 total pages with 300 free
        // give TotalSizeMB 7 and UsedMB 5 (700 / 128), and FreeSpacePercent 30.
        status.TotalSizeMB = totalPages / 128;
        status.UsedMB = (totalPages - status.FreePageCount) / 128;
        status.FreeSpacePercent = StorageMonitoringService.FreePercent(totalPages, totalPages - status.FreePageCount);

        await reader.NextResultAsync();
        while (await reader.ReadAsync())
        {
            // size and space_used are int page counts widened to long; a null space_used counts as
            // 0 used pages, so that file reports 100 percent free.
            long size = reader.GetInt32(2);
            long used = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
            status.Files.Add(new TempDbFileInfo
            {
                FileName = reader.GetString(0),
                // type 0 is ROWS, 1 is LOG.
                IsDataFile = reader.GetByte(1) == 0,
                SizeMB = size / 128,
                UsedMB = used / 128,
                FreeSpacePercent = StorageMonitoringService.FreePercent(size, used)
            });
        }
        // Only ROWS files count here; this number is what the file-count verdict compares with the
        // recommendation.
        status.DataFileCount = status.Files.Count(f => f.IsDataFile);

        await reader.NextResultAsync();
        // The wait query is a single COUNT row of tasks waiting on a PAGELATCH wait whose resource
        // starts with database id 2, which is tempdb.
        if (await reader.ReadAsync())
            status.AllocationContentionCount = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);

        await reader.NextResultAsync();
        while (await reader.ReadAsync())
        {
            // Convert.ToInt32 accepts whatever integer type session_id arrives as. Null text
            // columns become empty strings and null sizes become 0; QueryText stays null when the
            // session has no connection or SQL text.
            status.TopConsumers.Add(new TempDbConsumer
            {
                SessionId = Convert.ToInt32(reader.GetValue(0)),
                LoginName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                HostName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                ProgramName = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                DatabaseName = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                TotalAllocMB = reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
                NetUsageMB = reader.IsDBNull(6) ? 0 : reader.GetDouble(6),
                QueryText = reader.IsDBNull(7) ? null : reader.GetString(7)
            });
        }

        // Example: 16 CPUs give a recommendation of 8; with 4 data files the file count is a
        // Warning, and with 8 it is OK.
        status.RecommendedFileCount = RecommendedFileCount(status.LogicalCpuCount);
        status.FileCountStatus = FileCountStatus(status.DataFileCount, status.RecommendedFileCount);
        status.ContentionStatus = ContentionStatus(status.AllocationContentionCount);
        return status;
    }

    /// <summary>
    /// The recommendation is the CPU count capped at MaxRecommendedFiles: 4 CPUs give 4, 32 give 8.
    /// </summary>
    public static int RecommendedFileCount(int logicalCpuCount) => Math.Min(logicalCpuCount, MaxRecommendedFiles);

    public static string FileCountStatus(int dataFileCount, int recommendedFileCount) =>
        dataFileCount < recommendedFileCount ? "Warning" : "OK";

    /// <summary>
    /// No waiting tasks is OK, 1 to 9 is a Warning, and 10 or more is Critical.
    /// </summary>
    public static string ContentionStatus(int waitingTasks) =>
        waitingTasks >= ContentionCriticalCount ? "Critical" : waitingTasks > 0 ? "Warning" : "OK";

    /// <summary>
    /// Both bounds are inclusive; rows come back oldest first and untracked, so changes to them are
    /// not saved.
    /// </summary>
    public Task<List<TempDbUsageHistory>> GetTempDbHistoryAsync(string serverId, DateTime fromDate, DateTime toDate) =>
        _context.TempDbUsageHistories
            .AsNoTracking()
            .Where(h => h.ServerId == serverId && h.Timestamp >= fromDate && h.Timestamp <= toDate)
            .OrderBy(h => h.Timestamp)
            .ToListAsync();

    public async Task SaveTempDbSnapshotAsync(string serverId, TempDbStatus status)
    {
        // Each call adds one row stamped with the current UTC time. Page counts are narrowed to
        // int, and the top consumers' session ids are joined with commas in list order, most net
        // usage first, or left as an empty string when there are none.
        _context.TempDbUsageHistories.Add(new TempDbUsageHistory
        {
            ServerId = serverId,
            Timestamp = DateTime.UtcNow,
            TotalSizeMB = status.TotalSizeMB,
            UsedMB = status.UsedMB,
            FreeSpacePercent = status.FreeSpacePercent,
            UserObjectPageCount = (int)status.UserObjectPageCount,
            InternalObjectPageCount = (int)status.InternalObjectPageCount,
            VersionStorePageCount = (int)status.VersionStorePageCount,
            FileCount = status.DataFileCount,
            AllocationContentionCount = status.AllocationContentionCount,
            TopConsumerSpids = string.Join(",", status.TopConsumers.Select(c => c.SessionId))
        });
        await _context.SaveChangesAsync();
    }

    /// <summary>A zero or negative retention keeps everything.</summary>
    public async Task CleanupOldTempDbDataAsync(int retentionDays)
    {
        // The cutoff is measured from the current UTC time. ExecuteDeleteAsync deletes in the
        // database directly, without loading rows or needing SaveChanges.
        if (retentionDays <= 0) return;
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        var removed = await _context.TempDbUsageHistories.Where(h => h.Timestamp < cutoff).ExecuteDeleteAsync();
        if (removed > 0)
            _logger.LogInformation("Cleanup removed {Count} tempdb sample(s) older than {Days} days.", removed, retentionDays);
    }
}
