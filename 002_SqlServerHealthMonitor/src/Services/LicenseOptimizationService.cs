/*
 * Builds and stores a licensing assessment for one SQL Server instance, and reads those stored
 * assessments back per server or for the whole fleet. RunAssessmentAsync opens one connection and
 * runs the probes in a fixed order. Instance facts come first, because the engine edition decides
 * whether feature probing happens and the major version and product level feed every blocker
 * classification. Instance-level and per-database features are then collected as blockers. Cores,
 * core packs, verdict and savings are derived from the gathered values, and CPU utilisation comes
 * from the monitoring database. The assessment is saved whether the run succeeds or fails.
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
/// Read-only assessment of SQL Server Enterprise Edition licensing against what each
/// instance actually uses. Opens a SqlConnection per managed instance, runs a handful
/// of DMV queries, and never issues anything that mutates the target server.
/// </summary>
public class LicenseOptimizationService : ILicenseOptimizationService
{
    // Per-database queries get a tighter timeout than the instance-level ones so
    // that one slow database cannot stall the whole assessment.
    private const int PerDatabaseTimeoutSeconds = 15;
    /// <summary>
    /// Shared by the instance facts query, the blocker probe and the database listing; the column
    /// probe uses its own 10 seconds.
    /// </summary>
    private const int InstanceQueryTimeoutSeconds = 20;

    /// <summary>
    /// Used both to save assessments and to read performance history, stored assessments and the
    /// instance list.
    /// </summary>
    private readonly MonitoringDbContext _db;
    private readonly IMultiServerService _multiServerService;
    /// <summary>
    /// CurrentValue is read at each call, so changed settings apply from the next assessment or
    /// summary onward.
    /// </summary>
    private readonly IOptionsMonitor<LicenseCostSettings> _costSettings;
    private readonly ILogger<LicenseOptimizationService> _logger;

    public LicenseOptimizationService(
        MonitoringDbContext db,
        IMultiServerService multiServerService,
        IOptionsMonitor<LicenseCostSettings> costSettings,
        ILogger<LicenseOptimizationService> logger)
    {
        _db = db;
        _multiServerService = multiServerService;
        _costSettings = costSettings;
        _logger = logger;
    }

    // ───── Assessment ─────

    public async Task<LicenseAssessment> RunAssessmentAsync(string serverId, CancellationToken ct = default)
    {
        // An unknown id throws here, before the try block, so no assessment row is saved for it.
        var servers = await _multiServerService.GetServersAsync();
        var server = servers.FirstOrDefault(s => s.Id == serverId)
            ?? throw new InvalidOperationException($"Server {serverId} not found");

        // Captured once so the prices and utilisation window used in one assessment all come from
        // the same settings snapshot.
        var costs = _costSettings.CurrentValue;
        var assessment = new LicenseAssessment
        {
            ServerId = serverId,
            AssessedAt = DateTime.UtcNow,
            // An empty/whitespace Currency value from configuration falls back to EUR.
            Currency = string.IsNullOrWhiteSpace(costs.Currency) ? "EUR" : costs.Currency,
        };

        // Started before the connection opens, so the logged time covers connecting and every
        // query, on success or failure.
        var sw = Stopwatch.StartNew();

        try
        {
            // Every probe shares this connection; LoadDatabaseFeaturesAsync switches its current
            // database with USE, so nothing after that step relies on the initial database.
            using var connection = new SqlConnection(server.ConnectionString);
            await connection.OpenAsync(ct);

            // Must run first: it sets EngineEdition for the check below, MajorVersion and
            // ProductLevel for blocker classification, and the CPU and memory fields the verdict
            // needs.
            await LoadInstanceFactsAsync(connection, assessment, ct);

            // Azure SQL Database, Synapse, Managed Instance, SQL Edge and serverless
            // Synapse engine editions are not probed for feature blockers.
            var isPlatformService = assessment.EngineEdition is 5 or 6 or 8 or 9 or 11;
            // For these editions no blockers are collected and no databases are counted; the
            // verdict is still computed.
            if (!isPlatformService)
            {
                await LoadInstanceLevelBlockersAsync(connection, assessment, ct);
                await LoadDatabaseFeaturesAsync(connection, assessment, ct);
            }

            // Compute the verdict from what was gathered.
            assessment.LicensableCores = LicenseRuleEvaluator.CalculateLicensableCores(
                assessment.CpuCount,
                assessment.SocketCount,
                assessment.CoresPerSocket);

            assessment.CorePacks = LicenseRuleEvaluator.CorePacksFor(assessment.LicensableCores);

            assessment.Verdict = LicenseRuleEvaluator.EvaluateVerdict(
                assessment.Edition,
                assessment.EngineEdition,
                assessment.Blockers,
                assessment.LicensableCores,
                assessment.MaxServerMemoryMB,
                assessment.PhysicalMemoryMB);

            assessment.EstimatedAnnualSavings = LicenseRuleEvaluator.EstimateAnnualSavings(
                assessment.Verdict,
                assessment.CorePacks,
                costs.EnterpriseCorePackAnnualPrice,
                costs.StandardCorePackAnnualPrice);

            // Reads only the monitoring database, not the target server; because it sits inside
            // the try, a failure here still turns the already computed verdict into Unknown.
            await LoadUtilisationAsync(assessment, costs.UtilisationWindowDays, ct);

            // The blocker count logged includes only blockers classified as blocking Standard.
            _logger.LogInformation(
                "License assessment for {ServerName} finished in {Ms} ms — {Edition}, {Cores} licensable cores, verdict {Verdict}, {Blockers} blocker(s).",
                server.Name, sw.ElapsedMilliseconds, assessment.Edition,
                assessment.LicensableCores, assessment.Verdict, assessment.Blockers.Count(b => b.BlocksStandard));
        }
        catch (Exception ex)
        {
            // Catches every exception, including cancellation and failures of any probe, so a
            // partial assessment is stored rather than lost.
            assessment.Verdict = EditionVerdict.Unknown;
            var raw = ex.Message ?? ex.GetType().Name;
            // Long messages are cut to their first 1900 characters; a 2500-character message keeps
            // characters 0–1899.
            assessment.ErrorMessage = raw.Length > 1900 ? raw[..1900] : raw;
            _logger.LogError(ex, "License assessment for server {ServerId} ({ServerName}) failed after {Ms} ms", serverId, server.Name, sw.ElapsedMilliseconds);
        }

        // Saved on both paths; fields set before a failure, such as Edition, stay on the stored
        // record.
        _db.LicenseAssessments.Add(assessment);
        await _db.SaveChangesAsync(ct);
        return assessment;
    }

    /// <summary>
    /// Reads SERVERPROPERTY('Edition'/'EngineEdition'/...) and sys.dm_os_sys_info.
    /// The socket/core columns only exist on newer SQL Server builds. Their absence
    /// does not fail this query — the catalog is checked for the column first.
    /// </summary>
    private static async Task LoadInstanceFactsAsync(SqlConnection connection, LicenseAssessment assessment, CancellationToken ct)
    {
        // Probe which optional columns exist before selecting them.
        var hasSocketCols = await ColumnExistsAsync(connection, "dm_os_sys_info", "socket_count", ct);

        // When the columns are missing, typed NULL columns keep the same result shape, so the
        // named reads below still work and both fields become null.
        var socketSelect = hasSocketCols
            ? "si.socket_count, si.cores_per_socket"
            : "CAST(NULL AS INT) AS socket_count, CAST(NULL AS INT) AS cores_per_socket";

        // socketSelect is one of the two constant strings above. READ UNCOMMITTED avoids waiting
        // on locks and MAXDOP 1 keeps the query on one scheduler. The memory division is integer,
        // so 16,777,215 KB becomes 16,383 MB.
        var sql = $@"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT
                    CAST(SERVERPROPERTY('Edition') AS NVARCHAR(128))            AS Edition,
                    CAST(SERVERPROPERTY('EngineEdition') AS INT)                AS EngineEdition,
                    CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(128))     AS ProductVersion,
                    CAST(SERVERPROPERTY('ProductLevel') AS NVARCHAR(128))       AS ProductLevel,
                    CAST(SERVERPROPERTY('ProductUpdateLevel') AS NVARCHAR(128)) AS ProductUpdateLevel,
                    CAST(SERVERPROPERTY('ProductMajorVersion') AS INT)          AS MajorVersion,
                    si.cpu_count,
                    {socketSelect},
                    si.physical_memory_kb / 1024                                AS PhysicalMemoryMB,
                    (SELECT CAST(value_in_use AS BIGINT) FROM sys.configurations
                      WHERE name = 'max server memory (MB)')                    AS MaxServerMemoryMB
                FROM sys.dm_os_sys_info si
                OPTION (MAXDOP 1);";

        using var cmd = new SqlCommand(sql, connection) { CommandTimeout = InstanceQueryTimeoutSeconds };
        using var reader = await cmd.ExecuteReaderAsync(ct);
        // With no row every fact keeps its default; EngineEdition stays 0, which is not a platform
        // edition, so the feature probes still run.
        if (!await reader.ReadAsync(ct))
        {
            return;
        }

        assessment.Edition = GetStringOrEmpty(reader, "Edition");
        assessment.EngineEdition = GetIntOrZero(reader, "EngineEdition");
        assessment.ProductVersion = GetStringOrEmpty(reader, "ProductVersion");
        assessment.ProductLevel = GetStringOrEmpty(reader, "ProductLevel");
        // Kept null rather than empty so an absent update level stays distinguishable.
        assessment.ProductUpdateLevel = GetStringOrNull(reader, "ProductUpdateLevel");
        assessment.MajorVersion = GetIntOrZero(reader, "MajorVersion");
        assessment.CpuCount = GetIntOrZero(reader, "cpu_count");
        // Null whenever the columns were synthesized as NULL above.
        assessment.SocketCount = GetIntOrNull(reader, "socket_count");
        assessment.CoresPerSocket = GetIntOrNull(reader, "cores_per_socket");
        assessment.PhysicalMemoryMB = GetLongOrZero(reader, "PhysicalMemoryMB");
        assessment.MaxServerMemoryMB = GetLongOrZero(reader, "MaxServerMemoryMB");

        // MajorVersion fallback if SERVERPROPERTY didn't return it for some reason.
        if (assessment.MajorVersion == 0 && !string.IsNullOrWhiteSpace(assessment.ProductVersion))
        {
            // Example: ProductVersion "15.0.2000.5" splits to "15" and sets MajorVersion 15; a
            // non-numeric first part leaves it 0.
            var firstPart = assessment.ProductVersion.Split('.').FirstOrDefault();
            if (int.TryParse(firstPart, out var v))
            {
                assessment.MajorVersion = v;
            }
        }
    }

    /// <summary>
    /// Instance-level licensing features. Each is a single cheap DMV count.
    /// </summary>
    private async Task LoadInstanceLevelBlockersAsync(SqlConnection connection, LicenseAssessment assessment, CancellationToken ct)
    {
        // Resource Governor counts enabled configuration rows, SnapshotCount counts databases that
        // have a source database, and a NULL HADR property is treated as 0.
        const string sql = @"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT
                    (SELECT CAST(COUNT(*) AS INT) FROM sys.resource_governor_configuration
                      WHERE is_enabled = 1)                                  AS ResourceGovernorEnabled,
                    (SELECT CAST(COUNT(*) AS INT) FROM sys.databases
                      WHERE source_database_id IS NOT NULL)                  AS SnapshotCount,
                    CAST(ISNULL(SERVERPROPERTY('IsHadrEnabled'), 0) AS INT)  AS IsHadrEnabled
                OPTION (MAXDOP 1);";

        // Only SqlException is absorbed; any other exception, such as cancellation, propagates and
        // fails the whole assessment.
        try
        {
            using var cmd = new SqlCommand(sql, connection) { CommandTimeout = InstanceQueryTimeoutSeconds };
            using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
            {
                return;
            }
            if (GetIntOrZero(reader, "ResourceGovernorEnabled") > 0)
            {
                AddBlocker(assessment, BlockerScope.Instance, null, "ResourceGovernor");
            }
            if (GetIntOrZero(reader, "SnapshotCount") > 0)
            {
                AddBlocker(assessment, BlockerScope.Instance, null, "DatabaseSnapshot");
            }
            if (GetIntOrZero(reader, "IsHadrEnabled") == 1)
            {
                AddBlocker(assessment, BlockerScope.Instance, null, "AvailabilityGroup");
            }
        }
        catch (SqlException ex)
        {
            _logger.LogWarning(ex, "Instance-level license blocker probe failed for server {ServerId}; continuing with database features only.", assessment.ServerId);
        }
    }

    /// <summary>
    /// Iterates every online user database and reads sys.dm_db_persisted_sku_features,
    /// switching database with `USE [db]` on the single connection.
    /// A per-database timeout and skip-on-failure, so one slow or inaccessible
    /// database never stalls the whole assessment.
    /// </summary>
    private async Task LoadDatabaseFeaturesAsync(SqlConnection connection, LicenseAssessment assessment, CancellationToken ct)
    {
        var databases = new List<string>();

        // database_id above 4 excludes the system databases, and HAS_DBACCESS drops databases this
        // login cannot open. Ordering by name makes scan order and blocker order repeatable.
        const string dbSql = @"
                SELECT name
                FROM sys.databases
                WHERE state_desc = 'ONLINE'
                  AND database_id > 4
                  AND HAS_DBACCESS(name) = 1
                ORDER BY name;";

        // This reader is disposed before the loop because the per-database commands run on the
        // same connection.
        using (var cmd = new SqlCommand(dbSql, connection) { CommandTimeout = InstanceQueryTimeoutSeconds })
        using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                databases.Add(reader.GetString(0));
            }
        }

        // Counts accessible online user databases; after an uninterrupted loop it equals
        // DatabasesScanned plus DatabasesSkipped.
        assessment.DatabaseCount = databases.Count;

        foreach (var dbName in databases)
        {
            // Checked between databases; the exception leaves this method and is handled by
            // RunAssessmentAsync's catch.
            ct.ThrowIfCancellationRequested();

            try
            {
                // Closing brackets are doubled so the bracketed identifier stays intact; a name
                // like a]b becomes [a]]b].
                var safeName = dbName.Replace("]", "]]");
                var skuSql = $@"
                        USE [{safeName}];
                        SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                        SELECT feature_name FROM sys.dm_db_persisted_sku_features;";

                using var cmd = new SqlCommand(skuSql, connection) { CommandTimeout = PerDatabaseTimeoutSeconds };
                using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // NULL or blank feature names produce no blocker.
                    var feature = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                    if (!string.IsNullOrWhiteSpace(feature))
                    {
                        AddBlocker(assessment, BlockerScope.Database, dbName, feature);
                    }
                }

                assessment.DatabasesScanned++;
            }
            catch (Exception ex)
            {
                assessment.DatabasesSkipped++;
                _logger.LogWarning(ex, "Could not read persisted SKU features from database {Database} on server {ServerId}.", dbName, assessment.ServerId);
            }
        }
    }

    /// <summary>
    /// Classification depends on MajorVersion and ProductLevel, so instance facts must be loaded
    /// before any blocker is added.
    /// </summary>
    private void AddBlocker(LicenseAssessment assessment, BlockerScope scope, string? database, string feature)
    {
        var (blocks, reason) = LicenseRuleEvaluator.ClassifyFeature(feature, assessment.MajorVersion, assessment.ProductLevel);
        assessment.Blockers.Add(new LicenseFeatureBlocker
        {
            AssessmentId = assessment.Id,
            Scope = scope,
            DatabaseName = database,
            FeatureName = feature,
            BlocksStandard = blocks,
            Reason = reason,
        });
    }

    /// <summary>
    /// Windowed CPU utilisation from PerformanceHistory. Read-only aggregation
    /// over a table this codebase already populates — no new DMV queries.
    /// </summary>
    private async Task LoadUtilisationAsync(LicenseAssessment assessment, int windowDays, CancellationToken ct)
    {
        // A zero or negative window falls back to 30 days, so windowDays 0 puts the cutoff 30 days
        // before now.
        var days = windowDays > 0 ? windowDays : 30;
        var cutoff = DateTime.UtcNow.AddDays(-days);

        // Grouping on a constant folds every matching row into one group; with no rows there is no
        // group, agg is null and the utilisation fields keep their defaults.
        var agg = await _db.PerformanceHistories
            .Where(h => h.ServerId == assessment.ServerId && h.Timestamp >= cutoff)
            .GroupBy(h => 1)
            .Select(g => new
            {
                Avg = (double?)g.Average(h => h.CpuUsagePercent),
                Peak = (double?)g.Max(h => h.CpuUsagePercent),
                Count = g.Count()
            })
            .FirstOrDefaultAsync(ct);

        if (agg != null)
        {
            assessment.AvgCpuPercent = agg.Avg;
            assessment.PeakCpuPercent = agg.Peak;
            assessment.UtilisationSampleCount = agg.Count;
        }
    }

    // ───── Reads ─────

    public async Task<LicenseAssessment?> GetLatestAssessmentAsync(string serverId, CancellationToken ct = default)
    {
        // Blockers are loaded with the assessment; failed runs are stored too, so the newest row
        // may carry Verdict Unknown and an ErrorMessage.
        return await _db.LicenseAssessments
            .Include(a => a.Blockers)
            .Where(a => a.ServerId == serverId)
            .OrderByDescending(a => a.AssessedAt)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<LicenseFleetSummary> GetFleetSummaryAsync(CancellationToken ct = default)
    {
        // The fleet comes from the enabled instances in the monitoring database, not from the
        // multi-server service used by the assessment.
        var servers = await _db.SqlServerInstances
            .Where(s => s.IsEnabled)
            .OrderBy(s => s.Name)
            .ToListAsync(ct);

        // PricesConfigured is true only when both core-pack prices are above zero.
        var summary = new LicenseFleetSummary
        {
            Currency = _costSettings.CurrentValue.Currency ?? "EUR",
            UtilisationWindowDays = _costSettings.CurrentValue.UtilisationWindowDays,
            PricesConfigured = _costSettings.CurrentValue.EnterpriseCorePackAnnualPrice > 0
                               && _costSettings.CurrentValue.StandardCorePackAnnualPrice > 0,
        };

        // Issues one latest-assessment query per server, one after another on the same context.
        foreach (var server in servers)
        {
            var latest = await GetLatestAssessmentAsync(server.Id, ct);
            // Every enabled server gets a row, even when it has never been assessed.
            summary.Rows.Add(new LicenseFleetRow { Server = server, Assessment = latest });

            if (latest == null)
            {
                continue;
            }

            summary.TotalLicensableCores += latest.LicensableCores;
            if (LicenseRuleEvaluator.IsEnterpriseEdition(latest.Edition))
            {
                summary.EnterpriseCores += latest.LicensableCores;
            }
            if (latest.Verdict == EditionVerdict.DowngradeToStandard)
            {
                summary.DowngradeCandidateCount++;
                // A downgrade candidate with no savings estimate adds 0.
                summary.TotalEstimatedAnnualSavings += latest.EstimatedAnnualSavings ?? 0m;
            }
        }

        // A candidate needs a peak value, at least 100 samples, peak CPU at or below 25% and at
        // least one licensable core. Example: 400 samples, 20% peak, 8 cores qualifies; 80 samples
        // does not.
        summary.ConsolidationCandidates = summary.Rows
            .Where(r => r.Assessment is { PeakCpuPercent: not null }
                        && r.Assessment.UtilisationSampleCount >= 100
                        && r.Assessment.PeakCpuPercent <= 25
                        && r.Assessment.LicensableCores > 0)
            .OrderByDescending(r => r.WastedCores)
            .ToList();

        return summary;
    }

    // ───── Helpers ─────

    private static string GetStringOrEmpty(SqlDataReader r, string name)
    {
        // GetOrdinal throws when the name is missing, so these names must match the SQL aliases
        // exactly.
        var ordinal = r.GetOrdinal(name);
        // GetValue plus ToString returns text even when the column is not a string type.
        return r.IsDBNull(ordinal) ? string.Empty : r.GetValue(ordinal)?.ToString() ?? string.Empty;
    }

    private static string? GetStringOrNull(SqlDataReader r, string name)
    {
        var ordinal = r.GetOrdinal(name);
        return r.IsDBNull(ordinal) ? null : r.GetValue(ordinal)?.ToString();
    }

    private static int GetIntOrZero(SqlDataReader r, string name)
    {
        var ordinal = r.GetOrdinal(name);
        // Convert.ToInt32 accepts any numeric column type but throws OverflowException for values
        // outside int range.
        return r.IsDBNull(ordinal) ? 0 : Convert.ToInt32(r.GetValue(ordinal));
    }

    private static int? GetIntOrNull(SqlDataReader r, string name)
    {
        var ordinal = r.GetOrdinal(name);
        return r.IsDBNull(ordinal) ? null : Convert.ToInt32(r.GetValue(ordinal));
    }

    private static long GetLongOrZero(SqlDataReader r, string name)
    {
        var ordinal = r.GetOrdinal(name);
        return r.IsDBNull(ordinal) ? 0L : Convert.ToInt64(r.GetValue(ordinal));
    }

    /// <summary>
    /// True if the given column exists on the named DMV. Uses the catalog, not
    /// a try/catch, so the SELECT that follows can safely reference the actual
    /// column rather than a synthesized NULL.
    /// </summary>
    private static async Task<bool> ColumnExistsAsync(SqlConnection connection, string viewName, string columnName, CancellationToken ct)
    {
        // OBJECT_ID resolves the schema-qualified name built below, and both values are passed as
        // parameters.
        const string sql = @"
                SELECT CAST(COUNT(*) AS INT)
                FROM sys.all_columns
                WHERE object_id = OBJECT_ID(@view) AND name = @column;";

        try
        {
            using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 10 };
            cmd.Parameters.AddWithValue("@view", "sys." + viewName);
            cmd.Parameters.AddWithValue("@column", columnName);
            var result = await cmd.ExecuteScalarAsync(ct);
            return result is not null && Convert.ToInt32(result) > 0;
        }
        catch (SqlException)
        {
            // A failed probe reports the column as absent, so the facts query falls back to NULL
            // columns instead of failing; other exceptions propagate.
            return false;
        }
    }
}
