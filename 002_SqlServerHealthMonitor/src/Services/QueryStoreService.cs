/*
 * Collects Query Store runtime statistics from the user databases of one monitored SQL Server,
 * turns queries whose plans changed for the worse into regression rows, and stores the outcome as
 * a collection run. CollectAsync saves a Running run row first, then CollectFromServerAsync opens
 * one connection, reads server facts, lists databases and, for each database, checks Query Store
 * state, reads per-plan stats and passes each query's plans to QueryStoreRegressionEvaluator. A
 * failure inside one database becomes a skip record on the run instead of ending the collection.
 * The skips and regressions added to the tracked run are written by the final save in
 * CollectAsync. The read-side methods query stored runs and regressions without tracking, and
 * GetPlanXmlAsync fetches a single plan's XML live from the server.
 */
using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Collects Query Store statistics per server and detects plan regressions.
///
///   - one connection per server, changed between databases with ChangeDatabaseAsync,
///   - a new SqlCommand for every database,
///   - every DB access is wrapped in its own try/catch and produces a SKIP reason,
///   - CancellationToken is honoured throughout.
/// </summary>
public class QueryStoreService : IQueryStoreService
{
    /// <summary>SQL Server 2016 (13.x) is the first version with Query Store. Older
    /// servers are skipped rather than letting the catalog-view queries fail.</summary>
    private const int MinimumMajorVersion = 13;

    /// <summary>SERVERPROPERTY('EngineEdition') value for Azure SQL Database.</summary>
    private const int AzureSqlDatabaseEngineEdition = 5;

    /// <summary>
    /// Shared by collection and the read side; CollectAsync saves on it twice, so the run it adds
    /// stays tracked between the first save and the final one.
    /// </summary>
    private readonly MonitoringDbContext _db;
    private readonly IMultiServerService _multiServer;
    /// <summary>
    /// Read through CurrentValue once per collection, so a settings change applies to the next run
    /// while the current run keeps one snapshot throughout.
    /// </summary>
    private readonly IOptionsMonitor<QueryStoreSettings> _settings;
    private readonly ILogger<QueryStoreService> _logger;

    public QueryStoreService(
        MonitoringDbContext db,
        IMultiServerService multiServer,
        IOptionsMonitor<QueryStoreSettings> settings,
        ILogger<QueryStoreService> logger)
    {
        _db = db;
        _multiServer = multiServer;
        _settings = settings;
        _logger = logger;
    }

    // ------------------------------------------------------------------
    // Collection
    // ------------------------------------------------------------------

    public async Task<QueryStoreCollectionRun> CollectAsync(
        string serverId, bool triggeredManually, CancellationToken ct = default)
    {
        // An unknown id throws here, before any run row is written, so no run is recorded for it.
        var servers = await _multiServer.GetServersAsync();
        var server = servers.FirstOrDefault(s => s.Id == serverId)
                     ?? throw new InvalidOperationException($"Server {serverId} not found");

        var settings = _settings.CurrentValue;
        // Clamped to at least one hour, e.g. a configured 0 or -5 becomes 1; the clamped value is
        // stored on the run and later drives both the window start and the evaluator.
        var lookbackHours = Math.Max(1, settings.LookbackHours);

        var run = new QueryStoreCollectionRun
        {
            ServerId = serverId,
            StartedAt = DateTime.UtcNow,
            Status = QueryStoreRunStatus.Running,
            LookbackHours = lookbackHours,
            TriggeredManually = triggeredManually
        };
        // The row is saved as Running before any server work so GetRunningRunAsync can see a
        // collection in progress; this save takes the token, so cancelling before it leaves no row
        // at all.
        _db.QueryStoreCollectionRuns.Add(run);
        await _db.SaveChangesAsync(ct);

        var sw = Stopwatch.StartNew();
        try
        {
            await CollectFromServerAsync(server, run, settings, ct);
            run.CompletedAt = DateTime.UtcNow;
            // Any skip makes the run Partial, including the server-level version skip and a
            // database with NoData, so a run with no errors can still end Partial.
            run.Status = run.DatabasesSkipped > 0
                ? QueryStoreRunStatus.Partial
                : QueryStoreRunStatus.Succeeded;
            _logger.LogInformation(
                "Query Store collection for {ServerName} finished in {Ms} ms — {Status}, {Count} regression(s), {Scanned} DB(s) read, {Skipped} skipped.",
                server.Name, sw.ElapsedMilliseconds, run.Status, run.ItemCount, run.DatabasesScanned, run.DatabasesSkipped);
        }
        catch (Exception ex)
        {
            // This catch also receives the OperationCanceledException thrown by the per-database
            // cancellation check, so a cancelled run is recorded as Failed.
            run.CompletedAt = DateTime.UtcNow;
            run.Status = QueryStoreRunStatus.Failed;
            // Falls back to the exception type name when there is no message, and the stored text
            // is cut to its first 1900 characters.
            var msg = ex.Message ?? ex.GetType().Name;
            run.ErrorMessage = msg.Length > 1900 ? msg.Substring(0, 1900) : msg;
            _logger.LogError(ex, "Query Store collection for {ServerName} failed after {Ms} ms",
                server.Name, sw.ElapsedMilliseconds);
        }

        // This save runs after both success and failure, so the run row written as Running above
        // is always updated; it does not take the token, so a cancelled run still has its final
        // status persisted.
        await _db.SaveChangesAsync(CancellationToken.None);
        return run;
    }

    private async Task CollectFromServerAsync(
        SqlServerInstance server,
        QueryStoreCollectionRun run,
        QueryStoreSettings settings,
        CancellationToken ct)
    {
        // Copies the stored connection string but forces a 10-second connect timeout, whatever the
        // stored string says.
        var builder = new SqlConnectionStringBuilder(server.ConnectionString)
        {
            ConnectTimeout = 10
        };

        // Disposed when the method leaves, on the early version-skip return and on an exception
        // alike.
        await using var connection = new SqlConnection(builder.ConnectionString);

        // Open() sits OUTSIDE any per-database try/catch: a failure here propagates out of
        // CollectFromServerAsync and CollectAsync marks the whole run Failed.
        await connection.OpenAsync(ct);

        // Read the version, the engine edition and the starting database once, BEFORE the
        // per-database loop switches the connection's database.
        var (serverMajorVersion, engineEdition, startDatabase) = await ReadServerFactsAsync(connection, ct);

        // Query Store needs SQL Server 2016 or later.
        // Older servers do not have the catalog views at all.
        if (serverMajorVersion > 0 && serverMajorVersion < MinimumMajorVersion)
        {
            // The skip uses the placeholder name "(server)" and sets DatabasesSkipped to 1, so the
            // run ends Partial with zero databases scanned. A major version of 0, meaning it could
            // not be read, bypasses this check and collection goes on.
            run.Skips.Add(new QueryStoreSkip
            {
                DatabaseName = "(server)",
                Reason = QueryStoreSkipReason.VersionTooOld,
                Detail = $"SQL Server major version {serverMajorVersion}; Query Store requires 2016 (13) or later."
            });
            run.DatabasesSkipped = 1;
            return;
        }

        // On Azure SQL Database (EngineEdition 5) only the connected database is read,
        // so there is nothing to enumerate.
        var databases = engineEdition == AzureSqlDatabaseEngineEdition
            ? new List<string> { startDatabase }
            : await ListUserDatabasesAsync(connection, ct);

        // Computed once so every database is read over the same window; e.g. a lookback of 24 at
        // 12:00 UTC gives a start of 12:00 UTC the day before.
        var since = DateTimeOffset.UtcNow.AddHours(-run.LookbackHours);
        // Built once and shared by every query evaluation in the run.
        var thresholds = settings.ToThresholds();

        foreach (var databaseName in databases)
        {
            // Checked outside the try, so cancellation between databases escapes to CollectAsync
            // and fails the whole run; cancellation during a database read is caught below and
            // recorded as a Timeout skip instead.
            ct.ThrowIfCancellationRequested();
            // Restarted for each database; its value becomes ElapsedMs on that database's skip
            // row.
            var sw = Stopwatch.StartNew();

            try
            {
                if (engineEdition != AzureSqlDatabaseEngineEdition)
                {
                    // A database that cannot be entered throws here and lands in the catch as a
                    // skip; on Azure SQL Database the list holds only the connected database, so
                    // no switch is needed.
                    await connection.ChangeDatabaseAsync(databaseName, ct);
                }

                // One read of the settings row gates everything below. A database whose Query Store
                // is not READ_WRITE is skipped explicitly instead of being reported as having
                // "no regressions detected".
                var (gateSkip, gateDetail) = await ReadQueryStoreStateAsync(connection, settings, ct);
                if (gateSkip != null)
                {
                    run.Skips.Add(new QueryStoreSkip
                    {
                        DatabaseName = databaseName,
                        Reason = gateSkip.Value,
                        Detail = gateDetail,
                        ElapsedMs = sw.ElapsedMilliseconds
                    });
                    run.DatabasesSkipped++;
                    continue;
                }

                // Only queries with more than one plan in the window come back, because a single
                // plan cannot be compared with a baseline.
                var queries = await ReadPlanStatsAsync(connection, settings, since, ct);

                // Empty means no query had two or more executed plans in the window; this counts
                // toward DatabasesSkipped, not DatabasesScanned.
                if (queries.Count == 0)
                {
                    run.Skips.Add(new QueryStoreSkip
                    {
                        DatabaseName = databaseName,
                        Reason = QueryStoreSkipReason.NoData,
                        ElapsedMs = sw.ElapsedMilliseconds
                    });
                    run.DatabasesSkipped++;
                    continue;
                }

                var found = 0;
                foreach (var query in queries)
                {
                    // The evaluator returns null when the query shows no regression, otherwise a
                    // candidate naming a current and a baseline plan.
                    var candidate = QueryStoreRegressionEvaluator.Evaluate(query.Plans, run.LookbackHours, thresholds);
                    if (candidate == null)
                    {
                        continue;
                    }

                    // Rows are attached to the run's collection and are persisted only by the
                    // final save in CollectAsync.
                    run.Regressions.Add(ToRow(server.Id, databaseName, query, candidate));
                    found++;
                }

                // Counted once the stats were read and were not empty, even when found stays at
                // zero.
                run.DatabasesScanned++;
                _logger.LogDebug(
                    "Query Store: {Database} on {Server} — {Queries} quer(ies) with several plans, {Found} regression(s), {Ms} ms.",
                    databaseName, server.Name, queries.Count, found, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                var (reason, detail) = Classify(ex);
                run.Skips.Add(new QueryStoreSkip
                {
                    DatabaseName = databaseName,
                    Reason = reason,
                    Detail = detail,
                    ElapsedMs = sw.ElapsedMilliseconds
                });
                run.DatabasesSkipped++;
                _logger.LogWarning(ex, "Query Store read failed for {Database} on {Server}",
                    databaseName, server.Name);
            }
        }

        // Reached only when the loop completes; the version-skip return and an exception leaving
        // the loop both bypass it.
        run.ItemCount = run.Regressions.Count;
    }

    /// <summary>
    /// Flattens a query and its candidate into a stored row; the force failure reason prefers the
    /// current plan's and falls back to the baseline plan's.
    /// </summary>
    private static QueryStoreRegression ToRow(
        string serverId, string databaseName, QueryStoreQueryStats query, QueryStoreRegressionCandidate candidate)
    {
        return new QueryStoreRegression
        {
            ServerId = serverId,
            DatabaseName = databaseName,
            QueryId = query.QueryId,
            QueryHash = query.QueryHash,
            CurrentPlanId = candidate.Current.PlanId,
            BaselinePlanId = candidate.Baseline.PlanId,
            CurrentAvgDurationMs = candidate.Current.AvgDurationMs,
            BaselineAvgDurationMs = candidate.Baseline.AvgDurationMs,
            CurrentAvgCpuMs = candidate.Current.AvgCpuMs,
            BaselineAvgCpuMs = candidate.Baseline.AvgCpuMs,
            CurrentExecutions = candidate.Current.Executions,
            BaselineExecutions = candidate.Baseline.Executions,
            RegressionFactor = candidate.RegressionFactor,
            EstimatedImpactSecondsPerHour = candidate.EstimatedImpactSecondsPerHour,
            CurrentFirstSeenUtc = candidate.Current.FirstSeenUtc,
            BaselineLastSeenUtc = candidate.Baseline.LastSeenUtc,
            CurrentPlanIsForced = candidate.Current.IsForced,
            ForceFailureReason = candidate.Current.ForceFailureReason ?? candidate.Baseline.ForceFailureReason,
            QueryTextSample = query.QueryTextSample,
            ObjectName = query.ObjectName
        };
    }

    /// <summary>
    /// One round trip for what the loop needs to know about the server and the connection:
    /// the major version, the engine edition, and the connection's current database.
    /// </summary>
    private static async Task<(int MajorVersion, int EngineEdition, string CurrentDatabase)> ReadServerFactsAsync(
        SqlConnection connection, CancellationToken ct)
    {
        // ProductMajorVersion and EngineEdition are cast to INT so the reader can convert them
        // directly; the 10-second command timeout is independent of the configured Query Store
        // timeout.
        await using var command = new SqlCommand(@"
                SELECT
                    CAST(SERVERPROPERTY('ProductMajorVersion') AS INT) AS MajorVersion,
                    CAST(SERVERPROPERTY('EngineEdition') AS INT)       AS EngineEdition,
                    DB_NAME()                                          AS CurrentDatabase;", connection)
        {
            CommandTimeout = 10
        };

        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            // With no row the version is 0, which bypasses the version check, and the edition is
            // 0, which is not Azure, so the caller goes on to enumerate databases.
            return (0, 0, "master");
        }

        // Convert.ToInt32 accepts whatever integer type the provider returns; a NULL becomes 0 and
        // takes the same path as an unread version.
        var majorVersion = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
        var engineEdition = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
        var currentDatabase = reader.IsDBNull(2) ? "master" : reader.GetString(2);
        return (majorVersion, engineEdition, currentDatabase);
    }

    /// <summary>
    /// Lists the online, writable user databases the login can access; system databases
    /// (database_id 1-4) are excluded.
    /// </summary>
    private static async Task<List<string>> ListUserDatabasesAsync(
        SqlConnection connection, CancellationToken ct)
    {
        var databases = new List<string>();

        // state = 0 keeps only online databases, and HAS_DBACCESS drops databases the login cannot
        // enter; ORDER BY name fixes the order in which databases are processed and logged.
        await using var command = new SqlCommand(@"
                SELECT name
                FROM sys.databases
                WHERE database_id > 4
                  AND state = 0
                  AND is_read_only = 0
                  AND HAS_DBACCESS(name) = 1
                ORDER BY name;", connection)
        {
            CommandTimeout = 15
        };

        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            databases.Add(reader.GetString(0));
        }

        return databases;
    }

    /// <summary>
    /// A database whose Query Store is not READ_WRITE would otherwise be reported as
    /// "no regressions detected". Returned as (skip, detail); skip is null when the database
    /// can be read.
    /// </summary>
    /// <remarks>
    /// actual_state: 0 = OFF, 1 = READ_ONLY, 2 = READ_WRITE. A read-only state is described
    /// from the readonly_reason bit field.
    /// </remarks>
    private static async Task<(QueryStoreSkipReason? Skip, string? Detail)> ReadQueryStoreStateAsync(
        SqlConnection connection, QueryStoreSettings settings, CancellationToken ct)
    {
        // The view describes the connection's current database, so this must run after the
        // database switch; its timeout comes from settings.
        await using var command = new SqlCommand(@"
                SELECT TOP (1)
                    CAST(actual_state AS INT)                     AS ActualState,
                    CAST(actual_state_desc AS NVARCHAR(60))       AS ActualStateDesc,
                    CAST(readonly_reason AS INT)                  AS ReadOnlyReason
                FROM sys.database_query_store_options;", connection)
        {
            CommandTimeout = settings.CommandTimeoutSeconds
        };

        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            // No settings row: treat it as not enabled rather than failing the run.
            return (QueryStoreSkipReason.NotEnabled, null);
        }

        // A NULL state becomes 0, which reaches the default arm below and is reported as
        // NotEnabled with whatever description was read.
        var actualState = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
        var actualStateDesc = reader.IsDBNull(1) ? null : reader.GetString(1);
        var readOnlyReason = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));

        const int STATE_READ_ONLY  = 1;
        const int STATE_READ_WRITE = 2;

        // For example, actual_state 1 with readonly_reason 0x00010000 gives a ReadOnly skip with
        // the detail "Query Store has reached MAX_STORAGE_SIZE_MB"; only state 2 lets the database
        // be read.
        return actualState switch
        {
            STATE_READ_ONLY => (QueryStoreSkipReason.ReadOnly, DescribeReadOnly(readOnlyReason)),
            STATE_READ_WRITE => (null, null),
            // Off, or any other state — there is nothing to read.
            _ => (QueryStoreSkipReason.NotEnabled, actualStateDesc)
        };
    }

    /// <summary>Renders the readonly_reason bit field as readable reasons, so the run status
    /// can say WHY Query Store has gone read-only rather than just that it has.</summary>
    private static string? DescribeReadOnly(int reason)
    {
        // Each bit is tested on its own, so several reasons can apply at once and are joined with
        // "; ", e.g. 0x00010001 gives "database is read-only; Query Store has reached
        // MAX_STORAGE_SIZE_MB".
        const int DATABASE_READ_ONLY     = 0x00000001;
        const int SINGLE_USER            = 0x00000002;
        const int EMERGENCY              = 0x00000004;
        const int SECONDARY_REPLICA      = 0x00000008;
        const int QDS_MAX_SIZE           = 0x00010000;
        const int QDS_EXCEED_NUM_STMTS   = 0x00020000;
        const int QDS_EXCEED_INMEM_SIZE  = 0x00040000;
        const int QDS_EXCEED_MAX_DB_SIZE = 0x00080000;

        var parts = new List<string>();
        if ((reason & DATABASE_READ_ONLY) != 0) parts.Add("database is read-only");
        if ((reason & SINGLE_USER) != 0) parts.Add("database is in single-user mode");
        if ((reason & EMERGENCY) != 0) parts.Add("database is in emergency mode");
        if ((reason & SECONDARY_REPLICA) != 0) parts.Add("database is a secondary replica");
        if ((reason & QDS_MAX_SIZE) != 0) parts.Add("Query Store has reached MAX_STORAGE_SIZE_MB");
        if ((reason & QDS_EXCEED_NUM_STMTS) != 0) parts.Add("the number of statements reached the internal limit");
        if ((reason & QDS_EXCEED_INMEM_SIZE) != 0) parts.Add("the in-memory item size limit was reached");
        if ((reason & QDS_EXCEED_MAX_DB_SIZE) != 0) parts.Add("the database reached its size limit");

        // When no known bit is set, including a reason of 0, the raw number is reported instead,
        // e.g. "readonly_reason = 0"; the method never returns null.
        return parts.Count > 0 ? string.Join("; ", parts) : $"readonly_reason = {reason}";
    }

    /// <summary>
    /// One query: execution, duration and CPU stats per plan over the lookback window, for
    /// queries with more than one plan in that window.
    /// </summary>
    private static async Task<List<QueryStoreQueryStats>> ReadPlanStatsAsync(
        SqlConnection connection, QueryStoreSettings settings, DateTimeOffset since, CancellationToken ct)
    {
        // Runtime stats are summed per query and plan over the intervals starting at or after
        // @since. The averages are weighted by executions and turned from microseconds into
        // milliseconds, e.g. 10 runs at 2000 µs and 30 at 4000 µs give 140000 / 40 = 3500 µs, or
        // 3.5 ms. NULLIF prevents division by zero, HAVING drops plans with no executions, style 1
        // renders the hash as 0x-prefixed hex text, and MAXDOP 1 keeps the read on a single
        // thread.
        const string sql = @"
                WITH stats AS (
                    SELECT
                        q.query_id,
                        q.object_id,
                        p.plan_id,
                        p.is_forced_plan,
                        p.last_force_failure_reason_desc,
                        CAST(LEFT(qt.query_sql_text, 500) AS NVARCHAR(500))       AS query_text,
                        CONVERT(VARCHAR(64), q.query_hash, 1)                     AS query_hash,
                        SUM(rs.count_executions)                                  AS executions,
                        SUM(rs.avg_duration * rs.count_executions)
                            / NULLIF(SUM(rs.count_executions), 0) / 1000.0        AS avg_duration_ms,
                        SUM(rs.avg_cpu_time * rs.count_executions)
                            / NULLIF(SUM(rs.count_executions), 0) / 1000.0        AS avg_cpu_ms,
                        MIN(rsi.start_time)                                       AS first_seen,
                        MAX(rs.last_execution_time)                               AS last_seen
                    FROM sys.query_store_runtime_stats AS rs
                    JOIN sys.query_store_runtime_stats_interval AS rsi
                        ON rsi.runtime_stats_interval_id = rs.runtime_stats_interval_id
                    JOIN sys.query_store_plan AS p       ON p.plan_id = rs.plan_id
                    JOIN sys.query_store_query AS q      ON q.query_id = p.query_id
                    JOIN sys.query_store_query_text AS qt ON qt.query_text_id = q.query_text_id
                    WHERE rsi.start_time >= @since
                    GROUP BY
                        q.query_id, q.object_id, p.plan_id, p.is_forced_plan,
                        p.last_force_failure_reason_desc,
                        CAST(LEFT(qt.query_sql_text, 500) AS NVARCHAR(500)),
                        CONVERT(VARCHAR(64), q.query_hash, 1)
                    HAVING SUM(rs.count_executions) > 0
                )
                SELECT TOP (@maxRows)
                    s.query_id, s.plan_id, s.is_forced_plan, s.last_force_failure_reason_desc,
                    s.query_text, s.query_hash, s.executions, s.avg_duration_ms, s.avg_cpu_ms,
                    s.first_seen, s.last_seen,
                    OBJECT_NAME(s.object_id) AS object_name
                FROM stats AS s
                WHERE s.query_id IN (
                    SELECT query_id FROM stats GROUP BY query_id HAVING COUNT(DISTINCT plan_id) > 1
                )
                ORDER BY s.query_id, s.plan_id
                OPTION (MAXDOP 1);";

        await using var command = new SqlCommand(sql, connection)
        {
            CommandTimeout = settings.CommandTimeoutSeconds
        };
        // Compared with the interval start_time, which Query Store stores as datetimeoffset.
        command.Parameters.Add("@since", SqlDbType.DateTimeOffset).Value = since;
        // The row cap bounds how much a single database can return.
        command.Parameters.Add("@maxRows", SqlDbType.Int).Value = Math.Max(100, settings.MaxPlanRowsPerDatabase);

        // The cap has a floor of 100, so a setting of 50 still allows 100 rows. Rows come ordered
        // by query_id, and this map gathers each query's plans under one entry.
        var byQuery = new Dictionary<long, QueryStoreQueryStats>();

        await using var reader = await command.ExecuteReaderAsync(ct);

        // Ordinals are resolved once by name rather than once per row.
        var oQueryId = reader.GetOrdinal("query_id");
        var oPlanId = reader.GetOrdinal("plan_id");
        var oForced = reader.GetOrdinal("is_forced_plan");
        var oForceFailure = reader.GetOrdinal("last_force_failure_reason_desc");
        var oText = reader.GetOrdinal("query_text");
        var oHash = reader.GetOrdinal("query_hash");
        var oExecutions = reader.GetOrdinal("executions");
        var oDuration = reader.GetOrdinal("avg_duration_ms");
        var oCpu = reader.GetOrdinal("avg_cpu_ms");
        var oFirstSeen = reader.GetOrdinal("first_seen");
        var oLastSeen = reader.GetOrdinal("last_seen");
        var oObject = reader.GetOrdinal("object_name");

        while (await reader.ReadAsync(ct))
        {
            // Converted through GetValue so the key does not depend on the exact integer type the
            // provider returns.
            var queryId = Convert.ToInt64(reader.GetValue(oQueryId));

            if (!byQuery.TryGetValue(queryId, out var query))
            {
                // Hash, text and object name belong to the query, so they are taken from the first
                // row seen for it and reused for its later plans.
                query = new QueryStoreQueryStats
                {
                    QueryId = queryId,
                    QueryHash = reader.IsDBNull(oHash) ? null : reader.GetString(oHash),
                    QueryTextSample = reader.IsDBNull(oText) ? null : reader.GetString(oText),
                    ObjectName = reader.IsDBNull(oObject) ? null : reader.GetString(oObject)
                };
                byQuery[queryId] = query;
            }

            // An empty value or "NONE" counts as no force failure and is stored as null.
            var forceReason = reader.IsDBNull(oForceFailure) ? null : reader.GetString(oForceFailure);

            // A NULL count or average becomes 0, and a NULL timestamp becomes the current UTC
            // time.
            query.Plans.Add(new QueryStorePlanStats
            {
                PlanId = Convert.ToInt64(reader.GetValue(oPlanId)),
                Executions = reader.IsDBNull(oExecutions) ? 0 : Convert.ToInt64(reader.GetValue(oExecutions)),
                AvgDurationMs = reader.IsDBNull(oDuration) ? 0.0 : Convert.ToDouble(reader.GetValue(oDuration)),
                AvgCpuMs = reader.IsDBNull(oCpu) ? 0.0 : Convert.ToDouble(reader.GetValue(oCpu)),
                FirstSeenUtc = reader.IsDBNull(oFirstSeen) ? DateTime.UtcNow : ((DateTimeOffset)reader.GetValue(oFirstSeen)).UtcDateTime,
                LastSeenUtc = reader.IsDBNull(oLastSeen) ? DateTime.UtcNow : ((DateTimeOffset)reader.GetValue(oLastSeen)).UtcDateTime,
                IsForced = !reader.IsDBNull(oForced) && Convert.ToBoolean(reader.GetValue(oForced)),
                ForceFailureReason = string.IsNullOrEmpty(forceReason) ||
                                     forceReason.Equals("NONE", StringComparison.OrdinalIgnoreCase) ? null : forceReason
            });
        }

        // The row cap can cut off a query's plans partway, leaving one; such queries are dropped
        // again here so each survivor still has at least two plans.
        return byQuery.Values.Where(q => q.Plans.Count > 1).ToList();
    }

    // ------------------------------------------------------------------
    // Plan XML — fetched on demand, never stored
    // ------------------------------------------------------------------

    public async Task<string?> GetPlanXmlAsync(
        string serverId, string databaseName, long planId, CancellationToken ct = default)
    {
        // An unknown server returns null here instead of throwing as CollectAsync does.
        var servers = await _multiServer.GetServersAsync();
        var server = servers.FirstOrDefault(s => s.Id == serverId);
        if (server == null)
        {
            return null;
        }

        // Every failure is logged and turned into null, so a caller cannot tell a missing plan
        // from an unreachable server.
        try
        {
            // A shorter 8-second connect timeout than the collection uses.
            var builder = new SqlConnectionStringBuilder(server.ConnectionString)
            {
                ConnectTimeout = 8
            };

            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync(ct);

            // Only switch the database on SQL Server proper — on Azure SQL Database the
            // connected database is the one that is read.
            var (_, engineEdition, _) = await ReadServerFactsAsync(connection, ct);
            if (engineEdition != AzureSqlDatabaseEngineEdition)
            {
                await connection.ChangeDatabaseAsync(databaseName, ct);
            }

            // plan_id is only meaningful inside one database, so the database switch above has to
            // happen first; the cast makes the plan come back as a string.
            await using var command = new SqlCommand(
                "SELECT TOP (1) CAST(query_plan AS NVARCHAR(MAX)) FROM sys.query_store_plan WHERE plan_id = @planId;",
                connection)
            {
                CommandTimeout = 20
            };
            command.Parameters.Add("@planId", SqlDbType.BigInt).Value = planId;

            var result = await command.ExecuteScalarAsync(ct);
            // Null when no row matched or the plan column is NULL.
            return result as string;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read plan {PlanId} from {Database} on {ServerId}",
                planId, databaseName, serverId);
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Read side
    // ------------------------------------------------------------------

    public Task<QueryStoreCollectionRun?> GetLatestCompletedRunAsync(string serverId, CancellationToken ct = default)
    {
        // Picks the newest Succeeded or Partial run by StartedAt, with its skips but without its
        // regressions; Running and Failed runs are ignored.
        return _db.QueryStoreCollectionRuns
            .AsNoTracking()
            .Include(r => r.Skips)
            .Where(r => r.ServerId == serverId &&
                        (r.Status == QueryStoreRunStatus.Succeeded || r.Status == QueryStoreRunStatus.Partial))
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefaultAsync(ct);
    }

    public Task<QueryStoreCollectionRun?> GetRunningRunAsync(string serverId, CancellationToken ct = default)
    {
        // Returns the newest run still marked Running, without its children.
        return _db.QueryStoreCollectionRuns
            .AsNoTracking()
            .Where(r => r.ServerId == serverId && r.Status == QueryStoreRunStatus.Running)
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<(List<QueryStoreRegression> Regressions, int TotalCount, QueryStoreCollectionRun? LatestRun)>
        GetLatestRegressionsPagedAsync(string serverId, int pageSize, int currentPage, string? databaseFilter, CancellationToken ct = default)
    {
        // Regressions are shown only from the latest completed run; rows from earlier runs are
        // never mixed in.
        var run = await GetLatestCompletedRunAsync(serverId, ct);
        if (run == null)
        {
            return (new List<QueryStoreRegression>(), 0, null);
        }

        IQueryable<QueryStoreRegression> query = _db.QueryStoreRegressions
            .AsNoTracking()
            .Where(r => r.RunId == run.Id);

        // A null or whitespace filter means all databases; any other value must match the database
        // name exactly.
        if (!string.IsNullOrWhiteSpace(databaseFilter))
        {
            query = query.Where(r => r.DatabaseName == databaseFilter);
        }

        // Counted after the database filter but before paging, so it is the total across all
        // pages.
        var total = await query.CountAsync(ct);

        // Pages start at 1, and a page of 0 or less is treated as page 1; e.g. a page size of 25
        // and page 3 skip 50 rows. Ties in impact are broken by the larger regression factor.
        var regressions = await query
            .OrderByDescending(r => r.EstimatedImpactSecondsPerHour)
            .ThenByDescending(r => r.RegressionFactor)
            .Skip(Math.Max(0, currentPage - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        return (regressions, total, run);
    }

    public async Task<List<QueryStoreRegression>> GetRegressionsByIdAsync(
        string serverId, IReadOnlyCollection<long> ids, CancellationToken ct = default)
    {
        // An empty id set returns at once without querying the database.
        if (ids.Count == 0)
        {
            return new List<QueryStoreRegression>();
        }

        // The server id is checked as well, so ids belonging to another server's regressions
        // return nothing.
        return await _db.QueryStoreRegressions
            .AsNoTracking()
            .Where(r => r.ServerId == serverId && ids.Contains(r.Id))
            .ToListAsync(ct);
    }

    /// <summary>
    /// The actionable verdict for a failed database read, derived from the exception shape
    /// rather than scattering error numbers across the call sites.
    /// </summary>
    private static (QueryStoreSkipReason Reason, string? Detail) Classify(Exception ex)
    {
        // Cancelling the token during a database read is recorded as a Timeout skip.
        if (ex is OperationCanceledException)
        {
            return (QueryStoreSkipReason.Timeout, null);
        }

        if (ex is SqlException sqlEx)
        {
            // Number -2 is the client-side command timeout.
            return sqlEx.Number switch
            {
                -2 => (QueryStoreSkipReason.Timeout, null),
                // VIEW DATABASE STATE / VIEW SERVER STATE missing.
                229 or 230 or 262 or 300 => (QueryStoreSkipReason.PermissionDenied,
                    "VIEW DATABASE STATE is required to read Query Store."),
                // Catalog view did not resolve.
                208 => (QueryStoreSkipReason.VersionTooOld,
                    "The Query Store catalog views are not available in this database."),
                _ => (QueryStoreSkipReason.Error, $"SQL error {sqlEx.Number}: {Shorten(sqlEx.Message)}")
            };
        }

        // Any other exception is reported as a generic Error carrying its shortened message.
        return (QueryStoreSkipReason.Error, Shorten(ex.Message));
    }

    /// <summary>
    /// Null or empty text becomes an empty string, and text longer than 200 characters is cut to
    /// 200 plus an ellipsis, e.g. 250 characters become 201.
    /// </summary>
    private static string Shorten(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        return text.Length <= 200 ? text : text.Substring(0, 200) + "…";
    }
}
