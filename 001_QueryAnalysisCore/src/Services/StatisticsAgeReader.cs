/*
 * Takes table names, removes blanks and case-insensitive duplicates, and sends them as one
 * comma-joined parameter to a single query that splits them on the server. Each result row, one
 * per statistics object on a user table, becomes a TableStatisticsInfo. Database NULLs become
 * empty strings, null dates or zero counts. Failures, including timeouts and caller cancellation,
 * come back as an error message beside whatever rows were read rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Reads <c>sys.stats</c> + <c>sys.dm_db_stats_properties</c> for a set of tables so callers can
/// see when each table's statistics were last collected. Stale statistics (e.g. 6 months old)
/// are a common cause of bad plans.
/// </summary>
public static class StatisticsAgeReader
{
    /// <summary>
    /// The FOR XML PATH subquery joins column names in stats_column_id order, each prefixed with ",
    /// ". STUFF then removes the first two characters, so columns A and B give ", A, B" and then
    /// "A, B". OUTER APPLY keeps statistics rows that have no properties row, which is why the
    /// property columns can be NULL when read.
    /// </summary>
    private const string Sql = @"
            SELECT
                OBJECT_NAME(s.object_id)                    AS table_name,
                s.name                                      AS stats_name,
                STUFF((
                    SELECT N', ' + c.name
                    FROM sys.stats_columns sc
                    JOIN sys.columns c ON c.object_id = sc.object_id AND c.column_id = sc.column_id
                    WHERE sc.object_id = s.object_id AND sc.stats_id = s.stats_id
                    ORDER BY sc.stats_column_id
                    FOR XML PATH(''), TYPE
                ).value('.', 'NVARCHAR(MAX)'), 1, 2, '')    AS stats_columns,
                sp.last_updated,
                sp.[rows],
                sp.rows_sampled,
                sp.modification_counter
            FROM sys.stats AS s
            OUTER APPLY sys.dm_db_stats_properties(s.object_id, s.stats_id) AS sp
            WHERE s.object_id IN (SELECT OBJECT_ID(value) FROM STRING_SPLIT(@tables, ','))
              AND OBJECTPROPERTY(s.object_id, 'IsUserTable') = 1
            ORDER BY OBJECT_NAME(s.object_id), s.name;";

    public static async Task<(List<TableStatisticsInfo> Stats, string? ErrorMessage)> ReadAsync(
        string connectionString,
        string databaseName,
        IEnumerable<string> tableNames,
        CancellationToken ct = default)
    {
        var result = new List<TableStatisticsInfo>();

        // Null input counts as empty. Trimming comes before Distinct, so " Orders" and "orders"
        // collapse into one entry.
        var distinctNames = (tableNames ?? Array.Empty<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With no usable names, no connection is opened and the result is an empty list with a
        // null error.
        if (distinctNames.Count == 0)
            return (result, null);

        try
        {
            // The linked source cancels when the caller cancels or after 20 seconds. This one
            // budget covers opening the connection, switching database and reading every row.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(TimeSpan.FromSeconds(20));

            // This overrides any connect timeout set in the supplied connection string.
            var csb = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = 8,
            };
            await using var connection = new SqlConnection(csb.ConnectionString);
            await connection.OpenAsync(linked.Token);

            // A blank name keeps the database the connection opened on.
            if (!string.IsNullOrWhiteSpace(databaseName))
                await connection.ChangeDatabaseAsync(databaseName, linked.Token);

            await using var cmd = new SqlCommand(Sql, connection)
            {
                CommandTimeout = 15,
            };
            cmd.Parameters.AddWithValue("@tables", string.Join(",", distinctNames));

            await using var reader = await cmd.ExecuteReaderAsync(linked.Token);
            while (await reader.ReadAsync(linked.Token))
            {
                // Convert.ToInt64 over GetValue accepts any integer type the query returns for the
                // count columns.
                result.Add(new TableStatisticsInfo
                {
                    TableName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    StatisticsName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    Columns = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    LastUpdated = reader.IsDBNull(3) ? (DateTime?)null : reader.GetDateTime(3),
                    RowsInTable = reader.IsDBNull(4) ? 0 : Convert.ToInt64(reader.GetValue(4)),
                    RowsSampled = reader.IsDBNull(5) ? 0 : Convert.ToInt64(reader.GetValue(5)),
                    ModificationCounter = reader.IsDBNull(6) ? 0 : Convert.ToInt64(reader.GetValue(6)),
                });
            }

            return (result, null);
        }
        catch (Exception ex)
        {
            // The caller decides how to surface this; we don't throw so a stats query failure
            // doesn't kill the caller's flow.
            return (result, ex.Message);
        }
    }
}
