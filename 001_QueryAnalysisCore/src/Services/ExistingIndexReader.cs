/*
 * Fetches the clustered and nonclustered indexes of one table, with their key and included column
 * lists and usage counts, as ExistingIndexInfo rows. ReadAsync opens a connection, optionally
 * switches database, runs the single Sql query with schema and table passed as parameters, and
 * maps each row. Failures are returned, not thrown: the caller gets any rows already read plus the
 * exception message.
 */
using Microsoft.Data.SqlClient;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Reads existing indexes for a table from sys.indexes + sys.index_columns,
/// enriched with read/write counters from sys.dm_db_index_usage_stats. This is
/// the minimum needed to point out "column X is already covered by index Y" or
/// "index Y is unused and could be a drop candidate".
/// </summary>
public static class ExistingIndexReader
{
    /// <summary>
    /// If OBJECT_ID cannot resolve the name it yields NULL, nothing matches, and the caller gets an
    /// empty list with no error. STUFF(..., 1, 2, '') drops the leading ", " from each concatenated
    /// list, and an index with no included columns gives NULL. The LEFT JOIN keeps indexes that
    /// have no usage row, reporting them as 0 reads and 0 writes. DB_ID() limits the usage stats to
    /// the current database.
    /// </summary>
    private const string Sql = @"
            DECLARE @objId INT = OBJECT_ID(QUOTENAME(@schema) + N'.' + QUOTENAME(@table));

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
              AND i.type IN (1, 2)            -- clustered + nonclustered
            ORDER BY i.index_id;";

    public static async Task<(List<ExistingIndexInfo> Indexes, string? Error)> ReadAsync(
        string connectionString,
        string? databaseName,
        string? schemaName,
        string? tableName,
        CancellationToken ct = default)
    {
        // Created before the try so the catch block can return rows read before a failure.
        var indexes = new List<ExistingIndexInfo>();
        if (string.IsNullOrWhiteSpace(tableName))
            return (indexes, "No table name.");

        try
        {
            // Bound the whole read. The query runs nested FOR XML subqueries per index row;
            // 15s caps the worst case.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(15));

            // The 8-second connect limit sits inside the 15-second overall deadline.
            var csb = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 8 };
            await using var connection = new SqlConnection(csb.ConnectionString);
            await connection.OpenAsync(deadline.Token);
            // Switching happens before the query so OBJECT_ID and DB_ID() both refer to the
            // requested database.
            if (!string.IsNullOrWhiteSpace(databaseName))
                await connection.ChangeDatabaseAsync(databaseName, deadline.Token);

            // The 12-second command limit applies alongside the linked deadline token.
            await using var command = new SqlCommand(Sql, connection) { CommandTimeout = 12 };
            // Brackets are stripped because the SQL applies QUOTENAME itself, so "[Sales]" is
            // passed as "Sales". A blank schema falls back to "dbo".
            var schema = string.IsNullOrWhiteSpace(schemaName) ? "dbo" : schemaName.Trim('[', ']');
            var table = tableName.Trim('[', ']');
            command.Parameters.AddWithValue("@schema", schema);
            command.Parameters.AddWithValue("@table", table);

            await using var reader = await command.ExecuteReaderAsync(deadline.Token);
            while (await reader.ReadAsync(deadline.Token))
            {
                // NULL columns map to an empty string or 0. Convert accepts whatever numeric type
                // the server returns for the read sum.
                indexes.Add(new ExistingIndexInfo
                {
                    IndexName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    TypeDesc = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    IsUnique = !reader.IsDBNull(2) && Convert.ToBoolean(reader.GetValue(2)),
                    KeyColumns = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    IncludeColumns = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    UserReads = reader.IsDBNull(5) ? 0 : Convert.ToInt64(reader.GetValue(5)),
                    UserWrites = reader.IsDBNull(6) ? 0 : Convert.ToInt64(reader.GetValue(6))
                });
            }
            return (indexes, null);
        }
        catch (Exception ex)
        {
            // Cancellation by the caller's token or by the 15-second deadline also ends up here as
            // a message.
            return (indexes, ex.Message);
        }
    }
}
