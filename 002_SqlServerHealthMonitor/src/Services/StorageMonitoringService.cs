using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Reads the database files of a monitored server (size, use, growth, I/O latency, free space of
/// the volume under each file) and the VLF counts of their logs, and keeps the file figures as
/// <see cref="StorageHistory"/>.
/// </summary>
public class StorageMonitoringService : IStorageMonitoringService
{
    /// <summary>A log with this many VLFs or more is a Warning: recovery and log backups slow down.</summary>
    public const int VlfWarningCount = 200;

    /// <summary>A log with this many VLFs or more is Critical.</summary>
    public const int VlfCriticalCount = 1000;

    /// <summary>
    /// Every file of every online database the login may open, with the average stall per read
    /// and write since the start (sys.dm_io_virtual_file_stats) and the volume under the file
    /// (sys.dm_os_volume_stats). Used space is read per database, see <see cref="UsedSpaceQuery"/>.
    /// </summary>
    private const string FilesQuery = @"
        SELECT
            d.name AS DatabaseName,
            mf.name,
            mf.type_desc,
            mf.physical_name,
            mf.size,
            mf.growth,
            mf.is_percent_growth,
            CAST(CASE WHEN vfs.num_of_reads > 0 THEN 1.0 * vfs.io_stall_read_ms / vfs.num_of_reads ELSE 0 END AS float) AS ReadLatencyMs,
            CAST(CASE WHEN vfs.num_of_writes > 0 THEN 1.0 * vfs.io_stall_write_ms / vfs.num_of_writes ELSE 0 END AS float) AS WriteLatencyMs,
            vs.volume_mount_point AS VolumeMountPoint,
            CAST(vs.available_bytes * 100.0 / NULLIF(vs.total_bytes, 0) AS float) AS DiskFreePercent
        FROM sys.master_files mf
        INNER JOIN sys.databases d ON d.database_id = mf.database_id
        LEFT JOIN sys.dm_io_virtual_file_stats(NULL, NULL) vfs
            ON vfs.database_id = mf.database_id AND vfs.file_id = mf.file_id
        OUTER APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) vs
        WHERE d.state = 0 AND HAS_DBACCESS(d.name) = 1
        ORDER BY d.name, mf.file_id;";

    /// <summary>
    /// FILEPROPERTY answers only for the current database, so this runs once in each database.
    /// Its size is the current one (sys.master_files keeps tempdb's start size).
    /// </summary>
    private const string UsedSpaceQuery = @"
        SELECT name, size, FILEPROPERTY(name, 'SpaceUsed') AS space_used
        FROM sys.database_files;";

    /// <summary>sys.dm_db_log_info needs SQL Server 2016 SP2 or later.</summary>
    private const string VlfQuery = @"
        SELECT d.name AS DatabaseName, COUNT(*) AS VlfCount
        FROM sys.databases d
        CROSS APPLY sys.dm_db_log_info(d.database_id) li
        WHERE d.state = 0 AND HAS_DBACCESS(d.name) = 1
        GROUP BY d.name
        ORDER BY d.name;";

    private readonly MonitoringDbContext _context;
    private readonly ILogger<StorageMonitoringService> _logger;

    public StorageMonitoringService(MonitoringDbContext context, ILogger<StorageMonitoringService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<List<StorageFileInfo>> GetStorageInfoAsync(string connectionString)
    {
        var files = new List<(StorageFileInfo File, long SizePages)>();
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        await using (var command = new SqlCommand(FilesQuery, connection) { CommandTimeout = 60 })
        await using (var reader = await command.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var isPercent = reader.GetBoolean(6);
                var growth = reader.GetInt32(5);
                files.Add((new StorageFileInfo
                {
                    DatabaseName = reader.GetString(0),
                    FileName = reader.GetString(1),
                    FileType = reader.GetString(2),
                    PhysicalName = reader.GetString(3),
                    // growth counts 8 KB pages unless it is a percentage.
                    AutoGrowthMB = isPercent ? growth : growth / 128,
                    IsPercentGrowth = isPercent,
                    ReadLatencyMs = reader.IsDBNull(7) ? 0 : reader.GetDouble(7),
                    WriteLatencyMs = reader.IsDBNull(8) ? 0 : reader.GetDouble(8),
                    VolumeMountPoint = reader.IsDBNull(9) ? null : reader.GetString(9),
                    DiskFreePercent = reader.IsDBNull(10) ? null : reader.GetDouble(10)
                }, reader.GetInt32(4)));
            }
        }

        foreach (var database in files.Select(f => f.File.DatabaseName).Distinct().ToList())
        {
            var used = await ReadUsedSpaceAsync(connection, database);
            foreach (var (file, sizePages) in files.Where(f => f.File.DatabaseName == database))
            {
                // A file this database did not report (e.g. no longer accessible) keeps its catalog
                // size and counts as unused.
                var (size, usedPages) = used.TryGetValue(file.FileName, out var u) ? u : (sizePages, 0L);
                file.SizeMB = size / 128;
                file.UsedMB = usedPages / 128;
                file.FreeSpacePercent = FreePercent(size, usedPages);
            }
        }

        return files.Select(f => f.File).ToList();
    }

    /// <summary>Size and used pages per file name of one database; empty when it cannot be read.</summary>
    private async Task<Dictionary<string, (long Size, long Used)>> ReadUsedSpaceAsync(SqlConnection connection, string database)
    {
        var used = new Dictionary<string, (long, long)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await connection.ChangeDatabaseAsync(database);
            await using var command = new SqlCommand(UsedSpaceQuery, connection) { CommandTimeout = 30 };
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                used[reader.GetString(0)] = (reader.GetInt32(1), reader.IsDBNull(2) ? 0 : reader.GetInt32(2));
            }
        }
        catch (SqlException ex)
        {
            _logger.LogWarning(ex, "Could not read the used space of database {Database}", database);
        }
        return used;
    }

    /// <summary>Unused share of a file, 0–100; 0 for a file of no size.</summary>
    public static double FreePercent(long sizePages, long usedPages) =>
        sizePages > 0 ? Math.Clamp((sizePages - usedPages) * 100.0 / sizePages, 0, 100) : 0;

    public async Task<List<VlfInfo>> GetVlfCountsAsync(string connectionString)
    {
        var result = new List<VlfInfo>();
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new SqlCommand(VlfQuery, connection) { CommandTimeout = 60 };
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var count = reader.GetInt32(1);
            result.Add(new VlfInfo { DatabaseName = reader.GetString(0), VlfCount = count, Status = VlfStatus(count) });
        }
        return result;
    }

    public static string VlfStatus(int vlfCount) =>
        vlfCount >= VlfCriticalCount ? "Critical" : vlfCount >= VlfWarningCount ? "Warning" : "OK";

    public Task<List<StorageHistory>> GetStorageHistoryAsync(string serverId, DateTime fromDate, DateTime toDate) =>
        _context.StorageHistories
            .AsNoTracking()
            .Where(h => h.ServerId == serverId && h.Timestamp >= fromDate && h.Timestamp <= toDate)
            .OrderBy(h => h.Timestamp)
            .ThenBy(h => h.DatabaseName)
            .ToListAsync();

    /// <summary>One row per file, all with the same UTC timestamp.</summary>
    public async Task SaveStorageSnapshotAsync(string serverId, List<StorageFileInfo> files)
    {
        var now = DateTime.UtcNow;
        _context.StorageHistories.AddRange(files.Select(f => new StorageHistory
        {
            ServerId = serverId,
            Timestamp = now,
            DatabaseName = f.DatabaseName,
            FileName = f.FileName,
            FileType = f.FileType,
            PhysicalName = f.PhysicalName,
            SizeMB = f.SizeMB,
            UsedMB = f.UsedMB,
            FreeSpacePercent = f.FreeSpacePercent,
            AutoGrowthMB = f.AutoGrowthMB,
            IsPercentGrowth = f.IsPercentGrowth,
            ReadLatencyMs = f.ReadLatencyMs,
            WriteLatencyMs = f.WriteLatencyMs,
            DiskFreePercent = f.DiskFreePercent,
            VolumeMountPoint = f.VolumeMountPoint
        }));
        await _context.SaveChangesAsync();
    }

    /// <summary>A zero or negative retention keeps everything.</summary>
    public async Task CleanupOldStorageDataAsync(int retentionDays)
    {
        if (retentionDays <= 0) return;
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        var removed = await _context.StorageHistories.Where(h => h.Timestamp < cutoff).ExecuteDeleteAsync();
        if (removed > 0)
            _logger.LogInformation("Cleanup removed {Count} storage sample(s) older than {Days} days.", removed, retentionDays);
    }
}
