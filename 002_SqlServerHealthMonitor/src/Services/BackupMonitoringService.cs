/*
 * Reads every database's state and newest backup times from one SQL Server instance in a single
 * query, judges each database with BackupRpoEvaluator, stores the verdicts and then raises or
 * clears one backup alert for the server. RefreshAsync drives this: it builds the rows,
 * PersistAsync upserts them into the monitoring context and deletes stored rows with no current
 * counterpart, and only after saving does RaiseAlertsAsync summarise the offenders. GetStatusAsync
 * reads the stored verdicts back, while GetHistoryAsync queries msdb directly and logs failures
 * instead of throwing them.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services.Extensions;

namespace SqlServerHealthMonitor.Services;

/// <inheritdoc />
public class BackupMonitoringService : IBackupMonitoringService
{
    private readonly MonitoringDbContext _context;
    private readonly IAlertingService _alertingService;
    /// <summary>
    /// Read through CurrentValue at the start of each refresh, so changed settings apply from the
    /// next refresh onward.
    /// </summary>
    private readonly IOptionsMonitor<BackupMonitoringSettings> _settings;
    private readonly ILogger<BackupMonitoringService> _logger;

    /// <summary>
    /// One round trip: the live database states from sys.databases plus the most recent backup
    /// per database from msdb, read under READ UNCOMMITTED.
    /// </summary>
    private const string StatusQuery = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;

            WITH Agg AS (
                SELECT database_name,
                       MAX(CASE WHEN type = 'D' THEN backup_finish_date END) AS LastFull,
                       MAX(CASE WHEN type = 'D' AND is_copy_only = 0 THEN backup_finish_date END) AS LastFullChain,
                       MAX(CASE WHEN type = 'I' THEN backup_finish_date END) AS LastDiff,
                       MAX(CASE WHEN type = 'L' THEN backup_finish_date END) AS LastLog
                FROM msdb.dbo.backupset
                WHERE backup_finish_date >= DATEADD(day, -@LookbackDays, GETDATE())
                GROUP BY database_name
            )
            SELECT
                d.name              AS DatabaseName,
                d.recovery_model_desc AS RecoveryModel,
                d.state_desc        AS State,
                d.create_date       AS CreatedAt,
                a.LastFull, a.LastFullChain, a.LastDiff, a.LastLog,
                GETDATE()           AS ServerNow
            FROM sys.databases d
            LEFT JOIN Agg a ON a.database_name = d.name
            -- tempdb is recreated on every restart and cannot be backed up at all.
            WHERE d.database_id <> 2
            ORDER BY d.name
            OPTION (MAXDOP 1);";

    public BackupMonitoringService(
        MonitoringDbContext context,
        IAlertingService alertingService,
        IOptionsMonitor<BackupMonitoringSettings> settings,
        ILogger<BackupMonitoringService> logger)
    {
        _context = context;
        _alertingService = alertingService;
        _settings = settings;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<int> RefreshAsync(string serverId, string connectionString, CancellationToken ct = default)
    {
        // Captured once so the thresholds, exclusions and alert level used within one refresh all
        // come from the same snapshot.
        var settings = _settings.CurrentValue;
        var thresholds = settings.ToThresholds();
        var excluded = ParseExcluded(settings.ExcludedDatabases);

        var rows = new List<DatabaseBackupStatus>();
        await using (var connection = new SqlConnection(connectionString))
        {
            await connection.OpenAsync(ct);
            await using var command = new SqlCommand(StatusQuery, connection);
            // The query subtracts this value from GETDATE(), so it is clamped to 1–3650 days, for
            // example 0 becomes 1 and 10000 becomes 3650.
            command.Parameters.Add("@LookbackDays", System.Data.SqlDbType.Int).Value = Math.Clamp(settings.LookbackDays, 1, 3650);
            command.CommandTimeout = 60;
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var name = reader.GetString(reader.GetOrdinal("DatabaseName"));
                // Excluded databases are still returned by the server but skipped here, so they
                // are never evaluated, stored or alerted on, and PersistAsync deletes any status
                // row already stored for them.
                if (excluded.Contains(name))
                    continue;

                var state = reader.GetString(reader.GetOrdinal("State"));
                // The initializer calls GetOrdinal by column name, so these reads do not depend on
                // the column order in StatusQuery.
                var row = new DatabaseBackupStatus
                {
                    ServerId = serverId,
                    DatabaseName = name,
                    RecoveryModel = reader.GetString(reader.GetOrdinal("RecoveryModel")),
                    State = state,
                    CreatedAt = GetNullableDate(reader, "CreatedAt"),
                    LastFull = GetNullableDate(reader, "LastFull"),
                    LastFullChainBase = GetNullableDate(reader, "LastFullChain"),
                    LastDiff = GetNullableDate(reader, "LastDiff"),
                    LastLog = GetNullableDate(reader, "LastLog"),
                    CheckedAt = DateTime.UtcNow
                };

                // Evaluate compares against the server's own GETDATE() because msdb backup_finish_date and
                // create_date are server-local times; CheckedAt stays UTC for storage only.
                var verdict = BackupRpoEvaluator.Evaluate(
                    row.RecoveryModel,
                    string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase),
                    row.CreatedAt,
                    row.LastFull,
                    row.LastDiff,
                    row.LastLog,
                    reader.GetDateTime(reader.GetOrdinal("ServerNow")),
                    thresholds);

                // Only the verdict fields are copied onto the row; the timestamps it was judged on
                // are stored unchanged beside it.
                row.Level = verdict.Level;
                row.Reason = verdict.Reason;
                row.RecoveryPointAgeMinutes = verdict.RecoveryPointAgeMinutes;
                rows.Add(row);
            }
        }

        // The connection is already disposed at this point. If saving throws, the exception
        // propagates and no alert is raised or cleared for this refresh.
        await PersistAsync(serverId, rows, ct);
        await RaiseAlertsAsync(serverId, rows, settings);
        // Counts every non-excluded database, including offline ones that were judged
        // NotApplicable.
        return rows.Count;
    }

    private async Task PersistAsync(string serverId, List<DatabaseBackupStatus> rows, CancellationToken ct)
    {
        // Loaded tracked, so changing properties on these entities turns into UPDATE statements on
        // SaveChangesAsync.
        var existing = await _context.DatabaseBackupStatuses
            .Where(s => s.ServerId == serverId)
            .ToListAsync(ct);

        // Names match case-insensitively, so a stored row is reused when a database name differs
        // from it only in case.
        var byName = existing.ToDictionary(s => s.DatabaseName, StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (byName.TryGetValue(row.DatabaseName, out var tracked))
            {
                tracked.RecoveryModel = row.RecoveryModel;
                tracked.State = row.State;
                tracked.CreatedAt = row.CreatedAt;
                tracked.LastFull = row.LastFull;
                tracked.LastFullChainBase = row.LastFullChainBase;
                tracked.LastDiff = row.LastDiff;
                tracked.LastLog = row.LastLog;
                tracked.Level = row.Level;
                tracked.Reason = row.Reason;
                tracked.RecoveryPointAgeMinutes = row.RecoveryPointAgeMinutes;
                tracked.CheckedAt = row.CheckedAt;
                // Removing matched names leaves in byName only stored rows that no current
                // database matched; those are deleted below.
                byName.Remove(row.DatabaseName);
            }
            else
            {
                // New databases are inserted; ServerId was already set when the row was built.
                _context.DatabaseBackupStatuses.Add(row);
            }
        }

        // Databases that are gone from the instance or now excluded no longer get a status row.
        if (byName.Count > 0)
            _context.DatabaseBackupStatuses.RemoveRange(byName.Values);

        // A single SaveChangesAsync commits the inserts, updates and deletes together.
        await _context.SaveChangesAsync(ct);
    }

    private async Task RaiseAlertsAsync(string serverId, List<DatabaseBackupStatus> rows, BackupMonitoringSettings settings)
    {
        // Parsed case-insensitively; a null or unrecognised setting falls back to Critical.
        var alertLevel = Enum.TryParse<BackupStatusLevel>(settings.AlertLevel, true, out var parsed) ? parsed : BackupStatusLevel.Critical;
        // NotApplicable rows (offline databases) are dropped wherever that value sits in the enum
        // order. Descending Level puts the worst offender first, with ties broken by name.
        var offenders = rows
            .Where(r => r.Level != BackupStatusLevel.NotApplicable && r.Level >= alertLevel)
            .OrderByDescending(r => r.Level)
            .ThenBy(r => r.DatabaseName)
            .ToList();

        if (offenders.Count == 0)
        {
            // Called when nothing reaches the alert level. Unlike firing, it is not wrapped in
            // try/catch, so its exceptions reach the caller.
            await _alertingService.ClearBackupAlertAsync(serverId);
            return;
        }

        var worst = offenders[0];
        // One offender gives "Sales: <reason>", while three give "3 databases, worst Sales:
        // <reason>", where Sales is the first offender after sorting.
        var summary = offenders.Count == 1
            ? $"{worst.DatabaseName}: {worst.Reason}"
            : $"{offenders.Count} databases, worst {worst.DatabaseName}: {worst.Reason}";

        // A failure to fire is logged and swallowed, because the rows are already saved and the
        // refresh should still return its count.
        try
        {
            await _alertingService.FireBackupAlertAsync(
                serverId,
                worst.Level,
                offenders.Count,
                summary,
                settings.AlertCooldownMinutes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not raise a backup alert for {ServerId}", serverId);
        }
    }

    /// <inheritdoc />
    public Task<List<DatabaseBackupStatus>> GetStatusAsync(string serverId, CancellationToken ct = default)
    {
        // Read-only and untracked, ordered worst first just as the alert summary is.
        return _context.DatabaseBackupStatuses
            .AsNoTracking()
            .Where(s => s.ServerId == serverId)
            .OrderByDescending(s => s.Level)
            .ThenBy(s => s.DatabaseName)
            .ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task<List<BackupHistoryEntry>> GetHistoryAsync(string connectionString, string databaseName, int take, CancellationToken ct = default)
    {
        var entries = new List<BackupHistoryEntry>();
        try
        {
            // Everything, including opening the connection, sits inside the try block, so any
            // failure ends reading and returns the entries collected so far.
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(ct);

            const string sql = @"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT TOP (@Take)
                    bs.type,
                    bs.backup_finish_date,
                    CAST(bs.backup_size / 1048576.0 AS FLOAT)            AS SizeMB,
                    CAST(bs.compressed_backup_size / 1048576.0 AS FLOAT) AS CompressedMB,
                    DATEDIFF(second, bs.backup_start_date, bs.backup_finish_date) AS DurationSeconds,
                    bs.is_copy_only,
                    bs.user_name,
                    mf.physical_device_name
                FROM msdb.dbo.backupset bs
                LEFT JOIN msdb.dbo.backupmediafamily mf ON mf.media_set_id = bs.media_set_id
                WHERE bs.database_name = @DatabaseName
                ORDER BY bs.backup_finish_date DESC;";

            await using var command = new SqlCommand(sql, connection);
            // Clamped to 1–500, for example 0 becomes 1. Because of the LEFT JOIN, a backup
            // written to several media families yields one row per device, so TOP limits rows, not
            // backups.
            command.Parameters.Add("@Take", System.Data.SqlDbType.Int).Value = Math.Clamp(take, 1, 500);
            // A length of 128 matches the sysname type used for database names.
            command.Parameters.Add("@DatabaseName", System.Data.SqlDbType.NVarChar, 128).Value = databaseName;
            command.CommandTimeout = 30;

            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The reads below use positions 0–7, which must follow the SELECT column order.
                // The device is null when the join found no media row and is then stored as an
                // empty string.
                var device = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
                // Backup type codes are mapped to readable names, and any other code is passed
                // through unchanged. A missing size or duration becomes 0, while a missing
                // compressed size stays null.
                entries.Add(new BackupHistoryEntry
                {
                    Type = reader.GetString(0) switch
                    {
                        "D" => "Full",
                        "I" => "Differential",
                        "L" => "Log",
                        "F" => "File",
                        "G" => "File differential",
                        "P" => "Partial",
                        "Q" => "Partial differential",
                        var other => other
                    },
                    FinishedAt = reader.GetDateTime(1),
                    SizeMB = reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                    CompressedSizeMB = reader.IsDBNull(3) ? null : reader.GetDouble(3),
                    DurationSeconds = reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4)),
                    IsCopyOnly = !reader.IsDBNull(5) && reader.GetBoolean(5),
                    UserName = reader.IsDBNull(6) ? null : reader.GetString(6),
                    Device = device
                });
            }
        }
        catch (Exception ex)
        {
            // Logged as a warning only, so callers receive an empty or partial list rather than an
            // exception.
            _logger.LogWarning(ex, "Could not read backup history for {Database}", databaseName);
        }

        return entries;
    }

    private static HashSet<string> ParseExcluded(string? csv)
    {
        // For example, " master, ,Model " yields {"master", "Model"} with blank entries dropped,
        // and lookups in it ignore case. A null setting yields an empty set.
        return (csv ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static DateTime? GetNullableDate(SqlDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        // For example, a database with no backup in the lookback window has no Agg row to join, so
        // LastFull and the other backup columns come back as DBNull and become null here.
        return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
    }
}
