using Microsoft.Data.SqlClient;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Reads one statistics histogram for a plan predicate's column, the optimizer's raw estimate model.
/// Opens its own connection, bounded by connect, command and overall timeouts. Read-only: only
/// catalog views and statistics are queried.
/// </summary>
public static class StatisticsHistogramReader
{
    // Step one: resolve the column's id, type and exact type parameters.
    private const string ColumnSql = @"
            DECLARE @objId INT = OBJECT_ID(QUOTENAME(@schema) + N'.' + QUOTENAME(@table));

            SELECT @objId AS object_id,
                   c.column_id,
                   TYPE_NAME(c.system_type_id) AS type_name,
                   c.precision,
                   c.scale,
                   c.collation_name
            FROM sys.columns AS c
            WHERE c.object_id = @objId AND c.name = @column;";

    // Candidate statistics whose leading key column is the column, each with its staleness
    // indicators for the freshness tag. Filtered (has_filter) statistics describe a row subset and
    // are never candidates.
    private const string StatisticsSql = @"
            SELECT s.stats_id, s.name, sp.last_updated, sp.[rows], sp.rows_sampled, sp.modification_counter
            FROM sys.stats AS s
            JOIN sys.stats_columns AS sc
                ON sc.object_id = s.object_id AND sc.stats_id = s.stats_id AND sc.stats_column_id = 1
            OUTER APPLY sys.dm_db_stats_properties(s.object_id, s.stats_id) AS sp
            WHERE s.object_id = @objId AND sc.column_id = @columnId AND s.has_filter = 0;";

    /// <param name="database">The database whose statistics to read (the operator's database,
    ///   resolved by the caller); empty keeps the connection's default.</param>
    /// <param name="predicate">The resolved predicate column.</param>
    /// <param name="value">The cleaned value text to locate in the histogram (left of BETWEEN).</param>
    /// <param name="secondValue">The BETWEEN range's upper bound, or null for a point lookup.</param>
    /// <param name="statisticsUsedByPlan">Statistics names the plan recorded as used, for the flag.</param>
    public static async Task<HistogramResult> ReadAsync(
        string connectionString,
        string database,
        PlanPredicateValue predicate,
        string value,
        string? secondValue,
        IReadOnlyCollection<string> statisticsUsedByPlan,
        CancellationToken ct = default)
    {
        // The result is created first so that every early return, and the catch, reports the
        // identifying fields together with any problem or error.
        var result = new HistogramResult
        {
            Database = database ?? string.Empty,
            Schema = predicate.Schema,
            Table = predicate.Table,
            Column = predicate.Column,
            ValueText = value
        };

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 20-second budget covers opening the connection, changing database and all three
            // queries together. The caller's token can still cancel sooner through the linked
            // source.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));

            // Tight connect timeout so the own connection can't hang on a dead server.
            var builder = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 8 };
            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync(timeout.Token);
            // A blank database keeps whichever database the connection string selects.
            if (!string.IsNullOrWhiteSpace(database))
                await conn.ChangeDatabaseAsync(database, timeout.Token);

            int objectId, columnId;
            string? typeName;
            HistogramComparison? comparison;
            await using (var cmd = new SqlCommand(ColumnSql, conn))
            {
                cmd.CommandTimeout = 15;
                // An empty or null schema falls back to dbo. OBJECT_ID then resolves the quoted
                // schema.table name in the current database, so ChangeDatabaseAsync must have run
                // first.
                cmd.Parameters.AddWithValue("@schema", string.IsNullOrEmpty(predicate.Schema) ? "dbo" : predicate.Schema);
                cmd.Parameters.AddWithValue("@table", predicate.Table);
                cmd.Parameters.AddWithValue("@column", predicate.Column);
                await using var r = await cmd.ExecuteReaderAsync(timeout.Token);
                // No row means the object or the column name did not match, since a null object id
                // matches no rows in sys.columns.
                if (!await r.ReadAsync(timeout.Token))
                {
                    result.Problem = HistogramProblem.ColumnNotFound;
                    return result;
                }
                objectId = Convert.ToInt32(r.GetValue(0));
                columnId = Convert.ToInt32(r.GetValue(1));
                typeName = r.IsDBNull(2) ? null : r.GetString(2);
                var precision = Convert.ToInt32(r.GetValue(3));
                var scale = Convert.ToInt32(r.GetValue(4));
                var collationName = r.IsDBNull(5) ? null : r.GetString(5);

                comparison = HistogramLookup.ComparisonFor(typeName, precision, scale, collationName);
            }

            // A column whose type has no comparison is rejected before any statistics are read,
            // because the histogram SQL is built from that comparison.
            if (comparison is null)
            {
                result.Problem = HistogramProblem.TypeNotSupported;
                return result;
            }

            List<HistogramStatisticsCandidate> candidates;
            await using (var cmd = new SqlCommand(StatisticsSql, conn))
            {
                cmd.CommandTimeout = 15;
                cmd.Parameters.AddWithValue("@objId", objectId);
                cmd.Parameters.AddWithValue("@columnId", columnId);
                candidates = new List<HistogramStatisticsCandidate>();
                await using var r = await cmd.ExecuteReaderAsync(timeout.Token);
                while (await r.ReadAsync(timeout.Token))
                {
                    // Missing staleness properties (from the outer apply) are read as 0 rather
                    // than null, so a candidate without properties shows zero rows and
                    // modifications.
                    candidates.Add(new HistogramStatisticsCandidate
                    {
                        StatsId = Convert.ToInt32(r.GetValue(0)),
                        Name = r.GetString(1),
                        LastUpdated = r.IsDBNull(2) ? null : r.GetDateTime(2),
                        Rows = r.IsDBNull(3) ? 0L : Convert.ToInt64(r.GetValue(3)),
                        RowsSampled = r.IsDBNull(4) ? 0L : Convert.ToInt64(r.GetValue(4)),
                        ModificationCounter = r.IsDBNull(5) ? 0L : Convert.ToInt64(r.GetValue(5))
                    });
                }
            }

            // A null pick, including the case where no candidates were read, is reported as
            // NoStatistics rather than as an error.
            var chosen = HistogramLookup.PickStatistics(candidates, statisticsUsedByPlan);
            if (chosen is null)
            {
                result.Problem = HistogramProblem.NoStatistics;
                return result;
            }

            result.StatisticsName = chosen.Name;
            // The flag compares names case-insensitively, so a plan name that differs from the
            // catalog name only in case still counts as used.
            result.UsedByOptimizer = statisticsUsedByPlan.Contains(chosen.Name, StringComparer.OrdinalIgnoreCase);
            result.LastUpdated = chosen.LastUpdated;
            result.Rows = chosen.Rows;
            result.RowsSampled = chosen.RowsSampled;
            result.ModificationCounter = chosen.ModificationCounter;

            var steps = new List<HistogramStep>();
            try
            {
                // Columns: step number, range high key, range rows, equal rows, distinct range rows,
                // average range rows, NULL-step flag, and the value's comparison to the key (both bounds).
                await using var cmd = new SqlCommand(HistogramLookup.BuildHistogramSql(comparison), conn);
                cmd.CommandTimeout = 15;
                cmd.Parameters.AddWithValue("@objId", objectId);
                cmd.Parameters.AddWithValue("@statsId", chosen.StatsId);
                // Both values go in as nvarchar(4000) text, so converting them to the column's
                // type is left to the generated SQL built from the comparison. A value longer than
                // 4000 characters does not fit this declared size.
                cmd.Parameters.Add("@value", System.Data.SqlDbType.NVarChar, 4000).Value = value;
                cmd.Parameters.Add("@value2", System.Data.SqlDbType.NVarChar, 4000).Value =
                    (object?)secondValue ?? DBNull.Value;
                await using var r = await cmd.ExecuteReaderAsync(timeout.Token);
                while (await r.ReadAsync(timeout.Token))
                {
                    // Column 6 is the NULL-step flag; a NULL step's key is shown as the text
                    // "NULL" whatever column 1 holds.
                    var isNullStep = Convert.ToInt32(r.GetValue(6)) == 1;
                    steps.Add(new HistogramStep
                    {
                        StepNumber = Convert.ToInt32(r.GetValue(0)),
                        RangeHighKey = isNullStep || r.IsDBNull(1) ? "NULL" : r.GetString(1),
                        IsNullStep = isNullStep,
                        RangeRows = r.IsDBNull(2) ? 0 : Convert.ToDouble(r.GetValue(2)),
                        EqualRows = r.IsDBNull(3) ? 0 : Convert.ToDouble(r.GetValue(3)),
                        DistinctRangeRows = r.IsDBNull(4) ? 0 : Convert.ToDouble(r.GetValue(4)),
                        AverageRangeRows = r.IsDBNull(5) ? 0 : Convert.ToDouble(r.GetValue(5)),
                        Comparison = r.IsDBNull(7) ? (int?)null : Convert.ToInt32(r.GetValue(7)),
                        SecondComparison = r.IsDBNull(8) ? (int?)null : Convert.ToInt32(r.GetValue(8))
                    });
                }
            }
            catch (SqlException ex) when (ex.Number == 208)
            {
                result.Problem = HistogramProblem.HistogramUnavailable;
                return result;
            }

            result.Steps = steps;
            var (position, step, histogramRows) = HistogramLookup.Locate(steps);
            result.Position = position;
            result.Step = step;
            result.HistogramRows = histogramRows;
            // Only the located step is flagged; when Locate finds no step (for example an empty
            // histogram), every step keeps its default flag.
            if (result.Step is not null) result.Step.IsMatch = true;

            return result;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            return result;
        }
    }
}
