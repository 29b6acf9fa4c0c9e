using Microsoft.Data.SqlClient;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Runs a query with <c>SET STATISTICS XML ON</c> and collects the actual-plan XML,
/// STATISTICS IO from the info-message channel, and the session wait-stat delta around the run.
/// </summary>
public static class ActualPlanRunner
{
    /// <summary>
    /// SQL Server always gives the plan result set this single column name, which is how plan sets
    /// are told apart from the query's own data.
    /// </summary>
    private const string ShowplanColumn = "Microsoft SQL Server 2005 XML Showplan";

    public static async Task<ActualPlanResult> RunAsync(
        string connectionString, string sql, int timeoutSeconds = 30, CancellationToken ct = default)
    {
        // A refused query never opens a connection, and its result carries no timing.
        var refusal = QueryExecutionGuard.Inspect(sql);
        if (!refusal.IsReadOnly)
            return new ActualPlanResult { Refusal = refusal };

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The fixed 10-second limit applies only to opening the connection; timeoutSeconds
            // governs each command.
            var builder = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 10 };

            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync(ct);

            // The plan is retrieved as a result set of plan XML on the command it ran under.
            await using (var setup = new SqlCommand(
                "SET STATISTICS XML ON; SET STATISTICS IO ON;", connection))
            {
                setup.CommandTimeout = timeoutSeconds;
                await setup.ExecuteNonQueryAsync(ct);
            }

            var messages = new List<string>();
            SqlInfoMessageEventHandler onInfoMessage = (_, args) => messages.Add(args.Message);
            connection.InfoMessage += onInfoMessage;

            var before = await ReadSessionWaitsAsync(connection, timeoutSeconds, ct);

            string? planXml = null;
            long rowsReturned = 0;

            await using (var command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = timeoutSeconds;
                await using var reader = await command.ExecuteReaderAsync(ct);

                // With STATISTICS XML ON each statement's plan arrives as its own result set,
                // hence walking every set.
                do
                {
                    var isShowplan = reader.FieldCount == 1 &&
                                     string.Equals(reader.GetName(0), ShowplanColumn, StringComparison.OrdinalIgnoreCase);
                    while (await reader.ReadAsync(ct))
                    {
                        if (isShowplan)
                        {
                            // Each statement's plan overwrites the last, so a multi-statement
                            // batch keeps only the final non-empty plan.
                            var value = reader.IsDBNull(0) ? null : reader.GetString(0);
                            if (!string.IsNullOrEmpty(value))
                                planXml = value;
                        }
                        else
                        {
                            // Counts data rows across every result set of the batch, not just the
                            // first.
                            rowsReturned++;
                        }
                    }
                } while (await reader.NextResultAsync(ct));

                // The waits table is live, so read it while the connection is still open
                // and the same session has just run the measured work.
                await reader.CloseAsync();
                connection.InfoMessage -= onInfoMessage;
                var after = await ReadSessionWaitsAsync(connection, timeoutSeconds, ct);

                sw.Stop();
                // A run that yields no plan still returns its rows, I/O and waits alongside the
                // error message.
                return new ActualPlanResult
                {
                    PlanXml = planXml,
                    RowsReturned = rowsReturned,
                    TableIo = StatisticsIoParser.Parse(messages),
                    Waits = SessionWaitCalculator.Diff(before, after),
                    ElapsedMs = sw.ElapsedMilliseconds,
                    ErrorMessage = planXml is null ? "The query ran but returned no execution plan." : null,
                };
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            // This also catches cancellation and timeouts, so they come back as an error message
            // and are not thrown.
            return new ActualPlanResult { ElapsedMs = sw.ElapsedMilliseconds, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Returns an empty list on any failure, and null columns become empty or zero.
    /// </summary>
    private static async Task<List<SessionWait>> ReadSessionWaitsAsync(
        SqlConnection connection, int timeoutSeconds, CancellationToken ct)
    {
        var waits = new List<SessionWait>();
        try
        {
            await using var command = new SqlCommand(@"
                SELECT wait_type, wait_time_ms, waiting_tasks_count, signal_wait_time_ms
                FROM sys.dm_exec_session_wait_stats
                WHERE session_id = @@SPID;", connection) { CommandTimeout = timeoutSeconds };

            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                waits.Add(new SessionWait
                {
                    WaitType = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    WaitTimeMs = reader.IsDBNull(1) ? 0 : Convert.ToInt64(reader.GetValue(1)),
                    WaitingTasks = reader.IsDBNull(2) ? 0 : Convert.ToInt64(reader.GetValue(2)),
                    SignalWaitTimeMs = reader.IsDBNull(3) ? 0 : Convert.ToInt64(reader.GetValue(3)),
                });
            }
        }
        catch (Exception)
        {
            // Wait capture is best-effort; the plan itself is the primary output.
        }

        return waits;
    }
}
