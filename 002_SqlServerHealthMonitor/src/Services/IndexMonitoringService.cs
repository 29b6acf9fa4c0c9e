/*
 * Reads index health from SQL Server instances and runs index maintenance through SqlClient. A
 * caller passes either a connection string or a server id, which GetConnectionStringAsync resolves
 * through the multi-server service. Most scans open one connection and take the online user
 * databases from the catalog or from the caller's list. They then issue one USE-prefixed query per
 * database and collect rows into IndexInfo or suggestion objects. A failing database becomes a
 * DatabaseScanIssue instead of aborting the scan, while connection-level failures are logged and
 * rethrown. The health summary lives in a static per-connection-string cache shared by every
 * instance and is refreshed in the background once it is five minutes old.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using QueryAnalysis.Core.Services;
using SqlServerHealthMonitor.Models;
using System.Data;
using QueryAnalysis.Core.Models;

namespace SqlServerHealthMonitor.Services
{
    /// <summary>
    /// Holds only the logger and the server service per instance; the health-summary cache further
    /// down is static, so every instance reads and writes the same entries.
    /// </summary>
    public class IndexMonitoringService : IIndexMonitoringService
    {
        private readonly ILogger<IndexMonitoringService> _logger;
        /// <summary>
        /// Source of the registered servers, used both to turn a server id into a connection string
        /// and to enumerate every server for the cross-server index listing.
        /// </summary>
        private readonly IMultiServerService _multiServerService;

        public IndexMonitoringService(ILogger<IndexMonitoringService> logger, IMultiServerService multiServerService)
        {
            _logger = logger;
            _multiServerService = multiServerService;
        }

        /// <summary>
        /// Resolves the id, or passes a connection string through, before any connection opens; an
        /// unknown id throws ArgumentException here. A null, empty or whitespace database name
        /// becomes a null list, which the core scan treats as every online user database.
        /// </summary>
        public async Task<List<IndexInfo>> GetFragmentedIndexesAsync(string serverId, string databaseName, double minFragmentation = 10.0)
        {
            var connectionString = await GetConnectionStringAsync(serverId);
            return await GetFragmentedIndexesAsync(connectionString, minFragmentation,
                string.IsNullOrWhiteSpace(databaseName) ? null : new List<string> { databaseName });
        }

        /// <summary>
        /// Convenience overload that always scans every online user database, because it passes a
        /// null selection.
        /// </summary>
        public Task<List<IndexInfo>> GetFragmentedIndexesAsync(string connectionString, double minFragmentation = 10.0)
        {
            return GetFragmentedIndexesAsync(connectionString, minFragmentation, null);
        }

        /// <summary>
        /// Returns the diagnostic scan's rows in the same order: databases in list order, and
        /// within each database the rows sorted by fragmentation, highest first.
        /// </summary>
        public async Task<List<IndexInfo>> GetFragmentedIndexesAsync(string connectionString, double minFragmentation, List<string> selectedDatabases)
        {
            var result = await GetFragmentedIndexesWithDiagnosticsAsync(connectionString, minFragmentation, selectedDatabases);
            return result.Indexes;
        }

        /// <summary>
        /// The full scan with per-DB diagnostics. The legacy wrapper above discards
        /// SkippedDatabases, so the UI used to report "no fragmented indexes" whenever a
        /// database timed out or denied access — indistinguishable from a healthy server.
        /// </summary>
        public async Task<FragmentedIndexScanResult> GetFragmentedIndexesWithDiagnosticsAsync(
            string connectionString, double minFragmentation, List<string> selectedDatabases)
        {
            // Filled in as the loop runs; it is returned only when opening the connection and
            // reading the database list succeed, otherwise the outer catch logs and rethrows.
            var result = new FragmentedIndexScanResult();

            try
            {
                using var connection = new SqlConnection(connectionString);
                // Every per-database query below runs on this one connection in sequence, so each
                // reader has to be disposed before the next command executes.
                await connection.OpenAsync();

                List<string> databases;
                if (selectedDatabases != null && selectedDatabases.Any())
                {
                    // Use the selected databases
                    databases = selectedDatabases;
                    // Names from the caller are used as given; a name that does not exist or is
                    // offline fails its own USE and ends up in SkippedDatabases instead of
                    // stopping the scan. An empty list counts the same as null and takes the
                    // catalog branch.
                    _logger.LogInformation("Scanning {Count} selected databases", databases.Count);
                }
                else
                {
                    // Get all user databases if none selected
                    var dbQuery = @"
                        SELECT name
                        FROM sys.databases
                        WHERE database_id > 4  -- Skip system databases
                            AND state = 0      -- Only online databases
                        ORDER BY name";

                    // The reader declared in this branch is disposed when the else block ends,
                    // before the loop opens its own readers on the same connection.
                    databases = new List<string>();
                    using var cmd = new SqlCommand(dbQuery, connection);
                    using var dbReader = await cmd.ExecuteReaderAsync();
                    while (await dbReader.ReadAsync())
                    {
                        databases.Add(dbReader.GetString(0));
                    }

                    _logger.LogInformation("Found {Count} user databases to scan", databases.Count);
                }

                // One query per database keeps each round-trip short instead of scanning
                // every database in a single long-running statement.
                foreach (var dbName in databases)
                {
                    // Started per database so both the success log and a skipped entry can report
                    // how long that database took.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Counts only this database's rows, since result.Indexes accumulates across
                    // the whole loop.
                    var rowsAddedForDb = 0;
                    try
                    {
                        // Per-DB query: (1) the dm_db_partition_stats CTE pre-filters candidates so
                        // the expensive physical-stats scan only runs on indexes above 64 used pages,
                        // (2) USE [db] scopes DB_ID() correctly, (3) MAXDOP 1 keeps the scan
                        // single-threaded, (4) dm_db_index_usage_stats lookup gives Unused/Hot Index
                        // classification, (5) hypothetical + disabled + missing-name filters skip noise,
                        // (6) 'LIMITED' mode: record_count and avg_page_space_used_in_percent are NULL
                        // there, so the row count comes from the CTE and page density is not read.
                        var fragmentedQuery = $@"
                        USE {QuoteIdentifier(dbName)};
                        WITH CandidateIndexes AS (
                            SELECT
                                p.object_id,
                                p.index_id,
                                SUM(p.used_page_count) AS UsedPages,
                                SUM(p.row_count) AS [Rows]
                            FROM sys.dm_db_partition_stats p
                            INNER JOIN sys.indexes i ON i.object_id = p.object_id AND i.index_id = p.index_id
                            INNER JOIN sys.tables t ON t.object_id = p.object_id
                            WHERE i.index_id > 0
                              AND i.is_hypothetical = 0
                              AND i.is_disabled = 0
                              AND i.name IS NOT NULL
                              AND t.is_ms_shipped = 0
                            GROUP BY p.object_id, p.index_id
                            HAVING SUM(p.used_page_count) > 64
                        )
                        SELECT
                            {QuoteLiteral(dbName)} AS DatabaseName,
                            SCHEMA_NAME(t.schema_id) AS SchemaName,
                            t.name AS TableName,
                            i.name AS IndexName,
                            i.type_desc AS IndexType,
                            i.is_unique AS IsUnique,
                            i.is_primary_key AS IsPrimaryKey,
                            i.is_disabled AS IsDisabled,
                            CAST(ips.avg_fragmentation_in_percent AS FLOAT) AS FragmentationPercent,
                            CAST(ips.page_count AS BIGINT) AS PageCount,
                            -- Row count comes from the CTE (sys.dm_db_partition_stats), NOT from
                            -- ips.record_count: in LIMITED mode that column is always NULL, and
                            -- reading it with GetInt64 threw on the very first row — which the
                            -- per-DB catch then reported as a skipped database. Partition stats
                            -- are free metadata and give the real number.
                            -- Bracket [RowCount] because ROWCOUNT is a SQL keyword;
                            -- lower-compat DBs (NAV, ReportServerTemp) error 156 without it.
                            CAST(ci.[Rows] AS BIGINT) AS [RowCount],
                            CAST(ips.page_count * 8.0 / 1024 AS FLOAT) AS IndexSizeMB,
                            -- avg_page_space_used_in_percent is likewise NULL in LIMITED mode and
                            -- would need SAMPLED, which reads the leaf pages. Nothing in the UI
                            -- shows it, so we don't pay for it.
                            ISNULL(ius.user_seeks, 0) AS UserSeeks,
                            ISNULL(ius.user_scans, 0) AS UserScans,
                            ISNULL(ius.user_lookups, 0) AS UserLookups,
                            ISNULL(ius.user_updates, 0) AS UserUpdates,
                            ius.last_user_seek AS LastUserSeek,
                            ius.last_user_scan AS LastUserScan
                        FROM CandidateIndexes ci
                        CROSS APPLY sys.dm_db_index_physical_stats(DB_ID(), ci.object_id, ci.index_id, NULL, 'LIMITED') ips
                        INNER JOIN sys.indexes i ON i.object_id = ips.object_id AND i.index_id = ips.index_id
                        INNER JOIN sys.tables t ON ips.object_id = t.object_id
                        LEFT JOIN sys.dm_db_index_usage_stats ius
                            ON ius.object_id = ips.object_id
                            AND ius.index_id = ips.index_id
                            AND ius.database_id = DB_ID()
                        WHERE ips.avg_fragmentation_in_percent >= @MinFragmentation
                            AND ips.page_count > 8
                        ORDER BY ips.avg_fragmentation_in_percent DESC
                        OPTION (MAXDOP 1)";

                        // The database name cannot be a parameter in USE or in the select list, so
                        // it is bracket-quoted there and literal-quoted here; the threshold can
                        // be, and goes in as @MinFragmentation.
                        using (var cmd = new SqlCommand(fragmentedQuery, connection))
                        {
                            cmd.Parameters.AddWithValue("@MinFragmentation", minFragmentation);
                            // Five minutes per database; the unused and duplicate scans, which
                            // read only metadata views, allow 30 seconds.
                            cmd.CommandTimeout = 300;

                            using (var dbReader = await cmd.ExecuteReaderAsync())
                            {
                                while (await dbReader.ReadAsync())
                                {
                                    // Columns are read by name with non-null getters; the query
                                    // casts fragmentation to FLOAT and page and row counts to
                                    // BIGINT so GetDouble and GetInt64 match the types the server
                                    // returns.
                                    var index = new IndexInfo
                                    {
                                        DatabaseName = dbReader.GetString("DatabaseName"),
                                        SchemaName = dbReader.GetString("SchemaName"),
                                        TableName = dbReader.GetString("TableName"),
                                        IndexName = dbReader.GetString("IndexName"),
                                        IndexType = dbReader.GetString("IndexType"),
                                        IsUnique = dbReader.GetBoolean("IsUnique"),
                                        IsPrimaryKey = dbReader.GetBoolean("IsPrimaryKey"),
                                        IsDisabled = dbReader.GetBoolean("IsDisabled"),
                                        FragmentationPercent = dbReader.GetDouble("FragmentationPercent"),
                                        PageCount = dbReader.GetInt64("PageCount"),
                                        RowCount = dbReader.GetInt64("RowCount"),
                                        IndexSizeMB = dbReader.GetDouble("IndexSizeMB")
                                    };

                                    // The four usage counters are ISNULL'd to 0 in the query
                                    // because the LEFT JOIN yields NULLs for an index with no
                                    // usage row; only the two last-use times stay nullable and are
                                    // checked here.
                                    var usageStats = new IndexUsageStats
                                    {
                                        UserSeeks = dbReader.GetInt64("UserSeeks"),
                                        UserScans = dbReader.GetInt64("UserScans"),
                                        UserLookups = dbReader.GetInt64("UserLookups"),
                                        UserUpdates = dbReader.GetInt64("UserUpdates"),
                                        LastUserSeek = dbReader.IsDBNull(dbReader.GetOrdinal("LastUserSeek")) ? null : dbReader.GetDateTime("LastUserSeek"),
                                        LastUserScan = dbReader.IsDBNull(dbReader.GetOrdinal("LastUserScan")) ? null : dbReader.GetDateTime("LastUserScan")
                                    };

                                    index.UsageStats = usageStats;
                                    // Thresholds are strict: above 30 percent gives REBUILD, above
                                    // 10 gives REORGANIZE, otherwise NONE. Example: 30.0 gives
                                    // REORGANIZE with RequiresMaintenance false, 30.1 gives
                                    // REBUILD and true, and a row returned at exactly 10.0 under
                                    // the default minimum gets NONE although the query let it
                                    // through.
                                    index.RequiresMaintenance = index.FragmentationPercent > 30;
                                    index.MaintenanceAction = index.FragmentationPercent > 30 ? "REBUILD" :
                                                              index.FragmentationPercent > 10 ? "REORGANIZE" : "NONE";

                                    result.Indexes.Add(index);
                                    rowsAddedForDb++;
                                }
                            } // using (var dbReader
                        } // using (var cmd

                        sw.Stop();
                        _logger.LogInformation("Fragmented-index scan for DB {Db} took {Ms} ms, returned {Rows} row(s).",
                            dbName, sw.ElapsedMilliseconds, rowsAddedForDb);
                    }
                    catch (Exception dbEx)
                    {
                        // One DB failing shouldn't kill the whole scan — but it also shouldn't be
                        // INVISIBLE: the caller reported "0 fragmented indexes" with no hint that
                        // a database had timed out or denied access.
                        sw.Stop();
                        _logger.LogWarning(dbEx,
                            "Skipped DB {Db} after {Ms} ms while scanning fragmented indexes — UI will show 0 results for this DB. Cause: {Cause}",
                            dbName, sw.ElapsedMilliseconds, dbEx.Message);
                        // ClassifyScanError turns the exception into a short label for display,
                        // while the full exception goes only to the warning log above.
                        result.SkippedDatabases.Add(new DatabaseScanIssue
                        {
                            DatabaseName = dbName,
                            Reason = ClassifyScanError(dbEx),
                            ElapsedMs = sw.ElapsedMilliseconds
                        });
                        // The database now counts as skipped, and the success log above is never
                        // reached for it.
                        continue;
                    }
                }

                // Each pass either finishes or adds one skipped entry, so this subtraction is the
                // number of databases whose query completed; example: 12 databases with 2 skipped
                // gives 10.
                result.DatabasesScanned = databases.Count - result.SkippedDatabases.Count;
                // Averaged over the returned indexes only; with none returned it stays null rather
                // than 0, so an empty scan is not shown as 0 percent fragmentation. Example: 40,
                // 20 and 15 percent average to 25.
                result.AverageFragmentation = result.Indexes.Count > 0
                    ? result.Indexes.Average(i => i.FragmentationPercent)
                    : null;

                _logger.LogInformation(
                    "Found {Count} fragmented indexes across {DbCount} databases ({Skipped} skipped, avg frag {Avg:F1}%)",
                    result.Indexes.Count, databases.Count, result.SkippedDatabases.Count, result.AverageFragmentation);
            }
            catch (Exception ex)
            {
                // Only the server part parsed from the connection string is logged; the
                // null-conditional covers a parse that yields null.
                _logger.LogError(ex, "Error getting fragmented indexes from {Server}", ConnectionStringComposer.Parse(connectionString)?.Server);
                // A bare throw keeps the original stack trace, and the caller gets the exception
                // rather than a partial result.
                throw;
            }

            return result;
        }

        /// <summary>
        /// Short, display-safe reason for a per-DB scan failure. Full exception stays in the log.
        /// </summary>
        private static string ClassifyScanError(Exception ex)
        {
            // Only SqlException carries an error number; any other exception is labelled Timeout
            // or by its type name.
            if (ex is SqlException sqlEx)
            {
                // These numbers are grouped as permission problems; a number matched neither here
                // nor in the timeout check falls through to the generic SQL error label.
                var isDenied = sqlEx.Number is 229 or 230 or 262 or 297 or 916 or 15247;
                if (isDenied) return "Permission denied";
                // Both of these numbers are reported simply as Timeout.
                var isTimeout = sqlEx.Number == -2 || sqlEx.Number == 1222;
                if (isTimeout) return "Timeout";
                // Line breaks become spaces so the reason stays on one line; a message longer than
                // 120 characters keeps its first 120 plus an ellipsis, so a 300-character message
                // becomes 121 characters.
                var msg = (sqlEx.Message ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
                if (msg.Length > 120) msg = msg.Substring(0, 120) + "…";
                return $"SQL error {sqlEx.Number}: {msg}";
            }
            // A TimeoutException gets Timeout; anything else shows its bare type name, such as
            // InvalidOperationException.
            return ex is TimeoutException ? "Timeout" : ex.GetType().Name;
        }

        /// <summary>
        /// Both overloads accept a server id or a connection string, because
        /// GetConnectionStringAsync passes through any value that contains '='.
        /// </summary>
        public async Task<List<IndexInfo>> GetAllIndexesAsync(string serverId, string databaseName)
        {
            var connectionString = await GetConnectionStringAsync(serverId);
            return await GetAllIndexesAsyncInternal(connectionString, databaseName);
        }
        
        public async Task<List<IndexInfo>> GetAllIndexesAsync(string serverId)
        {
            var connectionString = await GetConnectionStringAsync(serverId);
            return await GetAllIndexesAsyncInternal(connectionString);
        }
        
        /// <summary>
        /// Runs a single query against whichever database the connection string opens, with no
        /// per-database loop; DB_NAME() fills DatabaseName on every row.
        /// </summary>
        private async Task<List<IndexInfo>> GetAllIndexesAsyncInternal(string connectionString, string? databaseName = null)
        {
            var indexes = new List<IndexInfo>();
            
            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                // The @DatabaseName filter compares against the connection's current database, so
                // a name other than that database returns no rows, and null returns every named
                // index of the current database.
                var query = @"
    SELECT 
        DB_NAME() AS DatabaseName,
        SCHEMA_NAME(t.schema_id) AS SchemaName,
        t.name AS TableName,
        i.name AS IndexName,
        i.type_desc AS IndexType,
        i.is_unique AS IsUnique,
        i.is_primary_key AS IsPrimaryKey,
        i.is_disabled AS IsDisabled,
        ISNULL(ips.avg_fragmentation_in_percent, 0) AS FragmentationPercent,
        ISNULL(ips.page_count, 0) AS PageCount,
        ISNULL(p.rows, 0) AS NrRow,
        CAST(ISNULL(ips.page_count * 8.0 / 1024, 0) AS FLOAT) AS IndexSizeMB
        -- No avg_page_space_used_in_percent: it is always NULL in LIMITED mode, and the
        -- ISNULL(…, 0) that used to wrap it turned that into a page density of 0 % on
        -- every index. SAMPLED would read the leaf pages; nothing shows it.
    FROM sys.tables t
    INNER JOIN sys.indexes i ON t.object_id = i.object_id
    LEFT JOIN sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') ips 
        ON i.object_id = ips.object_id AND i.index_id = ips.index_id
    LEFT JOIN sys.partitions p ON i.object_id = p.object_id AND i.index_id = p.index_id
    WHERE i.name IS NOT NULL
        AND (@DatabaseName IS NULL OR DB_NAME() = @DatabaseName)
    ORDER BY t.name, i.name";

                // The physical-stats call has NULL object, index and partition arguments, so it
                // measures every index in the current database; indexes it does not report keep 0
                // through the ISNULL wrappers on the LEFT JOIN.
                using var command = new SqlCommand(query, connection);
                // A C# null has to be sent as DBNull.Value; the parameter is then SQL NULL and the
                // IS NULL branch of the filter lets every row through.
                command.Parameters.AddWithValue("@DatabaseName", databaseName ?? (object)DBNull.Value);
                
                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Read once so RequiresMaintenance and MaintenanceAction use the same value;
                    // an index missing from physical stats reads 0 and gets NONE.
                    var fragmentation = reader.GetDouble("FragmentationPercent");
                    var indexInfo = new IndexInfo
                    {
                        DatabaseName = reader.GetString("DatabaseName"),
                        SchemaName = reader.GetString("SchemaName"),
                        TableName = reader.GetString("TableName"),
                        IndexName = reader.GetString("IndexName"),
                        IndexType = reader.GetString("IndexType"),
                        IsUnique = reader.GetBoolean("IsUnique"),
                        IsPrimaryKey = reader.GetBoolean("IsPrimaryKey"),
                        IsDisabled = reader.GetBoolean("IsDisabled"),
                        FragmentationPercent = fragmentation,
                        PageCount = reader.GetInt64("PageCount"),
                        RowCount = reader.GetInt64("NrRow"),
                        IndexSizeMB = reader.GetDouble("IndexSizeMB"),
                        RequiresMaintenance = fragmentation > 30,
                        MaintenanceAction = fragmentation > 30 ? "REBUILD" :
                                          fragmentation > 10 ? "REORGANIZE" : "NONE"
                    };
                    
                    indexes.Add(indexInfo);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all indexes from {Server}", ConnectionStringComposer.Parse(connectionString)?.Server);
                throw;
            }
            
            // Sits after the try, so it runs only when the query succeeded.
            _logger.LogInformation("Loaded {Count} indexes from database", indexes.Count);
            return indexes;
        }
        
        /// <summary>
        /// Walks every registered server in turn; each connection string goes through the
        /// id-or-string overload, which returns it unchanged when it contains '='. A failing server
        /// is logged by id and left out, so the combined list holds only the servers that answered,
        /// each from its connection's default database.
        /// </summary>
        public async Task<List<IndexInfo>> GetAllIndexesAsync()
        {
            var allIndexes = new List<IndexInfo>();
            var servers = await GetAllServersAsync();
            
            foreach (var server in servers)
            {
                try
                {
                    var serverIndexes = await GetAllIndexesAsync(server.ConnectionString);
                    allIndexes.AddRange(serverIndexes);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error getting indexes from server {ServerId}", server.Id);
                }
            }
            
            return allIndexes;
        }
        
        /// <summary>
        /// Resolves the server id and hands off to RunIndexMaintenanceAsync, which returns false
        /// for an unknown type or a failed statement instead of throwing; only an unknown server id
        /// throws here.
        /// </summary>
        public async Task<bool> ExecuteIndexMaintenanceAsync(string serverId, string databaseName, 
            string schemaName, string tableName, string indexName, string maintenanceType)
        {
            var connectionString = await GetConnectionStringAsync(serverId);
            return await RunIndexMaintenanceAsync(connectionString, databaseName, schemaName, tableName, indexName, maintenanceType);
        }
        
        /// <summary>
        /// The connection string goes into the server-id parameter of the other overload; this
        /// works because GetConnectionStringAsync returns any value containing '=' unchanged.
        /// </summary>
        public async Task<bool> ExecuteIndexMaintenanceAsync(string connectionString, IndexInfo indexInfo, string maintenanceType)
        {
            return await ExecuteIndexMaintenanceAsync(connectionString, indexInfo.DatabaseName, indexInfo.SchemaName, 
                indexInfo.TableName, indexInfo.IndexName, maintenanceType);
        }

        /// <summary>
        /// Runs one REBUILD, REORGANIZE or UPDATE STATISTICS in the index's database; the names are
        /// bracket-quoted and any other maintenance type runs nothing. A failure is logged and gives
        /// false.
        /// </summary>
        private async Task<bool> RunIndexMaintenanceAsync(string connectionString, string databaseName,
            string schemaName, string tableName, string indexName, string maintenanceType)
        {
            // Schema and table are quoted separately and joined with a dot; example: schema Sales
            // and table Order]Lines give [Sales].[Order]]Lines].
            var table = $"{QuoteIdentifier(schemaName)}.{QuoteIdentifier(tableName)}";
            // The type is trimmed and upper-cased first, so ' rebuild ' matches REBUILD, and null
            // becomes empty and falls to the null arm. Both spellings of UPDATE STATISTICS target
            // the index's statistics on the table.
            var statement = (maintenanceType ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "REBUILD" => $"ALTER INDEX {QuoteIdentifier(indexName)} ON {table} REBUILD;",
                "REORGANIZE" => $"ALTER INDEX {QuoteIdentifier(indexName)} ON {table} REORGANIZE;",
                "UPDATE STATISTICS" or "UPDATE_STATISTICS" => $"UPDATE STATISTICS {table} {QuoteIdentifier(indexName)};",
                _ => null
            };
            // An unknown type returns before any connection is opened, so nothing reaches the
            // server.
            if (statement == null)
            {
                _logger.LogWarning("Unknown index maintenance type {MaintenanceType}; nothing was run.", maintenanceType);
                return false;
            }

            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();
                // Without a database name the statement runs in the connection string's default
                // database, and the schema-qualified table must exist there.
                if (!string.IsNullOrWhiteSpace(databaseName))
                    await connection.ChangeDatabaseAsync(databaseName);
                using var command = new SqlCommand(statement, connection);
                // No time limit: a cancelled REBUILD rolls back all its work, so it is left to finish.
                command.CommandTimeout = 0;
                await command.ExecuteNonQueryAsync();
                _logger.LogInformation("Index maintenance in {Database}: {Statement}", databaseName, statement);
                return true;
            }
            catch (Exception ex)
            {
                // The exact statement that failed is logged, while the caller only receives false.
                _logger.LogError(ex, "Index maintenance failed in {Database}: {Statement}", databaseName, statement);
                return false;
            }
        }

        /// <summary>
        /// Matches usage counters by schema, table and index name in the connection's current
        /// database, so the caller has to switch to the index's database first; DB_ID() keeps rows
        /// for same-named objects in other databases out. With no usage row, an empty
        /// IndexUsageStats replaces whatever was there.
        /// </summary>
        private async Task LoadIndexUsageStatsAsync(SqlConnection connection, IndexInfo indexInfo)
        {
            var query = @"
            SELECT 
                user_seeks,
                user_scans,
                user_lookups,
                user_updates,
                last_user_seek,
                last_user_scan,
                last_user_lookup,
                last_user_update
            FROM sys.dm_db_index_usage_stats ius
            INNER JOIN sys.indexes i ON ius.object_id = i.object_id AND ius.index_id = i.index_id
            INNER JOIN sys.tables t ON i.object_id = t.object_id
            WHERE t.name = @TableName 
                AND i.name = @IndexName 
                AND SCHEMA_NAME(t.schema_id) = @SchemaName
                AND ius.database_id = DB_ID()";

            // The names are compared as values here, not used as identifiers, so they go in as
            // parameters rather than quoted text.
            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@TableName", indexInfo.TableName);
            command.Parameters.AddWithValue("@IndexName", indexInfo.IndexName);
            command.Parameters.AddWithValue("@SchemaName", indexInfo.SchemaName);

            using var reader = await command.ExecuteReaderAsync();
            // Only the first row is read; a schema, table and index name triple identifies at most
            // one index in a database.
            if (await reader.ReadAsync())
            {
                // Each column is NULL-checked on its own because the values come straight from the
                // DMV without ISNULL.
                indexInfo.UsageStats = new IndexUsageStats
                {
                    UserSeeks = reader.IsDBNull("user_seeks") ? 0 : reader.GetInt64("user_seeks"),
                    UserScans = reader.IsDBNull("user_scans") ? 0 : reader.GetInt64("user_scans"),
                    UserLookups = reader.IsDBNull("user_lookups") ? 0 : reader.GetInt64("user_lookups"),
                    UserUpdates = reader.IsDBNull("user_updates") ? 0 : reader.GetInt64("user_updates"),
                    LastUserSeek = reader.IsDBNull("last_user_seek") ? null : reader.GetDateTime("last_user_seek"),
                    LastUserScan = reader.IsDBNull("last_user_scan") ? null : reader.GetDateTime("last_user_scan"),
                    LastUserLookup = reader.IsDBNull("last_user_lookup") ? null : reader.GetDateTime("last_user_lookup"),
                    LastUserUpdate = reader.IsDBNull("last_user_update") ? null : reader.GetDateTime("last_user_update")
                };
            }
            else
            {
                indexInfo.UsageStats = new IndexUsageStats();
            }
        }

        /// <summary>
        /// Appends to IncludedColumns and KeyColumns without clearing them, so loading the same
        /// IndexInfo twice lists every column twice.
        /// </summary>
        private async Task LoadIndexColumnsAsync(SqlConnection connection, IndexInfo indexInfo)
        {
            // Sorting by is_included_column first puts key columns, flag 0, ahead of included
            // ones, and key_ordinal then orders the keys; included columns have key_ordinal 0, so
            // their order among themselves is not fixed by this ORDER BY.
            var query = @"
            SELECT 
                ic.key_ordinal,
                c.name AS column_name,
                ic.is_descending_key,
                ic.is_included_column,
                c.column_id,
                c.max_length,
                c.precision,
                c.scale,
                ty.name AS data_type
            FROM sys.indexes i
            INNER JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
            INNER JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
            INNER JOIN sys.types ty ON c.user_type_id = ty.user_type_id
            INNER JOIN sys.tables t ON i.object_id = t.object_id
            WHERE t.name = @TableName 
                AND i.name = @IndexName 
                AND SCHEMA_NAME(t.schema_id) = @SchemaName
            ORDER BY ic.is_included_column, ic.key_ordinal";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@TableName", indexInfo.TableName);
            command.Parameters.AddWithValue("@IndexName", indexInfo.IndexName);
            command.Parameters.AddWithValue("@SchemaName", indexInfo.SchemaName);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Each getter matches the catalog type: key_ordinal, precision and scale are
                // tinyint, max_length is smallint and column_id is int; a mismatched getter throws
                // an invalid cast.
                var column = new IndexColumn
                {
                    KeyOrdinal = reader.GetByte("key_ordinal"),
                    ColumnName = reader.GetString("column_name"),
                    IsDescending = reader.GetBoolean("is_descending_key"),
                    IsIncludedColumn = reader.GetBoolean("is_included_column"),
                    ColumnId = reader.GetInt32("column_id"),
                    MaxLength = reader.GetInt16("max_length"),
                    Precision = reader.GetByte("precision"),
                    Scale = reader.GetByte("scale"),
                    DataType = reader.GetString("data_type")
                };

                // Included columns keep only their name, while key columns keep ordinal, name and
                // direction as a tuple; the width and type fields read above are not stored.
                if (column.IsIncludedColumn)
                {
                    indexInfo.IncludedColumns.Add(column.ColumnName);
                }
                else
                {
                    indexInfo.KeyColumns.Add((column.KeyOrdinal, column.ColumnName, column.IsDescending));
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from the fragmentation already in the IndexInfo and the usage stats
        /// loaded before it, without querying the database.
        /// </summary>
        private async Task LoadIndexRecommendationsAsync(IndexInfo indexInfo)
        {
            // Clear any existing recommendations
            indexInfo.Recommendations.Clear();

            // Generate basic maintenance recommendations based on fragmentation
            if (indexInfo.FragmentationPercent > 30)
            {
                // Example: 72 percent fragmentation gives priority 1 and EstimatedImpact 50,
                // because the impact is capped at 50; 35 percent gives an impact of 35.
                indexInfo.Recommendations.Add(new IndexRecommendation
                {
                    Type = "REBUILD",
                    Reason = $"High fragmentation: {indexInfo.FragmentationPercent:F1}%",
                    Description = "Index rebuild will defragment and optimize the index structure",
                    Priority = 1,
                    EstimatedImpact = Math.Min(indexInfo.FragmentationPercent, 50),
                    MaintenanceWindow = "Off-peak hours",
                    RequiresDowntime = false,
                    SqlCommand = $"ALTER INDEX [{indexInfo.IndexName}] ON [{indexInfo.SchemaName}].[{indexInfo.TableName}] REBUILD WITH (ONLINE = ON)"
                });
            }
            else if (indexInfo.FragmentationPercent > 10)
            {
                // Reached only for fragmentation above 10 and up to 30; the impact is half the
                // percentage, so 24 percent gives 12.
                indexInfo.Recommendations.Add(new IndexRecommendation
                {
                    RecommendationType = "REORGANIZE",
                    Reason = $"Moderate fragmentation: {indexInfo.FragmentationPercent:F1}%",
                    Description = "Index reorganization will reduce fragmentation",
                    Priority = 2,
                    EstimatedImpact = indexInfo.FragmentationPercent / 2,
                    MaintenanceWindow = "Any time",
                    RequiresDowntime = false,
                    SqlCommand = $"ALTER INDEX [{indexInfo.IndexName}] ON [{indexInfo.SchemaName}].[{indexInfo.TableName}] REORGANIZE"
                });
            }

            // Check for unused indexes
            if (indexInfo.UsageStats?.TotalReads == 0 && !indexInfo.IsPrimaryKey)
            {
                // Needs UsageStats present with TotalReads exactly 0, because a null UsageStats
                // makes the lifted comparison false; primary keys never get it. It can appear
                // alongside a REBUILD or REORGANIZE entry.
                indexInfo.Recommendations.Add(new IndexRecommendation
                {
                    RecommendationType = "DROP",
                    Reason = "Index appears to be unused",
                    Description = "Consider dropping this index if it's truly unused to reduce maintenance overhead",
                    Priority = 3,
                    EstimatedImpact = 10,
                    MaintenanceWindow = "Any time",
                    RequiresDowntime = false,
                    SqlCommand = $"DROP INDEX [{indexInfo.IndexName}] ON [{indexInfo.SchemaName}].[{indexInfo.TableName}]"
                });
            }

            await Task.CompletedTask; // Make method async
        }

        /// <summary>
        /// The order matters: usage stats and columns load before recommendations because the DROP
        /// check reads UsageStats. Every call shares the caller's connection and its current
        /// database.
        /// </summary>
        private async Task LoadAdditionalIndexDataAsync(SqlConnection connection, List<IndexInfo> indexes)
        {
            foreach (var index in indexes)
            {
                try
                {
                    await LoadIndexUsageStatsAsync(connection, index);
                    await LoadIndexColumnsAsync(connection, index);
                    await LoadIndexRecommendationsAsync(index);
                }
                catch (Exception ex)
                {
                    // A failure for one index is logged and the loop moves on; the steps after the
                    // failed one are skipped for that index, so a failed usage lookup leaves its
                    // columns and recommendations unloaded.
                    _logger.LogWarning(ex, "Error loading additional data for index {Schema}.{Table}.{Index}", 
                        index.SchemaName, index.TableName, index.IndexName);
                }
            }
        }

        /// <summary>
        /// Example: 'Server=x;Database=y' contains '=' and comes back as is, while 'prod-01' has
        /// none, so the registered server with exactly that Id is looked up; no match throws
        /// ArgumentException.
        /// </summary>
        private async Task<string> GetConnectionStringAsync(string serverIdOrConnectionString)
        {
            if (LooksLikeConnectionString(serverIdOrConnectionString))
            {
                return serverIdOrConnectionString;
            }

            var servers = await _multiServerService.GetAllServersAsync();
            var server = servers.FirstOrDefault(s => s.Id == serverIdOrConnectionString);

            if (server == null)
            {
                throw new ArgumentException($"Server with ID '{serverIdOrConnectionString}' not found");
            }

            return server.ConnectionString;
        }

        /// <summary>
        /// Any '=' is enough to count as a connection string; no further parsing is done.
        /// </summary>
        private static bool LooksLikeConnectionString(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Contains('=');
        }

        /// <summary>
        /// Pass-through used by the all-servers listing.
        /// </summary>
        private async Task<List<SqlServerInstance>> GetAllServersAsync()
        {
            return await _multiServerService.GetAllServersAsync();
        }

        // Unused Index Detection
        public Task<List<IndexInfo>> GetUnusedIndexesAsync(string connectionString)
        {
            // Passes a null selection, so the scan takes every online user database from the
            // catalog.
            return GetUnusedIndexesAsync(connectionString, null);
        }

        public async Task<List<IndexInfo>> GetUnusedIndexesAsync(string connectionString, List<string>? selectedDatabases)
        {
            var result = await GetUnusedIndexesWithDiagnosticsAsync(connectionString, selectedDatabases);
            return result.Indexes;
        }

        /// <summary>
        /// Follows the fragmented scan's shape: one connection, an optional caller list, one
        /// USE-prefixed query per database and failures collected per database. It reads only
        /// metadata views, so each database gets a short timeout.
        /// </summary>
        public async Task<IndexScanDiagnostics> GetUnusedIndexesWithDiagnosticsAsync(string connectionString, List<string>? selectedDatabases)
        {
            var result = new IndexScanDiagnostics();
            var indexes = result.Indexes;
            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                // One round-trip outside the per-DB loop: the page shows this timestamp as
                // context ("Index usage statistics reset at/time since last restart") because
                // an "unused" verdict is only as good as the interval it was measured over.
                try
                {
                    // Read once before the database loop on the same connection, with its own
                    // 5-second limit and its own catch, so a failure here never stops the scan.
                    using var uptimeCmd = new SqlCommand(
                        "SELECT sqlserver_start_time FROM sys.dm_os_sys_info;", connection);
                    uptimeCmd.CommandTimeout = 5;
                    var startObj = await uptimeCmd.ExecuteScalarAsync();
                    // UsageStatsSince stays unset unless the scalar is a DateTime, for example
                    // when it comes back null.
                    if (startObj is DateTime startTime)
                        result.UsageStatsSince = startTime;
                }
                catch (Exception startEx)
                {
                    // Not worth failing the whole scan over — the UI just omits the warning.
                    _logger.LogWarning(startEx, "Could not read sqlserver_start_time — the unused-index view will not be able to warn about a recent restart.");
                }
                
                List<string> databases;
                if (selectedDatabases != null && selectedDatabases.Any())
                {
                    // An empty list counts as no selection and takes the catalog branch instead.
                    databases = selectedDatabases;
                    _logger.LogInformation("Scanning {Count} selected databases for unused indexes", databases.Count);
                }
                else
                {
                    // Get all user databases if none selected
                    var dbQuery = @"
                        SELECT name
                        FROM sys.databases
                        WHERE database_id > 4  -- Skip system databases
                            AND state = 0      -- Only online databases
                        ORDER BY name";

                    databases = new List<string>();
                    // Both using statements close the reader before the loop's first command;
                    // SqlClient allows only one open reader per connection unless MARS is enabled.
                    using (var cmd = new SqlCommand(dbQuery, connection))
                    using (var dbReader = await cmd.ExecuteReaderAsync())
                    {
                        while (await dbReader.ReadAsync())
                        {
                            databases.Add(dbReader.GetString(0));
                        }
                    }

                    _logger.LogInformation("Found {Count} user databases to scan for unused indexes", databases.Count);
                }

                // Each query starts with USE, so the connection's database changes on every pass
                // and the order of the list has no effect on the results.
                foreach (var dbName in databases)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // A row counts as unused when it has no usage row at all, so user_seeks is
                        // NULL, or has zero seeks, scans and lookups; user_updates is not checked,
                        // so a write-only index is still listed. Primary keys, disabled indexes,
                        // heaps and ms-shipped tables are excluded, and the largest indexes come
                        // first.
                        var unusedQuery = $@"
                        USE {QuoteIdentifier(dbName)};
                        SELECT
                            {QuoteLiteral(dbName)} AS DatabaseName,
                            SCHEMA_NAME(t.schema_id) AS SchemaName,
                            t.name AS TableName,
                            i.name AS IndexName,
                            i.type_desc AS IndexType,
                            i.is_unique AS IsUnique,
                            i.is_primary_key AS IsPrimaryKey,
                            i.is_disabled AS IsDisabled,
                            -- Fragmentation is irrelevant to the drop-or-keep question and is
                            -- the only reason this query used to call dm_db_index_physical_stats
                            -- over the WHOLE database — the same do-all-the-work-then-throw-it-away
                            -- pattern that made the fragmented scan time out. Size and row count
                            -- come from sys.dm_db_partition_stats, which is pure metadata.
                            CAST(0 AS FLOAT) AS FragmentationPercent,
                            ISNULL(ps.UsedPages, 0) AS PageCount,
                            ISNULL(ps.[Rows], 0) AS [RowCount],
                            CAST(ISNULL(ps.UsedPages * 8.0 / 1024, 0) AS FLOAT) AS IndexSizeMB
                        FROM sys.indexes i
                        INNER JOIN sys.tables t ON i.object_id = t.object_id
                        LEFT JOIN sys.dm_db_index_usage_stats ius ON i.object_id = ius.object_id AND i.index_id = ius.index_id AND ius.database_id = DB_ID()
                        LEFT JOIN (
                            SELECT object_id, index_id,
                                   SUM(used_page_count) AS UsedPages,
                                   SUM(row_count) AS [Rows]
                            FROM sys.dm_db_partition_stats
                            GROUP BY object_id, index_id
                        ) ps ON ps.object_id = i.object_id AND ps.index_id = i.index_id
                        WHERE i.name IS NOT NULL
                            AND i.is_primary_key = 0
                            AND i.is_disabled = 0
                            AND t.is_ms_shipped = 0
                            AND (ius.user_seeks IS NULL OR (ius.user_seeks = 0 AND ius.user_scans = 0 AND ius.user_lookups = 0))
                        ORDER BY ISNULL(ps.UsedPages, 0) DESC
                        OPTION (MAXDOP 1)";

                        using (var cmd = new SqlCommand(unusedQuery, connection))
                        {
                            // Thirty seconds per database.
                            cmd.CommandTimeout = 30;
                            using (var dbReader = await cmd.ExecuteReaderAsync())
                            {
                        while (await dbReader.ReadAsync())
                        {
                            // FragmentationPercent is always 0 because the query returns a
                            // constant, and every row is marked CONSIDER_DROP with no maintenance
                            // needed.
                            var index = new IndexInfo
                            {
                                DatabaseName = dbReader.GetString("DatabaseName"),
                                SchemaName = dbReader.GetString("SchemaName"),
                                TableName = dbReader.GetString("TableName"),
                                IndexName = dbReader.GetString("IndexName"),
                                IndexType = dbReader.GetString("IndexType"),
                                IsUnique = dbReader.GetBoolean("IsUnique"),
                                IsPrimaryKey = dbReader.GetBoolean("IsPrimaryKey"),
                                IsDisabled = dbReader.GetBoolean("IsDisabled"),
                                FragmentationPercent = dbReader.GetDouble("FragmentationPercent"),
                                PageCount = dbReader.GetInt64("PageCount"),
                                RowCount = dbReader.GetInt64("RowCount"),
                                IndexSizeMB = dbReader.GetDouble("IndexSizeMB"),
                                RequiresMaintenance = false,
                                MaintenanceAction = "CONSIDER_DROP"
                            };

                            indexes.Add(index);
                        }
                            }
                        }
                    }
                    catch (Exception dbEx)
                    {
                        sw.Stop();
                        _logger.LogWarning(dbEx,
                            "Skipped DB {Db} after {Ms} ms while scanning unused indexes. Cause: {Cause}",
                            dbName, sw.ElapsedMilliseconds, dbEx.Message);
                        result.SkippedDatabases.Add(new DatabaseScanIssue
                        {
                            DatabaseName = dbName,
                            Reason = ClassifyScanError(dbEx),
                            ElapsedMs = sw.ElapsedMilliseconds
                        });
                        continue;
                    }

                    // Counted only after the try completes, because the catch continues past this
                    // point.
                    result.DatabasesScanned++;
                }

                _logger.LogInformation("Found {Count} unused indexes across {DbCount} databases ({Skipped} skipped)",
                    indexes.Count, databases.Count, result.SkippedDatabases.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting unused indexes from {Server}", ConnectionStringComposer.Parse(connectionString)?.Server);
                throw;
            }

            return result;
        }

        // Missing Index Suggestions
        public async Task<List<MissingIndexSuggestion>> GetMissingIndexSuggestionsAsync(string connectionString)
        {
            // Returns only the suggestions, already ordered by ImpactScore across every online
            // user database; skipped databases are dropped for this caller.
            var result = await GetMissingIndexSuggestionsWithDiagnosticsAsync(connectionString);
            return result.Suggestions;
        }

        public async Task<MissingIndexScanDiagnostics> GetMissingIndexSuggestionsWithDiagnosticsAsync(string connectionString)
        {
            var result = new MissingIndexScanDiagnostics();
            var suggestions = result.Suggestions;
            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                // Get all online databases excluding system databases
                var databasesQuery = @"
            SELECT name 
            FROM sys.databases 
            WHERE state_desc = 'ONLINE' 
                AND database_id > 4  -- Exclude system databases
                AND name NOT IN ('tempdb', 'model', 'msdb', 'master')
            ORDER BY name";

                // Uses state_desc = 'ONLINE' and also excludes the four system databases by name;
                // unlike the other scans this one takes no caller-selected list.
                var databases = new List<string>();
                using (var cmd = new SqlCommand(databasesQuery, connection))
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        databases.Add(reader.GetString(0));
                    }
                }

                // Query missing indexes for each database
                foreach (var dbName in databases)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // DB_ID() limits the instance-wide missing-index DMVs to the current
                        // database, and OBJECT_NAME also resolves there, so the USE is needed for
                        // names to come back. Only groups with average impact above 10 whose table
                        // name still resolves are kept.
                        var missingIndexQuery = $@"
                    USE {QuoteIdentifier(dbName)};
                    
                    SELECT 
                        {QuoteLiteral(dbName)} AS DatabaseName,
                        OBJECT_SCHEMA_NAME(id.object_id) AS SchemaName,
                        OBJECT_NAME(id.object_id) AS TableName,
                        ISNULL(id.equality_columns, '') AS EqualityColumns,
                        ISNULL(id.inequality_columns, '') AS InequalityColumns,
                        ISNULL(id.included_columns, '') AS IncludedColumns,
                        gs.user_seeks,
                        gs.user_scans,
                        gs.avg_total_user_cost,
                        gs.avg_user_impact,
                        gs.last_user_seek,
                        gs.last_user_scan,
                        CAST(gs.unique_compiles AS FLOAT) AS UniqueCompiles
                    FROM sys.dm_db_missing_index_groups ig
                    INNER JOIN sys.dm_db_missing_index_group_stats gs ON ig.index_group_handle = gs.group_handle
                    INNER JOIN sys.dm_db_missing_index_details id ON ig.index_handle = id.index_handle
                    WHERE id.database_id = DB_ID()
                        AND gs.avg_user_impact > 10
                        AND OBJECT_NAME(id.object_id) IS NOT NULL
                    ORDER BY (gs.avg_total_user_cost * gs.avg_user_impact * (gs.user_seeks + gs.user_scans)) DESC";

                        // No CommandTimeout is set, so SqlClient's default applies to each
                        // database.
                        using (var cmd = new SqlCommand(missingIndexQuery, connection))
                        using (var dbReader = await cmd.ExecuteReaderAsync())
                        {

                    while (await dbReader.ReadAsync())
                    {
                        // A NULL schema falls back to 'dbo', and a missing last-use time becomes
                        // DateTime.MinValue rather than null.
                        var suggestion = new MissingIndexSuggestion
                        {
                            DatabaseName = dbReader.GetString("DatabaseName"),
                            SchemaName = dbReader.IsDBNull("SchemaName") ? "dbo" : dbReader.GetString("SchemaName"),
                            TableName = dbReader.GetString("TableName"),
                            EqualityColumns = dbReader.GetString("EqualityColumns"),
                            InequalityColumns = dbReader.GetString("InequalityColumns"),
                            IncludedColumns = dbReader.GetString("IncludedColumns"),
                            UserSeeks = dbReader.GetInt64("user_seeks"),
                            UserScans = dbReader.GetInt64("user_scans"),
                            AvgTotalUserCost = dbReader.GetDouble("avg_total_user_cost"),
                            AvgUserImpact = dbReader.GetDouble("avg_user_impact"),
                            LastUserSeek = dbReader.IsDBNull("last_user_seek") ? DateTime.MinValue : dbReader.GetDateTime("last_user_seek"),
                            LastUserScan = dbReader.IsDBNull("last_user_scan") ? DateTime.MinValue : dbReader.GetDateTime("last_user_scan"),
                            UniqueCompiles = dbReader.GetDouble("UniqueCompiles")
                        };

                        suggestions.Add(suggestion);
                    }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The stopwatch is stopped only here; on success its value is never read.
                        sw.Stop();
                        result.SkippedDatabases.Add(new DatabaseScanIssue
                        {
                            DatabaseName = dbName,
                            Reason = ClassifyScanError(ex),
                            ElapsedMs = sw.ElapsedMilliseconds
                        });
                        // Skip databases we can't access for missing index stats.
                        _logger.LogWarning(ex, "Error getting missing indexes from database {DatabaseName}", dbName);
                        continue;
                    }

                    result.DatabasesScanned++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting missing index suggestions from {Server}", ConnectionStringComposer.Parse(connectionString)?.Server);
                throw;
            }

            // The SQL ORDER BY sorts each database's rows, but this final sort by ImpactScore
            // replaces that order across all databases. It runs only when nothing was thrown,
            // because the catch rethrows.
            result.Suggestions = suggestions.OrderByDescending(s => s.ImpactScore).ToList();
            return result;
        }

        /// <summary>
        /// Single-database variant without diagnostics: the name goes into USE, so a missing or
        /// inaccessible database throws after logging instead of being recorded as skipped. Rows
        /// keep the SQL order and are not re-sorted by ImpactScore.
        /// </summary>
        public async Task<List<MissingIndexSuggestion>> GetMissingIndexSuggestionsAsync(string connectionString, string specificDatabase)
        {
            var suggestions = new List<MissingIndexSuggestion>();

            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                var missingIndexQuery = $@"
            USE {QuoteIdentifier(specificDatabase)};
            
            SELECT 
                {QuoteLiteral(specificDatabase)} AS DatabaseName,
                OBJECT_SCHEMA_NAME(id.object_id) AS SchemaName,
                OBJECT_NAME(id.object_id) AS TableName,
                ISNULL(id.equality_columns, '') AS EqualityColumns,
                ISNULL(id.inequality_columns, '') AS InequalityColumns,
                ISNULL(id.included_columns, '') AS IncludedColumns,
                gs.user_seeks,
                gs.user_scans,
                gs.avg_total_user_cost,
                gs.avg_user_impact,
                gs.last_user_seek,
                gs.last_user_scan,
                CAST(gs.unique_compiles AS FLOAT) AS UniqueCompiles
            FROM sys.dm_db_missing_index_groups ig
            INNER JOIN sys.dm_db_missing_index_group_stats gs ON ig.index_group_handle = gs.group_handle
            INNER JOIN sys.dm_db_missing_index_details id ON ig.index_handle = id.index_handle
            WHERE id.database_id = DB_ID()
                AND gs.avg_user_impact > 10
                AND OBJECT_NAME(id.object_id) IS NOT NULL
            ORDER BY (gs.avg_total_user_cost * gs.avg_user_impact * (gs.user_seeks + gs.user_scans)) DESC";

                // No CommandTimeout is set, so SqlClient's default applies.
                using var command = new SqlCommand(missingIndexQuery, connection);
                using var reader = await command.ExecuteReaderAsync();

                while (await reader.ReadAsync())
                {
                    var suggestion = new MissingIndexSuggestion
                    {
                        DatabaseName = reader.GetString("DatabaseName"),
                        SchemaName = reader.IsDBNull("SchemaName") ? "dbo" : reader.GetString("SchemaName"),
                        TableName = reader.GetString("TableName"),
                        EqualityColumns = reader.GetString("EqualityColumns"),
                        InequalityColumns = reader.GetString("InequalityColumns"),
                        IncludedColumns = reader.GetString("IncludedColumns"),
                        UserSeeks = reader.GetInt64("user_seeks"),
                        UserScans = reader.GetInt64("user_scans"),
                        AvgTotalUserCost = reader.GetDouble("avg_total_user_cost"),
                        AvgUserImpact = reader.GetDouble("avg_user_impact"),
                        LastUserSeek = reader.IsDBNull("last_user_seek") ? DateTime.MinValue : reader.GetDateTime("last_user_seek"),
                        LastUserScan = reader.IsDBNull("last_user_scan") ? DateTime.MinValue : reader.GetDateTime("last_user_scan"),
                        UniqueCompiles = reader.GetDouble("UniqueCompiles")
                    };

                    suggestions.Add(suggestion);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting missing index suggestions from database {Database}", specificDatabase);
                throw;
            }

            return suggestions;
        }

        // Index Maintenance History
        public async Task<List<IndexMaintenanceHistory>> GetIndexMaintenanceHistoryAsync(string connectionString, DateTime fromDate, DateTime toDate)
        {
            var history = new List<IndexMaintenanceHistory>();
            
            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                var query = @"
            SELECT 
                CAST(NEWID() AS NVARCHAR(36)) AS Id,
                @@SERVERNAME AS ServerId,
                DB_NAME() AS DatabaseName,
                'dbo' AS SchemaName,
                'Example' AS TableName,
                'IX_Example' AS IndexName,
                'REBUILD' AS MaintenanceType,
                GETDATE() AS StartTime,
                GETDATE() AS EndTime,
                0 AS DurationSeconds,
                30.5 AS FragmentationBefore,
                2.1 AS FragmentationAfter,
                'SUCCESS' AS Status,
                NULL AS ErrorMessage,
                0 AS IsAutomated,
                'System' AS InitiatedBy
            WHERE 1=0"; // This is a placeholder query that returns no results

                using var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@FromDate", fromDate);
                command.Parameters.AddWithValue("@ToDate", toDate);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var maintenance = new IndexMaintenanceHistory
                    {
                        Id = reader.GetInt64("Id"),
                        ServerId = reader.GetString("ServerId"),
                        DatabaseName = reader.GetString("DatabaseName"),
                        SchemaName = reader.GetString("SchemaName"),
                        TableName = reader.GetString("TableName"),
                        IndexName = reader.GetString("IndexName"),
                        MaintenanceType = reader.GetString("MaintenanceType"),
                        StartTime = reader.GetDateTime("StartTime"),
                        EndTime = reader.IsDBNull("EndTime") ? null : reader.GetDateTime("EndTime"),
                        DurationSeconds = reader.GetInt64("DurationSeconds"),
                        FragmentationBefore = reader.GetDouble("FragmentationBefore"),
                        FragmentationAfter = reader.GetDouble("FragmentationAfter"),
                        Status = reader.GetString("Status"),
                        ErrorMessage = reader.IsDBNull("ErrorMessage") ? null : reader.GetString("ErrorMessage"),
                        IsAutomated = reader.GetBoolean("IsAutomated"),
                        InitiatedBy = reader.GetString("InitiatedBy")
                    };

                    history.Add(maintenance);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting index maintenance history from {Server}", ConnectionStringComposer.Parse(connectionString)?.Server);
                throw;
            }

            return history;
        }

        // Index Health Summary. Results are cached for a few minutes per connection string —
        // this scan loops over every user database, which makes it the heaviest query /Cleanup
        // runs on open. Once an entry is stale it is served while a background refresh updates it.
        private static readonly Dictionary<string, (DateTime FetchedAt, IndexHealthSummary Summary)> _indexHealthCache = new();
        /// <summary>
        /// Guards both the cache dictionary and the refreshing set; neither collection is
        /// thread-safe, and the background refresh writes to them from another thread.
        /// </summary>
        private static readonly object _indexHealthCacheLock = new();
        /// <summary>
        /// Age after which a cached summary is still returned but also triggers a background
        /// refresh.
        /// </summary>
        private static readonly TimeSpan IndexHealthCacheTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Keys with a background refresh in flight; HashSet.Add returns false for a key already
        /// present, which stops a second refresh for the same connection string.
        /// </summary>
        private static readonly HashSet<string> _indexHealthRefreshing = new();

        /// <summary>
        /// Not async: a cache hit, stale or not, returns a completed task holding the same cached
        /// object, so the caller never waits on the database. A miss fetches outside the lock, so
        /// two first-time callers for one key both query the server and the later write wins.
        /// </summary>
        public Task<IndexHealthSummary> GetIndexHealthSummaryAsync(string connectionString)
        {
            lock (_indexHealthCacheLock)
            {
                if (_indexHealthCache.TryGetValue(connectionString, out var cached))
                {
                    // Example: an entry fetched 6 minutes ago is past the 5-minute TTL, so the
                    // first caller to see it adds the key and starts one refresh; callers arriving
                    // during that refresh find the key already in the set and simply get the old
                    // summary.
                    if (DateTime.UtcNow - cached.FetchedAt >= IndexHealthCacheTtl &&
                        _indexHealthRefreshing.Add(connectionString))
                    {
                        // The task is discarded, so its exceptions are caught inside it. The
                        // finally removes the key even on failure, letting a later call try again,
                        // and the fetch itself writes the new entry into the cache.
                        _ = Task.Run(async () =>
                        {
                            try { await FetchIndexHealthSummaryAsync(connectionString); }
                            catch (Exception ex) { _logger.LogWarning(ex, "Background refresh of the index health summary failed — keeping the previous values."); }
                            finally { lock (_indexHealthCacheLock) { _indexHealthRefreshing.Remove(connectionString); } }
                        });
                    }
                    return Task.FromResult(cached.Summary);
                }
            }

            return FetchIndexHealthSummaryAsync(connectionString);
        }

        /// <summary>
        /// Sums three counts over all online user databases, adds the instance-wide missing-index
        /// count, scores the totals and stores the summary with the current UTC time. A failing
        /// database is skipped with a warning and adds nothing to the totals.
        /// </summary>
        private async Task<IndexHealthSummary> FetchIndexHealthSummaryAsync(string connectionString)
        {
            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                var summary = new IndexHealthSummary();
                var swTotal = System.Diagnostics.Stopwatch.StartNew();

                // Per-DB iteration with USE [db]: the catalog views and usage stats below are
                // scoped to the current database.
                var databases = new List<string>();
                // Uses the same online user-database filter as the scans, with no caller list.
                using (var dbListCmd = new SqlCommand(@"
                    SELECT name FROM sys.databases
                    WHERE database_id > 4 AND state = 0
                    ORDER BY name;", connection))
                {
                    // Five seconds for the database list.
                    dbListCmd.CommandTimeout = 5;
                    using (var r = await dbListCmd.ExecuteReaderAsync())
                    {
                        while (await r.ReadAsync()) databases.Add(r.GetString(0));
                    }
                }

                // Each pass runs USE first, so the catalog views and usage stats in the query read
                // that database.
                foreach (var dbName in databases)
                {
                    try
                    {
                        // total counts every non-heap, non-hypothetical index on user tables;
                        // disabled counts any disabled index on them. unused counts only index_id
                        // above 1, so clustered indexes and heaps are left out, and an index with
                        // no usage row counts as unused because its NULL sum becomes 0.
                        var summaryQuery = $@"
                            USE {QuoteIdentifier(dbName)};
                            SELECT
                                (SELECT COUNT_BIG(*)
                                   FROM sys.indexes i
                                   INNER JOIN sys.tables t ON t.object_id = i.object_id
                                   WHERE i.index_id > 0
                                     AND i.is_hypothetical = 0
                                     AND t.is_ms_shipped = 0) AS total_indexes,
                                (SELECT COUNT_BIG(*)
                                   FROM sys.indexes i
                                   INNER JOIN sys.tables t ON t.object_id = i.object_id
                                   WHERE i.is_disabled = 1
                                     AND t.is_ms_shipped = 0) AS disabled_indexes,
                                (SELECT COUNT_BIG(*)
                                   FROM sys.indexes i
                                   INNER JOIN sys.tables t ON t.object_id = i.object_id
                                   LEFT JOIN sys.dm_db_index_usage_stats us
                                        ON us.object_id = i.object_id
                                       AND us.index_id = i.index_id
                                       AND us.database_id = DB_ID()
                                   WHERE i.index_id > 1
                                     AND i.is_hypothetical = 0
                                     AND t.is_ms_shipped = 0
                                     AND ISNULL(us.user_seeks + us.user_scans + us.user_lookups, 0) = 0) AS unused_indexes;";

                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        using var summaryCmd = new SqlCommand(summaryQuery, connection);
                        // Thirty seconds per database.
                        summaryCmd.CommandTimeout = 30;

                        using var r = await summaryCmd.ExecuteReaderAsync();
                        if (await r.ReadAsync())
                        {
                            // Convert.ToInt32 throws OverflowException for a count above
                            // int.MaxValue, which this database's catch turns into a skip,
                            // although a column added before the throw stays in the totals.
                            summary.TotalIndexes += Convert.ToInt32(r.GetInt64(0));
                            summary.DisabledIndexes += Convert.ToInt32(r.GetInt64(1));
                            summary.UnusedIndexes += Convert.ToInt32(r.GetInt64(2));
                        }
                        sw.Stop();
                        // Only databases that took longer than one second are logged.
                        if (sw.ElapsedMilliseconds > 1000) _logger.LogInformation("Index summary for DB {Db} took {Ms} ms", dbName, sw.ElapsedMilliseconds);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("Skipping DB {Db} in index health summary — {Reason}.", dbName, ClassifyScanError(ex));
                        // the full exception is still available at Debug level for anyone tailing the log
                        _logger.LogDebug(ex, "Full exception for skipped DB {Db} in index health summary", dbName);
                        continue;
                    }
                }

                // Missing-index DMV lives at instance scope — no need for USE per-DB.
                try
                {
                    // Runs after the loop, so the connection sits in the last database's context,
                    // but this count has no DB_ID() filter and covers every database on the
                    // instance. A failure leaves MissingIndexes at its initial value.
                    var missingIndexQuery = "SELECT COUNT_BIG(*) FROM sys.dm_db_missing_index_details;";
                    using var missingCmd = new SqlCommand(missingIndexQuery, connection);
                    missingCmd.CommandTimeout = 5;
                    var missingObj = await missingCmd.ExecuteScalarAsync();
                    if (missingObj != null && missingObj != DBNull.Value)
                    {
                        // COUNT_BIG returns bigint, so the boxed value is unboxed as long before
                        // narrowing to int.
                        summary.MissingIndexes = Convert.ToInt32((long)missingObj);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not read sys.dm_db_missing_index_details — leaving MissingIndexes at 0.");
                }

                swTotal.Stop();
                _logger.LogInformation(
                    "Index health summary across {DbCount} DB(s) in {Ms} ms: {Total} indexes, {Disabled} disabled, {Unused} unused, {Missing} missing-index suggestions.",
                    databases.Count, swTotal.ElapsedMilliseconds,
                    summary.TotalIndexes, summary.DisabledIndexes, summary.UnusedIndexes, summary.MissingIndexes);

                // Compute health score from the aggregate counts.
                summary.OverallHealthScore = ComputeHealthScore(summary);

                // Lightweight headline summary only — UI shows the count and refers users
                // to /Cleanup for per-index detail. Skipping per-index sorted queries keeps
                // the dashboard responsive on large estates.
                summary.MostFragmented = new List<IndexInfo>();
                summary.LargestIndexes = new List<IndexInfo>();
                summary.Unused_Indexes = new List<IndexInfo>();
                summary.MostUpdated = new List<IndexInfo>();

                _logger.LogInformation(
                    "Index health summary: {Total} indexes, {Disabled} disabled, {Unused} unused, {Missing} missing-index suggestions.",
                    summary.TotalIndexes, summary.DisabledIndexes, summary.UnusedIndexes, summary.MissingIndexes);

                lock (_indexHealthCacheLock)
                {
                    // Written under the lock with the current UTC time, which restarts the
                    // five-minute TTL for this key.
                    _indexHealthCache[connectionString] = (DateTime.UtcNow, summary);
                }

                return summary;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting index health summary from {Server}", ConnectionStringComposer.Parse(connectionString)?.Server);
                // Serve the previous values over a blank page: indexes age slowly and the caller
                // already treats this as advisory, so an older summary beats showing zeros.
                lock (_indexHealthCacheLock)
                {
                    // The previous entry is returned whatever its age; with no entry for the key
                    // the exception is rethrown, so a first-ever fetch that fails reaches the
                    // caller.
                    if (_indexHealthCache.TryGetValue(connectionString, out var stale))
                    {
                        _logger.LogWarning("Returning stale index health summary (fetched {AgeMin:F0} min ago) because live query failed.", (DateTime.UtcNow - stale.FetchedAt).TotalMinutes);
                        return stale.Summary;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Wraps a name in brackets and doubles every closing bracket, so a]b becomes [a]]b] and
        /// the name cannot end the identifier early; null is treated as empty.
        /// </summary>
        private static string QuoteIdentifier(string name) =>
            "[" + (name ?? string.Empty).Replace("]", "]]") + "]";

        /// <summary>
        /// Builds an N-prefixed Unicode literal and doubles single quotes, so O'Hara becomes
        /// N'O''Hara'.
        /// </summary>
        private static string QuoteLiteral(string value) =>
            "N'" + (value ?? string.Empty).Replace("'", "''") + "'";

        /// <summary>
        /// Starts at 100, subtracts three capped penalties and clamps the result to 0–100. Example:
        /// 200 indexes, 50 unused, 12 missing suggestions and 3 disabled lose 25, 12 and 6, leaving
        /// 57; with 40 missing and 15 disabled the caps of 30 and 20 apply.
        /// </summary>
        private static double ComputeHealthScore(IndexHealthSummary s)
        {
            // A zero or negative total scores a full 100, which also keeps the ratio below from
            // dividing by zero.
            if (s.TotalIndexes <= 0) return 100;
            // Unused indexes are capped so they can't crater the score on their own;
            // missing-index suggestions and disabled indexes add their own capped penalties.
            double penalty = 100;
            double unusedRatio = (double)s.UnusedIndexes / s.TotalIndexes;
            penalty -= Math.Min(30, unusedRatio * 100);                       // up to -30 for heavy "unused"
            if (s.MissingIndexes > 0) penalty -= Math.Min(30, s.MissingIndexes);
            if (s.DisabledIndexes > 0) penalty -= Math.Min(20, s.DisabledIndexes * 2);
            return Math.Max(0, Math.Min(100, penalty));
        }

        /// <summary>
        /// Fragmentation listing with fixed thresholds, above 10 percent and over 100 pages, across
        /// every online user database and without a skipped-database report. The physical-stats
        /// call covers the whole database with no candidate pre-filter, under a 30-second limit per
        /// database.
        /// </summary>
        public async Task<List<IndexFragmentationInfo>> GetIndexFragmentationAsync(string connectionString)
        {
            var fragmentedIndexes = new List<IndexFragmentationInfo>();

            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                // First, get all databases on the server
                var databasesQuery = @"
                    SELECT name
                    FROM sys.databases
                    WHERE database_id > 4  -- Skip system databases
                        AND state = 0      -- Only online databases
                    ORDER BY name";

                var databases = new List<string>();
                using (var cmd = new SqlCommand(databasesQuery, connection))
                using (var dbReader = await cmd.ExecuteReaderAsync())
                {
                    while (await dbReader.ReadAsync())
                    {
                        databases.Add(dbReader.GetString(0));
                    }
                }

                _logger.LogInformation("Found {Count} user databases to scan for fragmented indexes", databases.Count);

                // One USE-prefixed query per database
                foreach (var dbName in databases)
                {
                    try
                    {
                        var fragmentedQuery = $@"
                        USE {QuoteIdentifier(dbName)};
                        SELECT
                            {QuoteLiteral(dbName)} AS database_name,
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
                        ORDER BY ips.avg_fragmentation_in_percent DESC";

                        using (var cmd = new SqlCommand(fragmentedQuery, connection))
                        {
                            cmd.CommandTimeout = 30;
                            using (var dbReader = await cmd.ExecuteReaderAsync())
                            {
                                while (await dbReader.ReadAsync())
                                {
                                    // Reads by position with a NULL check on every column, falling
                                    // back to empty strings and zeros; the positions follow the
                                    // select list order.
                                    fragmentedIndexes.Add(new IndexFragmentationInfo
                                    {
                                        DatabaseName = dbReader.IsDBNull(0) ? string.Empty : dbReader.GetString(0),
                                        SchemaName = dbReader.IsDBNull(1) ? string.Empty : dbReader.GetString(1),
                                        TableName = dbReader.IsDBNull(2) ? string.Empty : dbReader.GetString(2),
                                        IndexName = dbReader.IsDBNull(3) ? string.Empty : dbReader.GetString(3),
                                        FragmentationPercent = dbReader.IsDBNull(4) ? 0.0 : dbReader.GetDouble(4),
                                        PageCount = dbReader.IsDBNull(5) ? 0L : dbReader.GetInt64(5)
                                    });
                                }
                            } // using (var dbReader
                        } // using (var cmd
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error scanning database {DatabaseName} for fragmented indexes", dbName);
                        continue; // Skip databases we can't access
                    }
                }

                _logger.LogInformation("Found {Count} fragmented indexes across {DbCount} databases", fragmentedIndexes.Count, databases.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting index fragmentation from {Server}", ConnectionStringComposer.Parse(connectionString)?.Server);
                throw;
            }

            return fragmentedIndexes;
        }

        // Duplicate Index Detection
        public Task<List<IndexInfo>> GetDuplicateIndexesAsync(string connectionString)
        {
            return GetDuplicateIndexesAsync(connectionString, null);
        }

        /// <summary>
        /// Returns only the index list; DatabasesScanned and SkippedDatabases are dropped.
        /// </summary>
        public async Task<List<IndexInfo>> GetDuplicateIndexesAsync(string connectionString, List<string>? selectedDatabases)
        {
            var result = await GetDuplicateIndexesWithDiagnosticsAsync(connectionString, selectedDatabases);
            return result.Indexes;
        }

        /// <summary>
        /// Same per-database loop and skip handling as the unused scan, finding indexes on one
        /// table whose key columns match another index's.
        /// </summary>
        public async Task<IndexScanDiagnostics> GetDuplicateIndexesWithDiagnosticsAsync(string connectionString, List<string>? selectedDatabases)
        {
            var result = new IndexScanDiagnostics();
            var duplicates = result.Indexes;
            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                List<string> databases;
                if (selectedDatabases != null && selectedDatabases.Any())
                {
                    databases = selectedDatabases;
                    _logger.LogInformation("Scanning {Count} selected databases for duplicate indexes", databases.Count);
                }
                else
                {
                    // Get all user databases if none selected
                    var dbQuery = @"
                        SELECT name
                        FROM sys.databases
                        WHERE database_id > 4  -- Skip system databases
                            AND state = 0      -- Only online databases
                        ORDER BY name";

                    databases = new List<string>();
                    using (var cmd = new SqlCommand(dbQuery, connection))
                    using (var dbReader = await cmd.ExecuteReaderAsync())
                    {
                        while (await dbReader.ReadAsync())
                        {
                            databases.Add(dbReader.GetString(0));
                        }
                    }

                    _logger.LogInformation("Found {Count} user databases to scan for duplicate indexes", databases.Count);
                }

                foreach (var dbName in databases)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // Two indexes on a table match when their key column names, joined with
                        // commas in key order, are identical; included columns and sort direction
                        // are not compared. Example: two indexes on (CustomerId, OrderDate) are
                        // both returned, while (OrderDate, CustomerId) is a different key. Every
                        // member of a group is returned, including the one worth keeping.
                        var duplicateQuery = $@"
                        USE {QuoteIdentifier(dbName)};
                        WITH IndexColumns AS (
                            SELECT
                                i.object_id,
                                i.index_id,
                                i.name AS index_name,
                                SCHEMA_NAME(t.schema_id) AS schema_name,
                                t.name AS table_name,
                                STRING_AGG(CAST(c.name AS NVARCHAR(MAX)), ',') WITHIN GROUP (ORDER BY ic.key_ordinal) AS key_columns
                            FROM sys.indexes i
                            INNER JOIN sys.tables t ON i.object_id = t.object_id
                            INNER JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
                            INNER JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
                            WHERE i.name IS NOT NULL
                                AND ic.is_included_column = 0
                            GROUP BY i.object_id, i.index_id, i.name, SCHEMA_NAME(t.schema_id), t.name
                        ),
                        DuplicateGroups AS (
                            SELECT object_id, key_columns, COUNT(*) as duplicate_count
                            FROM IndexColumns
                            GROUP BY object_id, key_columns
                            HAVING COUNT(*) > 1
                        )
                        SELECT
                            {QuoteLiteral(dbName)} AS DatabaseName,
                            ic.schema_name AS SchemaName,
                            ic.table_name AS TableName,
                            ic.index_name AS IndexName,
                            'NONCLUSTERED' AS IndexType,
                            CAST(0 AS BIT) AS IsUnique,
                            CAST(0 AS BIT) AS IsPrimaryKey,
                            CAST(0 AS BIT) AS IsDisabled,
                            CAST(0 AS FLOAT) AS FragmentationPercent,
                            CAST(0 AS BIGINT) AS PageCount,
                            CAST(0 AS BIGINT) AS [RowCount],
                            CAST(0 AS FLOAT) AS IndexSizeMB
                        FROM IndexColumns ic
                        INNER JOIN DuplicateGroups dg ON ic.object_id = dg.object_id AND ic.key_columns = dg.key_columns
                        ORDER BY ic.key_columns, ic.index_name";

                        using (var cmd = new SqlCommand(duplicateQuery, connection))
                        {
                            cmd.CommandTimeout = 30;
                            using (var dbReader = await cmd.ExecuteReaderAsync())
                            {
                        while (await dbReader.ReadAsync())
                        {
                            // Only the names come from the catalog; the query returns constant
                            // type, flag and size values so the shared IndexInfo mapping can read
                            // every column. Each row is marked CONSIDER_DROP.
                            var index = new IndexInfo
                            {
                                DatabaseName = dbReader.GetString("DatabaseName"),
                                SchemaName = dbReader.GetString("SchemaName"),
                                TableName = dbReader.GetString("TableName"),
                                IndexName = dbReader.GetString("IndexName"),
                                IndexType = dbReader.GetString("IndexType"),
                                IsUnique = dbReader.GetBoolean("IsUnique"),
                                IsPrimaryKey = dbReader.GetBoolean("IsPrimaryKey"),
                                IsDisabled = dbReader.GetBoolean("IsDisabled"),
                                FragmentationPercent = dbReader.GetDouble("FragmentationPercent"),
                                PageCount = dbReader.GetInt64("PageCount"),
                                RowCount = dbReader.GetInt64("RowCount"),
                                IndexSizeMB = dbReader.GetDouble("IndexSizeMB"),
                                RequiresMaintenance = false,
                                MaintenanceAction = "CONSIDER_DROP"
                            };

                            duplicates.Add(index);
                        }
                            }
                        }
                    }
                    catch (Exception dbEx)
                    {
                        sw.Stop();
                        _logger.LogWarning(dbEx,
                            "Skipped DB {Db} after {Ms} ms while scanning duplicate indexes. Cause: {Cause}",
                            dbName, sw.ElapsedMilliseconds, dbEx.Message);
                        result.SkippedDatabases.Add(new DatabaseScanIssue
                        {
                            DatabaseName = dbName,
                            Reason = ClassifyScanError(dbEx),
                            ElapsedMs = sw.ElapsedMilliseconds
                        });
                        continue;
                    }

                    result.DatabasesScanned++;
                }

                _logger.LogInformation("Found {Count} duplicate indexes across {DbCount} databases ({Skipped} skipped)",
                    duplicates.Count, databases.Count, result.SkippedDatabases.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting duplicate indexes from {Server}", ConnectionStringComposer.Parse(connectionString)?.Server);
                throw;
            }

            return result;
        }

        // Helper method to calculate health score
        private static double CalculateHealthScore(List<IndexInfo> indexes)
        {
            // An empty list scores 100; an index with null UsageStats never counts as unused
            // below.
            if (!indexes.Any()) return 100;

            var totalIndexes = indexes.Count;
            var fragmentedIndexes = indexes.Count(i => i.FragmentationPercent >= 10);
            var unusedIndexes = indexes.Count(i => i.UsageStats?.TotalReads == 0 && !i.IsPrimaryKey);
            var disabledIndexes = indexes.Count(i => i.IsDisabled);

            // Calculate health score (0-100)
            var fragmentationScore = (double)(totalIndexes - fragmentedIndexes) / totalIndexes * 100;
            var usageScore = (double)(totalIndexes - unusedIndexes) / totalIndexes * 100;
            var enabledScore = (double)(totalIndexes - disabledIndexes) / totalIndexes * 100;

            var overallScore = (fragmentationScore * 0.4) + (usageScore * 0.3) + (enabledScore * 0.3);
            return Math.Max(0, Math.Min(100, overallScore));
        }

        /// <summary>
        /// Impact estimate for a missing-index suggestion. Connects to the suggestion's own
        /// database, switches context, and scans the suggested key/include columns against the table's
        /// existing indexes to surface:
        ///   - Storage size: max_length sum of suggested columns × row count
        ///   - Conflicts: which existing indexes share columns with the suggestion
        ///   - Merge options: which existing indexes are good merge candidates (and how the merged
        ///     index would look — union of key + include columns)
        /// </summary>
        public async Task<IndexImpactAnalysisResult> AnalyzeIndexImpactAsync(
            string connectionString,
            string databaseName,
            string schemaName,
            string tableName,
            string equalityColumns,
            string inequalityColumns,
            string includedColumns)
        {
            // Never throws: missing names, connection failures and lookup failures are all added
            // to AnalysisErrors, and the partly filled result is returned.
            var result = new IndexImpactAnalysisResult();

            // Returns before connecting; a blank schema is allowed because the lookup falls back
            // to dbo.
            if (string.IsNullOrWhiteSpace(databaseName) || string.IsNullOrWhiteSpace(tableName))
            {
                result.AnalysisErrors.Add("Database or table name missing.");
                return result;
            }

            // Combined column set used to gauge overlap with existing indexes.
            var indexColumns = QueryAnalysis.Core.Services.IndexMergeAdvisor
                .SplitColumns(equalityColumns)
                .Concat(QueryAnalysis.Core.Services.IndexMergeAdvisor.SplitColumns(inequalityColumns))
                .Concat(QueryAnalysis.Core.Services.IndexMergeAdvisor.SplitColumns(includedColumns))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Hard cap on the whole analysis. The caller shows a spinner while this runs,
            // so a bounded runtime is a product requirement, not just tidiness.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // The token is created before the try, so its 20 seconds cover connecting, switching
            // database and the lookup together.
            try
            {
                // Short connect timeout; every step below uses the shared cancellation token.
                var csb = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 8 };
                // ConnectTimeout 8 bounds only the login; the token bounds the rest.
                await using var connection = new SqlConnection(csb.ConnectionString);
                await connection.OpenAsync(cts.Token);
                // A missing or inaccessible database fails here and reaches the outer catch as a
                // connection or context-switch error.
                await connection.ChangeDatabaseAsync(databaseName, cts.Token);

                try
                {
                    // Single round-trip, bounded, READ UNCOMMITTED. The object is resolved by
                    // schema + table name, so same-named tables in other schemas are not mixed in.
                    await LoadImpactDetailsAsync(connection, schemaName, tableName, indexColumns, result, cts.Token);

                    // ---------- Merge advisor ----------
                    var (conflicts, mergeOptions, overallAction) = QueryAnalysis.Core.Services.IndexMergeAdvisor.Advise(
                        result.ExistingIndexes, schemaName, tableName,
                        equalityColumns, inequalityColumns, includedColumns);

                    // The advisor runs even when the table was not found, in which case
                    // ExistingIndexes is empty.
                    result.Conflicts = conflicts;
                    result.MergeOptions = mergeOptions;
                    result.OverallAction = overallAction;

                    // The advisor's output is kept for an unresolved table, and the not-found note
                    // is added after it.
                    if (!result.ObjectResolved)
                        result.AnalysisErrors.Add($"Table [{schemaName}].[{tableName}] was not found in [{databaseName}] — " +
                                                  "it was likely dropped or renamed after the missing-index suggestion was captured.");
                }
                catch (Exception ex)
                {
                    // Whatever LoadImpactDetailsAsync had already written stays in the result,
                    // such as the storage figures read before the index list failed.
                    _logger.LogWarning(ex, "Impact detail lookup failed for {Schema}.{Table}", schemaName, tableName);
                    result.AnalysisErrors.Add("Impact analysis failed: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AnalyzeIndexImpactAsync failed");
                result.AnalysisErrors.Add("Connection or context switch failed: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Column widths + row count + existing indexes for one table, ALL in one round-trip,
        /// so every number is resolved against the same object.
        /// </summary>
        private static async Task LoadImpactDetailsAsync(
            SqlConnection connection,
            string schemaName,
            string tableName,
            List<string> indexColumns,
            IndexImpactAnalysisResult result,
            CancellationToken ct = default)
        {
            // Result set 1: storage diagnostics. object_resolved distinguishes a dropped
            // table (NULL objId) from a genuinely empty one so the UI can say which.
            // Result set 2: one row per existing index, columns in key/INCLUDE order.
            await using var cmd = new SqlCommand(@"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;

                DECLARE @objId INT = OBJECT_ID(QUOTENAME(@schema) + N'.' + QUOTENAME(@table));

                -- Result set 1: storage diagnostics. object_resolved distinguishes a dropped
                -- table (NULL objId) from a genuinely empty one so the UI can say which.
                SELECT
                    CASE WHEN @objId IS NULL THEN 0 ELSE 1 END AS object_resolved,
                    ISNULL((
                        SELECT SUM(
                            CASE
                                WHEN c.max_length = -1 THEN 24   -- LOB types: only a 16-24 byte leaf pointer
                                ELSE c.max_length
                            END)
                        FROM sys.columns c
                        WHERE c.object_id = @objId
                          AND EXISTS (
                              SELECT 1 FROM STRING_SPLIT(@columns, N',') s
                              WHERE LTRIM(RTRIM(s.value)) = c.name COLLATE DATABASE_DEFAULT)
                    ), 0) AS bytes_per_row,
                    ISNULL((
                        SELECT COUNT(*)
                        FROM sys.columns c
                        WHERE c.object_id = @objId
                          AND EXISTS (
                              SELECT 1 FROM STRING_SPLIT(@columns, N',') s
                              WHERE LTRIM(RTRIM(s.value)) = c.name COLLATE DATABASE_DEFAULT)
                    ), 0) AS matched_columns,
                    ISNULL((
                        SELECT SUM(p.[rows])
                        FROM sys.partitions p
                        WHERE p.object_id = @objId AND p.index_id IN (0, 1)
                    ), 0) AS row_count,
                    ISNULL((
                        SELECT SUM(ps.reserved_page_count) * 8192
                        FROM sys.dm_db_partition_stats ps
                        WHERE ps.object_id = @objId
                    ), 0) AS table_reserved_bytes;

                -- Result set 2: existing indexes on the table.
                SELECT
                    i.name AS index_name,
                    i.type_desc,
                    i.is_unique,
                    STUFF((
                        SELECT N', ' + QUOTENAME(c2.name)
                        FROM sys.index_columns ic
                        JOIN sys.columns c2 ON c2.object_id = ic.object_id AND c2.column_id = ic.column_id
                        WHERE ic.object_id = i.object_id
                          AND ic.index_id = i.index_id
                          AND ic.is_included_column = 0
                        ORDER BY ic.key_ordinal
                        FOR XML PATH(''), TYPE
                    ).value('.', 'NVARCHAR(MAX)'), 1, 2, '') AS key_columns,
                    STUFF((
                        SELECT N', ' + QUOTENAME(c3.name)
                        FROM sys.index_columns ic
                        JOIN sys.columns c3 ON c3.object_id = ic.object_id AND c3.column_id = ic.column_id
                        WHERE ic.object_id = i.object_id
                          AND ic.index_id = i.index_id
                          AND ic.is_included_column = 1
                        ORDER BY ic.index_column_id
                        FOR XML PATH(''), TYPE
                    ).value('.', 'NVARCHAR(MAX)'), 1, 2, '') AS include_columns,
                    ISNULL(ius.user_seeks + ius.user_scans + ius.user_lookups, 0) AS user_reads,
                    ISNULL(ius.user_updates, 0) AS user_writes
                FROM sys.indexes i
                LEFT JOIN sys.dm_db_index_usage_stats ius
                    ON ius.object_id = i.object_id
                    AND ius.index_id = i.index_id
                    AND ius.database_id = DB_ID()
                WHERE i.object_id = @objId
                  AND i.type IN (1, 2)            -- Clustered + Nonclustered
                ORDER BY i.index_id;
            ", connection);

            // Twelve seconds server-side for the batch, inside the 20-second token that also
            // cancels the reads.
            cmd.CommandTimeout = 12;
            // A blank schema is sent as dbo; OBJECT_ID then resolves the quoted schema-dot-table
            // name in the current database, and NULL means not found.
            cmd.Parameters.AddWithValue("@schema", string.IsNullOrWhiteSpace(schemaName) ? "dbo" : schemaName);
            cmd.Parameters.AddWithValue("@table", tableName);
            // Column names are joined with plain commas; the SQL splits them with STRING_SPLIT,
            // trims spaces and compares each to sys.columns names under the database default
            // collation.
            cmd.Parameters.AddWithValue("@columns", string.Join(",", indexColumns));

            await using var reader = await cmd.ExecuteReaderAsync(ct);

            if (await reader.ReadAsync(ct))
            {
                // The first result set always has one row, because it is a SELECT without FROM;
                // each value is NULL-checked and converted from whatever numeric type the server
                // returned.
                result.ObjectResolved          = !reader.IsDBNull(0) && Convert.ToInt32(reader.GetValue(0)) == 1;
                result.EstimatedBytesPerRow    = reader.IsDBNull(1) ? 0 : Convert.ToInt64(reader.GetValue(1));
                result.MatchedColumnCount      = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
                result.EstimatedRowCount       = reader.IsDBNull(3) ? 0 : Convert.ToInt64(reader.GetValue(3));
                // Reserved bytes sum every partition of the table, all of its indexes included, at
                // 8192 bytes per page.
                result.TableReservedBytes      = reader.IsDBNull(4) ? 0 : Convert.ToInt64(reader.GetValue(4));
                // Example: int, 4 bytes, nvarchar(50), max_length 100, and nvarchar(max), counted
                // as 24, give 128 bytes per row; with 1,000,000 rows that estimates 128,000,000
                // bytes. Rows come only from index 0 or 1, so the heap or clustered index is
                // counted once.
                result.EstimatedTotalSizeBytes = result.EstimatedBytesPerRow * result.EstimatedRowCount;
            }

            var indexes = new List<ExistingIndexInfo>();
            // Moves to the index list; nothing is read if the batch produced only one result set.
            if (await reader.NextResultAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    // Keys come in key_ordinal order and INCLUDE columns in index_column_id order,
                    // each bracket-quoted and joined with ', ', with STUFF removing the leading
                    // separator. Only clustered and nonclustered types are selected, so '(heap)'
                    // appears only for a NULL name, and reads and writes fall back to 0 without a
                    // usage row.
                    indexes.Add(new ExistingIndexInfo
                    {
                        IndexName      = reader.IsDBNull(0) ? "(heap)" : reader.GetString(0),
                        TypeDesc       = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        IsUnique       = !reader.IsDBNull(2) && reader.GetBoolean(2),
                        KeyColumns     = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                        IncludeColumns = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                        UserReads      = reader.IsDBNull(5) ? 0 : Convert.ToInt64(reader.GetValue(5)),
                        UserWrites     = reader.IsDBNull(6) ? 0 : Convert.ToInt64(reader.GetValue(6))
                    });
                }
            }
            // Replaced as a whole, with an empty list when the table was not resolved.
            result.ExistingIndexes = indexes;
        }
    }
}
