/*
 * Records changes on monitored SQL Server instances. HarvestAsync opens one connection to a
 * server, reads new default-trace events past a stored watermark, then compares
 * sys.configurations, global trace flags, user database options and the set of user databases
 * against stored baseline rows, collecting ServerChangeEvent candidates in one shared list.
 * PersistNewAsync fingerprints the candidates, drops duplicates within the batch or already stored
 * for the server, and stages the rest. A single SaveChangesAsync at the end of HarvestAsync then
 * commits the events, the baseline edits and the per-server ChangeHarvestState together. The
 * baseline helpers read that state from the change tracker, so HarvestAsync must load or add it
 * first. GetChangesAsync, GetAnnotationsAsync and GetHarvestStateAsync read stored results back
 * with filtering, paging and a cap.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Captures and analyzes what changed in a SQL Server instance over time.
///
/// Two complementary mechanisms are used:
///  1. Evidence mining from the instance's own default trace (DDL, logins, role
///     changes) — gives attribution and exact timestamps.
///  2. Baseline diffing of configuration, trace flags and database options
///     captured from sys.* views.
///
/// Harvesting is incremental: the default trace is read from a persisted
/// high-water mark and baselines only change when something differs; changes
/// already stored are skipped by fingerprint.
/// </summary>
public class ChangeTrackingService : IChangeTrackingService
{
    /// <summary>
    /// Shared context for the whole harvest: the baseline and persist helpers only stage changes
    /// here, and nothing reaches the database until HarvestAsync calls SaveChangesAsync.
    /// </summary>
    private readonly MonitoringDbContext _db;
    private readonly IMultiServerService _multiServerService;
    private readonly ILogger<ChangeTrackingService> _logger;

    /// <summary>
    /// Timeout for the trace, configuration, trace-flag and database-option queries; the offset and
    /// trace-path lookups use shorter fixed timeouts.
    /// </summary>
    private const int QueryTimeoutSeconds = 60;

    // EventClass values emitted by the default trace that concern schema
    // objects or security principals.
    private const string TraceEventClasses = "46, 47, 164, 104, 105, 108, 110";

    public ChangeTrackingService(MonitoringDbContext db, IMultiServerService multiServerService, ILogger<ChangeTrackingService> logger)
    {
        _db = db;
        _multiServerService = multiServerService;
        _logger = logger;
    }

    // ---------------------------------------------------------------- harvest

    public async Task<int> HarvestAsync(string serverId, CancellationToken ct = default)
    {
        // The server is resolved before the try block, so an unknown id throws to the caller and
        // no harvest state is created for it.
        var servers = await _multiServerService.GetServersAsync();
        var server = servers.FirstOrDefault(s => s.Id == serverId)
                     ?? throw new InvalidOperationException($"Server {serverId} not found");

        // The state is loaded or added before any harvesting because DiffAgainstBaselineAsync
        // finds it through the context's Local view to decide whether this is a first snapshot.
        var state = await _db.ChangeHarvestStates.FirstOrDefaultAsync(s => s.ServerId == serverId, ct);
        if (state == null)
        {
            state = new ChangeHarvestState { ServerId = serverId };
            _db.ChangeHarvestStates.Add(state);
        }
        state.LastHarvestAt = DateTime.UtcNow;

        var candidates = new List<ServerChangeEvent>();

        // Each step appends to candidates. If a later step throws, the events already collected
        // and any baseline edits already staged are still saved below, alongside LastError.
        try
        {
            await using var connection = new SqlConnection(server.ConnectionString);
            await connection.OpenAsync(ct);

            var offsetMinutes = await GetUtcOffsetMinutesAsync(connection, ct);

            if (!state.DefaultTraceUnavailable)
            {
                await HarvestDefaultTraceAsync(connection, serverId, state, offsetMinutes, candidates, ct);
            }

            // Baseline diffs run even when the default trace is unavailable, so configuration
            // tracking keeps working without DDL attribution.
            await HarvestConfigurationAsync(connection, serverId, candidates, ct);
            await HarvestTraceFlagsAsync(connection, serverId, candidates, ct);
            await HarvestDatabaseOptionsAsync(connection, serverId, candidates, ct);

            // LastSuccessAt is set only after every step has finished. On a server's first
            // successful run it is still null while the diffs execute, which is what lets them
            // treat empty baselines as a first snapshot.
            state.LastSuccessAt = DateTime.UtcNow;
            state.LastError = null;
        }
        catch (Exception ex)
        {
            var message = ex.Message ?? ex.GetType().Name;
            // Error text is cut to its first 900 characters, so a long message is stored only as
            // that prefix.
            state.LastError = message.Length > 900 ? message.Substring(0, 900) : message;
            _logger.LogError(ex, "Change harvest failed for server {ServerId} ({ServerName})",
                serverId, server.Name);
        }

        var inserted = await PersistNewAsync(serverId, candidates, ct);

        // Commits the new events, baseline inserts, updates and removals, and the harvest state in
        // one save, including after a caught failure.
        await _db.SaveChangesAsync(ct);

        if (inserted > 0)
        {
            _logger.LogInformation("Change harvest for {ServerName}: {Count} new change(s) recorded.",
                server.Name, inserted);
        }

        return inserted;
    }

    /// <summary>
    /// Minutes by which instance-local time is ahead of UTC; subtracting it
    /// converts instance-local trace timestamps to UTC.
    /// </summary>
    private static async Task<int> GetUtcOffsetMinutesAsync(SqlConnection connection, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(
            "SELECT DATEDIFF(MINUTE, GETUTCDATE(), SYSDATETIME());", connection)
        { CommandTimeout = 10 };
        var result = await cmd.ExecuteScalarAsync(ct);
        // A null or DBNull result is treated as an offset of 0, so the trace timestamps are then
        // used unchanged as UTC.
        return result == null || result == DBNull.Value ? 0 : Convert.ToInt32(result);
    }

    /// <summary>
    /// Reads default-trace rows newer than the stored watermark, turns schema and security events
    /// into candidates, and advances state.LastTraceEventAt. The watermark is kept in
    /// instance-local time, the same clock as StartTime, while the candidates carry UTC.
    /// </summary>
    private async Task HarvestDefaultTraceAsync(
        SqlConnection connection,
        string serverId,
        ChangeHarvestState state,
        int offsetMinutes,
        List<ServerChangeEvent> candidates,
        CancellationToken ct)
    {
        // Resolve the trace file path rather than hardcoding the product default
        // location — the default trace can be renamed or relocated.
        string? tracePath;
        await using (var pathCmd = new SqlCommand(
            "SELECT TOP 1 path FROM sys.traces WHERE is_default = 1;", connection)
        { CommandTimeout = 15 })
        {
            tracePath = await pathCmd.ExecuteScalarAsync(ct) as string;
        }

        if (string.IsNullOrWhiteSpace(tracePath))
        {
            // Once this flag is set, HarvestAsync skips the trace for this server, and nothing in
            // this class resets it.
            state.DefaultTraceUnavailable = true;
            _logger.LogInformation(
                "Server {ServerId} has no default trace; change tracking falls back to configuration " +
                "diffing only. Enable it with sp_configure 'default trace enabled', 1 to capture DDL.",
                serverId);
            return;
        }

        // First run for this server: skip backfilling history that may
        // include changes made before monitoring started — baseline
        // everything from now on.
        var isFirstRun = state.LastTraceEventAt == null;
        // Without a watermark, the start point is the current UTC time plus the offset, which
        // approximates instance-local now and matches the clock of StartTime.
        var since = state.LastTraceEventAt ?? DateTime.UtcNow.AddMinutes(offsetMinutes);
        // The event class list is spliced in from a constant, while the path and watermark are
        // passed as parameters. The ORDER BY returns rows oldest first.
        const string sql = $@"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT
                    t.StartTime,
                    t.EventClass,
                    ISNULL(t.DatabaseName, '')    AS DatabaseName,
                    ISNULL(t.ObjectName, '')      AS ObjectName,
                    ISNULL(t.ObjectType, 0)       AS ObjectType,
                    ISNULL(t.LoginName, '')       AS LoginName,
                    ISNULL(t.HostName, '')        AS HostName,
                    ISNULL(t.ApplicationName, '') AS ApplicationName,
                    ISNULL(t.TargetLoginName, '') AS TargetLoginName,
                    ISNULL(t.RoleName, '')        AS RoleName
                FROM sys.fn_trace_gettable(@path, DEFAULT) t
                WHERE t.EventClass IN ({TraceEventClasses})
                  AND t.StartTime > @since
                ORDER BY t.StartTime;";

        await using var command = new SqlCommand(sql, connection) { CommandTimeout = QueryTimeoutSeconds };
        command.Parameters.AddWithValue("@path", tracePath);
        command.Parameters.AddWithValue("@since", since);

        // Starts at since, so when no rows come back the watermark is written back unchanged
        // rather than cleared.
        DateTime? maxSeen = since;
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var startTime = reader.GetDateTime(reader.GetOrdinal("StartTime"));
            // The maximum StartTime is tracked before the first-run skip, so the first run still
            // advances the watermark even though it emits nothing.
            if (maxSeen == null || startTime > maxSeen)
            {
                maxSeen = startTime;
            }

            if (isFirstRun)
            {
                continue;
            }

            var eventClass = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("EventClass")));
            var databaseName = reader.GetString(reader.GetOrdinal("DatabaseName"));
            var objectName = reader.GetString(reader.GetOrdinal("ObjectName"));
            var objectType = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("ObjectType")));
            var loginName = reader.GetString(reader.GetOrdinal("LoginName"));
            var hostName = reader.GetString(reader.GetOrdinal("HostName"));
            var appName = reader.GetString(reader.GetOrdinal("ApplicationName"));
            var targetLogin = reader.GetString(reader.GetOrdinal("TargetLoginName"));
            var roleName = reader.GetString(reader.GetOrdinal("RoleName"));

            // Converts local trace time to UTC. For example, with an offset of 120, a StartTime of
            // 10:00 becomes 08:00.
            var occurredAt = startTime.AddMinutes(-offsetMinutes);

            // Classes 46, 47 and 164 go to BuildSchemaEvent, and 104, 105, 108 and 110 go to
            // BuildSecurityEvent. A builder may return null for an unnamed row, in which case the
            // row is dropped.
            ServerChangeEvent? candidate = eventClass switch
            {
                46 or 47 or 164 => BuildSchemaEvent(serverId, occurredAt, eventClass,
                    databaseName, objectName, objectType, loginName, hostName, appName),
                104 or 105 or 108 or 110 => BuildSecurityEvent(serverId, occurredAt, eventClass,
                    databaseName, targetLogin, roleName, loginName, hostName, appName),
                _ => null
            };

            if (candidate != null)
            {
                candidates.Add(candidate);
            }
        }

        // Assigned only after the reader is exhausted. If reading throws part-way through, the
        // watermark is not moved, and the next harvest re-reads from the old point; fingerprints
        // then filter out any repeats.
        state.LastTraceEventAt = maxSeen;
    }

    private static ServerChangeEvent? BuildSchemaEvent(
        string serverId, DateTime occurredAt, int eventClass,
        string databaseName, string objectName, int objectType,
        string loginName, string hostName, string appName)
    {
        // Rows without an object name yield no event.
        if (string.IsNullOrWhiteSpace(objectName))
        {
            return null;
        }

        var changeType = eventClass switch
        {
            46 => "Created",
            47 => "Deleted",
            164 => "Altered",
            _ => "Changed"
        };

        var objectTypeName = ChangeSeverityEvaluator.DescribeObjectType(objectType);

        return new ServerChangeEvent
        {
            ServerId = serverId,
            OccurredAt = occurredAt,
            Category = ChangeCategory.SchemaObject,
            Severity = ChangeSeverityEvaluator.ForSchemaObject(changeType),
            DatabaseName = NullIfEmpty(databaseName),
            ObjectName = objectName,
            ChangeType = changeType,
            NewValue = NullIfEmpty(objectTypeName),
            LoginName = NullIfEmpty(loginName),
            HostName = NullIfEmpty(hostName),
            ApplicationName = NullIfEmpty(appName),
            Source = "DefaultTrace"
        };
    }

    private static ServerChangeEvent? BuildSecurityEvent(
        string serverId, DateTime occurredAt, int eventClass,
        string databaseName, string targetLogin, string roleName,
        string loginName, string hostName, string appName)
    {
        // The target login is preferred as the object name, and the role name is used when it is
        // blank. A row with neither yields no event.
        var name = !string.IsNullOrWhiteSpace(targetLogin) ? targetLogin : roleName;
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var changeType = eventClass switch
        {
            104 => "Created",
            105 => "Deleted",
            108 => "RoleChanged",
            110 => "RoleChanged", // secrole: principal → database role membership
            _ => "Changed"
        };

        return new ServerChangeEvent
        {
            ServerId = serverId,
            OccurredAt = occurredAt,
            Category = ChangeCategory.SecurityPrincipal,
            Severity = ChangeSeverity.Notable,
            DatabaseName = NullIfEmpty(databaseName),
            ObjectName = name,
            ChangeType = changeType,
            NewValue = NullIfEmpty(roleName),
            LoginName = NullIfEmpty(loginName),
            HostName = NullIfEmpty(hostName),
            ApplicationName = NullIfEmpty(appName),
            Source = "DefaultTrace"
        };
    }

    // --------------------------------------------------------- config / flags

    private async Task HarvestConfigurationAsync(
        SqlConnection connection,
        string serverId,
        List<ServerChangeEvent> candidates,
        CancellationToken ct)
    {
        // Keys are configuration names, compared case-insensitively to match the baseline
        // dictionary built in DiffAgainstBaselineAsync.
        var live = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        const string sql = @"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT name, CAST(value_in_use AS NVARCHAR(64)) AS ValueInUse
                FROM sys.configurations
                ORDER BY name;";

        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = QueryTimeoutSeconds };
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            live[reader.GetString(0)] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
        }

        // Without treatMissingAsRemoved, a configuration name that appears or disappears only
        // adjusts the baseline; events come only from changed values. OccurredAt is the detection
        // time, because the catalog does not record when a value changed.
        await DiffAgainstBaselineAsync(serverId, "Configuration", null, live, candidates,
            (key, oldV, newV) => new ServerChangeEvent
            {
                ServerId = serverId,
                OccurredAt = DateTime.UtcNow,
                Category = ChangeCategory.ServerConfiguration,
                Severity = ChangeSeverityEvaluator.ForConfiguration(key, oldV, newV),
                ObjectName = key,
                ChangeType = "ValueChanged",
                OldValue = oldV,
                NewValue = newV,
                Source = "ConfigDiff"
            }, ct);
    }

    private async Task HarvestTraceFlagsAsync(
        SqlConnection connection,
        string serverId,
        List<ServerChangeEvent> candidates,
        CancellationToken ct)
    {
        var live = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Captures DBCC TRACESTATUS output through a temp table so it can be filtered to
            // global flags and returned as an ordinary result set.
            const string sql = @"
                SET NOCOUNT ON;
                IF OBJECT_ID('tempdb..#tf') IS NOT NULL DROP TABLE #tf;
                CREATE TABLE #tf (TraceFlag INT, Status INT, Global INT, [Session] INT);
                INSERT INTO #tf EXEC('DBCC TRACESTATUS(-1) WITH NO_INFOMSGS');
                SELECT TraceFlag, Status FROM #tf WHERE Global = 1;
                DROP TABLE #tf;";

            await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = QueryTimeoutSeconds };
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var flag = Convert.ToInt32(reader.GetValue(0));
                var status = Convert.ToInt32(reader.GetValue(1));
                // Keys are flag numbers as invariant-culture strings. Only status 1 maps to On.
                live[flag.ToString(System.Globalization.CultureInfo.InvariantCulture)] = status == 1 ? "On" : "Off";
            }
        }
        catch (SqlException ex)
        {
            // DBCC TRACESTATUS requires sysadmin; without it we simply skip
            // trace flag tracking for this server rather than failing the
            // whole harvest.
            _logger.LogDebug(ex, "Trace flag probe unavailable on server {ServerId} (needs sysadmin).", serverId);
            // Returning here skips the diff entirely, so a failed probe leaves the stored
            // trace-flag baselines untouched instead of reporting every flag as removed.
            return;
        }

        // With treatMissingAsRemoved, a newly listed flag arrives as (key, null, On) and becomes
        // Enabled, and a vanished flag arrives with Absent, which is not On, so it becomes
        // Disabled.
        await DiffAgainstBaselineAsync(serverId, "TraceFlag", null, live, candidates,
            (key, oldV, newV) =>
            {
                var enabled = string.Equals(newV, "On", StringComparison.OrdinalIgnoreCase);
                int.TryParse(key, out var flag);
                return new ServerChangeEvent
                {
                    ServerId = serverId,
                    OccurredAt = DateTime.UtcNow,
                    Category = ChangeCategory.TraceFlag,
                    Severity = ChangeSeverityEvaluator.ForTraceFlag(flag, enabled),
                    ObjectName = $"TF {key}",
                    ChangeType = enabled ? "Enabled" : "Disabled",
                    OldValue = oldV,
                    NewValue = newV,
                    Source = "ConfigDiff"
                };
            }, ct, treatMissingAsRemoved: true);
    }

    /// <summary>
    /// Flattens each user database's option columns into keys of the form database|column. For
    /// example, Sales|recovery_model_desc with value FULL.
    /// </summary>
    private async Task HarvestDatabaseOptionsAsync(
        SqlConnection connection,
        string serverId,
        List<ServerChangeEvent> candidates,
        CancellationToken ct)
    {
        var live = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var seenDatabases = new List<string>();

        const string sql = @"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT
                    name,
                    recovery_model_desc,
                    CAST(compatibility_level AS NVARCHAR(10))  AS compatibility_level,
                    CAST(is_auto_shrink_on AS BIT)             AS is_auto_shrink_on,
                    CAST(is_auto_close_on AS BIT)              AS is_auto_close_on,
                    page_verify_option_desc,
                    CAST(is_read_committed_snapshot_on AS BIT) AS is_read_committed_snapshot_on,
                    snapshot_isolation_state_desc,
                    CAST(is_auto_create_stats_on AS BIT)       AS is_auto_create_stats_on,
                    CAST(is_auto_update_stats_on AS BIT)       AS is_auto_update_stats_on,
                    CAST(is_encrypted AS BIT)                  AS is_encrypted,
                    CAST(is_cdc_enabled AS BIT)                AS is_cdc_enabled,
                    CAST(is_broker_enabled AS BIT)             AS is_broker_enabled,
                    CAST(is_read_only AS BIT)                  AS is_read_only,
                    state_desc
                FROM sys.databases
                WHERE database_id > 4
                ORDER BY name;";

        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = QueryTimeoutSeconds };
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var dbName = reader.GetString(0);
            seenDatabases.Add(dbName);

            // Column 0 is the name, so every later column, read by its result-set name, becomes
            // one option key.
            for (var i = 1; i < reader.FieldCount; i++)
            {
                var column = reader.GetName(i);
                var value = reader.IsDBNull(i) ? string.Empty : reader.GetValue(i)?.ToString() ?? string.Empty;
                live[$"{dbName}|{column}"] = value;
            }
        }

        await DiffAgainstBaselineAsync(serverId, "DatabaseOption", null, live, candidates,
            (key, oldV, newV) =>
            {
                // Splits at the first separator only, giving the database name and the column
                // name.
                var parts = key.Split('|', 2);
                var dbName = parts[0];
                var option = parts.Length > 1 ? parts[1] : key;
                return new ServerChangeEvent
                {
                    ServerId = serverId,
                    OccurredAt = DateTime.UtcNow,
                    Category = ChangeCategory.DatabaseOption,
                    Severity = ChangeSeverityEvaluator.ForDatabaseOption(option, oldV, newV),
                    DatabaseName = dbName,
                    ObjectName = option,
                    ChangeType = "ValueChanged",
                    OldValue = oldV,
                    NewValue = newV,
                    Source = "ConfigDiff"
                };
            }, ct);

        // Runs after the option diff so the list of databases seen in this snapshot drives the
        // created and deleted detection.
        await TrackDatabaseLifecycleAsync(serverId, seenDatabases, candidates, ct);
    }

    private async Task TrackDatabaseLifecycleAsync(
        string serverId,
        List<string> liveDatabases,
        List<ServerChangeEvent> candidates,
        CancellationToken ct)
    {
        // Each database maps to the constant Present, so its value never differs from the
        // baseline. Only appearance, reported as (key, null, Present), becomes Created, and
        // disappearance, reported with Absent, becomes Deleted.
        var live = liveDatabases.ToDictionary(d => d, _ => "Present", StringComparer.OrdinalIgnoreCase);

        await DiffAgainstBaselineAsync(serverId, "Database", null, live, candidates,
            (key, oldV, newV) =>
            {
                var changeType = newV == "Absent" ? "Deleted" : "Created";
                return new ServerChangeEvent
                {
                    ServerId = serverId,
                    OccurredAt = DateTime.UtcNow,
                    Category = ChangeCategory.DatabaseLifecycle,
                    Severity = ChangeSeverityEvaluator.ForDatabaseLifecycle(changeType),
                    DatabaseName = key,
                    ObjectName = key,
                    ChangeType = changeType,
                    OldValue = oldV,
                    NewValue = newV,
                    Source = "ConfigDiff"
                };
            }, ct, treatMissingAsRemoved: true);
    }

    /// <summary>
    /// Compares a snapshot of live values against the stored baseline for a
    /// scope, maintaining the baseline and accumulating change candidates.
    /// The first-ever snapshot only establishes the baseline (no changes emitted).
    /// Afterwards changed values are always reported; items that appear or
    /// disappear are reported only when treatMissingAsRemoved is set.
    /// </summary>
    private async Task DiffAgainstBaselineAsync(
        string serverId,
        string scope,
        string? databaseName,
        Dictionary<string, string> live,
        List<ServerChangeEvent> candidates,
        Func<string, string?, string, ServerChangeEvent> factory,
        CancellationToken ct,
        bool treatMissingAsRemoved = false)
    {
        // Loads every baseline row for the server and scope. These are tracked entities, so
        // changing Value and CapturedAt below updates them on the final save.
        var existing = await _db.ServerConfigBaselines
            .Where(b => b.ServerId == serverId && b.Scope == scope)
            .ToListAsync(ct);

        // A scope counts as a first snapshot only when it has no rows and the server has never
        // completed a harvest. A scope that becomes empty later, for example when the last flag is
        // turned off, still reports additions afterwards.
        var isFirstSnapshot = existing.Count == 0 &&
            _db.ChangeHarvestStates.Local.FirstOrDefault(s => s.ServerId == serverId)?.LastSuccessAt == null;
        var baselines = existing.ToDictionary(b => b.SettingKey, StringComparer.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;

        foreach (var (key, value) in live)
        {
            if (baselines.TryGetValue(key, out var baselineRow))
            {
                // Ordinal comparison, so a change in letter case alone counts as a change, even
                // though keys match case-insensitively.
                if (!string.Equals(baselineRow.Value, value, StringComparison.Ordinal))
                {
                    candidates.Add(factory(key, baselineRow.Value, value));
                    baselineRow.Value = value;
                    baselineRow.CapturedAt = now;
                }
                // Removing matched keys leaves only baselines whose keys are absent from the live
                // snapshot.
                baselines.Remove(key);
            }
            else
            {
                _db.ServerConfigBaselines.Add(new ServerConfigBaseline
                {
                    ServerId = serverId,
                    Scope = scope,
                    SettingKey = key,
                    DatabaseName = databaseName,
                    Value = value,
                    CapturedAt = now
                });

                if (!isFirstSnapshot && treatMissingAsRemoved)
                {
                    candidates.Add(factory(key, null, value));
                }
            }
        }

        // anything left in baselines was present before but is gone now
        foreach (var removed in baselines.Values)
        {
            if (!isFirstSnapshot && treatMissingAsRemoved)
            {
                candidates.Add(factory(removed.SettingKey, removed.Value, "Absent"));
            }

            // Baseline rows for vanished keys are always deleted, even when no event is emitted
            // for them.
            _db.ServerConfigBaselines.Remove(removed);
        }
    }

    // ------------------------------------------------------------- persist

    /// <summary>
    /// Identifies a change by category, database, object, change type and the
    /// occurrence time truncated to whole seconds, so changes that were
    /// already stored can be skipped.
    /// </summary>
    internal static string BuildFingerprint(ServerChangeEvent ev)
    {
        // Drops sub-second ticks and keeps the Kind. For example, 12:34:56.789 becomes 12:34:56,
        // so two identical changes within the same second share one fingerprint.
        var timeBucket = new DateTime(ev.OccurredAt.Ticks - (ev.OccurredAt.Ticks % TimeSpan.TicksPerSecond), ev.OccurredAt.Kind);
        return string.Join('|',
            ev.Category.ToString(),
            ev.DatabaseName ?? "-",
            ev.ObjectName,
            ev.ChangeType,
            timeBucket.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Stages only candidates whose fingerprint is new for this server and returns how many were
    /// staged. It does not save them.
    /// </summary>
    private async Task<int> PersistNewAsync(string serverId, List<ServerChangeEvent> candidates, CancellationToken ct)
    {
        if (candidates.Count == 0)
        {
            return 0;
        }

        foreach (var c in candidates)
        {
            // The fingerprint is built before ObjectName is cut to 400 characters, so it reflects
            // the full name.
            c.Fingerprint = BuildFingerprint(c);
            c.DetectedAt = DateTime.UtcNow;
            c.ObjectName = Truncate(c.ObjectName, 400);
            c.OldValue = Truncate(c.OldValue, 400);
            c.NewValue = Truncate(c.NewValue, 400);
        }

        // dedupe within the batch itself before consulting the database
        var deduped = candidates
            .GroupBy(c => c.Fingerprint, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();

        var fingerprints = deduped.Select(c => c.Fingerprint).ToList();
        // The Contains over the fingerprint list is translated into a SQL IN list by Entity
        // Framework, scoped to this server's rows.
        var existing = await _db.ServerChangeEvents
            .Where(e => e.ServerId == serverId && fingerprints.Contains(e.Fingerprint))
            .Select(e => e.Fingerprint)
            .ToListAsync(ct);

        // HashSet gives O(1) membership checks during the filter, where List.Contains
        // would make this O(n*m).
        var knownSet = new HashSet<string>(existing, StringComparer.Ordinal);
        var fresh = deduped.Where(c => !knownSet.Contains(c.Fingerprint)).ToList();
        if (fresh.Count > 0)
        {
            _db.ServerChangeEvents.AddRange(fresh);
        }
        return fresh.Count;
    }

    // ----------------------------------------------------------- query side

    public async Task<(List<ServerChangeEvent> Events, int TotalCount)> GetChangesAsync(
        string? serverId,
        DateTime fromUtc,
        DateTime toUtc,
        IReadOnlyCollection<ChangeCategory>? categories,
        ChangeSeverity? minSeverity,
        string? search,
        int page,
        int pageSize,
        CancellationToken ct = default)
    {
        // Both bounds of the time window are inclusive.
        var query = _db.ServerChangeEvents.Where(e => e.OccurredAt >= fromUtc && e.OccurredAt <= toUtc);

        if (!string.IsNullOrEmpty(serverId))
        {
            query = query.Where(e => e.ServerId == serverId);
        }

        // A null or empty category collection means no category filter.
        if (categories != null && categories.Count > 0)
        {
            var categoryList = categories.ToArray();
            query = query.Where(e => categoryList.Contains(e.Category));
        }

        if (minSeverity.HasValue)
        {
            // Relies on the numeric order of ChangeSeverity, so higher members are treated as more
            // severe.
            query = query.Where(e => e.Severity >= minSeverity.Value);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            query = query.Where(e =>
                e.ObjectName.Contains(term) ||
                (e.DatabaseName != null && e.DatabaseName.Contains(term)) ||
                (e.LoginName != null && e.LoginName.Contains(term)));
        }

        // The total is counted over the filtered query before paging, so it reflects all matches,
        // not just one page.
        var total = await query.CountAsync(ct);
        var items = await query
            .OrderByDescending(e => e.OccurredAt)
            .ThenByDescending(e => e.Id)
            .Skip(Math.Max(0, page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        return (items, total);
    }

    /// <summary>
    /// Change context mapped onto a chart time series. Capped so a
    /// pathologically chatty server cannot bloat chart payloads.
    /// </summary>
    public async Task<List<ChangeAnnotation>> GetAnnotationsAsync(
        string serverId,
        DateTime fromUtc,
        DateTime toUtc,
        ChangeSeverity minSeverity,
        CancellationToken ct = default)
    {
        // The 200-row cap is applied after sorting by severity, so a crowded window keeps its most
        // severe changes, and the result is not in strict time order.
        return await _db.ServerChangeEvents
            .Where(e => e.ServerId == serverId && e.OccurredAt >= fromUtc && e.OccurredAt <= toUtc && e.Severity >= minSeverity)
            .OrderByDescending(e => e.Severity)
            .ThenBy(e => e.OccurredAt)
            .Take(200)
            .Select(e => new ChangeAnnotation
            {
                OccurredAt = e.OccurredAt,
                Category = e.Category,
                Severity = e.Severity,
                DatabaseName = e.DatabaseName,
                ObjectName = e.ObjectName,
                ChangeType = e.ChangeType,
                OldValue = e.OldValue,
                NewValue = e.NewValue
            })
            .ToListAsync(ct);
    }

    public async Task<ChangeHarvestState?> GetHarvestStateAsync(string serverId, CancellationToken ct = default)
    {
        // Returned untracked, so changes a caller makes to it are not saved by a later harvest in
        // this context.
        return await _db.ChangeHarvestStates.AsNoTracking().FirstOrDefaultAsync(s => s.ServerId == serverId, ct);
    }

    /// <summary>
    /// Whitespace-only strings also become null.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// The attribute tells callers the result is non-null whenever the input is, so truncating a
    /// required ObjectName needs no null handling.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("value")]
    private static string? Truncate(string? value, int max) =>
        value == null || value.Length <= max ? value : value.Substring(0, max);
}
