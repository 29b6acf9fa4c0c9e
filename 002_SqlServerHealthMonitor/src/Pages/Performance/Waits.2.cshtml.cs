/*
 * Backs a wait-statistics page: a full page load, three JSON handlers (since-restart totals, a
 * two-sample delta and the tasks waiting at this moment) and a CSV export. The two wait-stats
 * handlers fetch rows through a per-server query object, adjust them with PresenceAwareness, then
 * pass them to ShapeForChart for filtering, sorting and trimming. The delta handler reads
 * sys.dm_os_wait_stats twice and hands both snapshots to ComputeDelta, which subtracts them and
 * recomputes shares. The waiting-tasks handler runs its own SQL directly. Every handler checks
 * CanAccessMonitoring and a server id before touching a connection.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using SqlServerHealthMonitor.Resources;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Performance
{
    /// <summary>
    /// Live Waits page — refreshes against sys.dm_os_wait_stats, with a delta mode that
    /// samples the DMV twice and subtracts. Backs the "why is SQL slow right now?"
    /// diagnostic that responders reach for first.
    /// </summary>
    public class WaitsModel : BasePageModel
    {
        public WaitsModel(
            IConfigurationService configService,
            ISqlServerConnectionFactory connectionFactory,
            ILogger<WaitsModel> logger,
            IStringLocalizer<SharedResource> sharedLocalizer)
            : base(configService, connectionFactory, sharedLocalizer, logger)
        {
        }

        public List<WaitStatsInfo> WaitStats { get; set; } = new();
        /// <summary>
        /// Page-level defaults for the first render; OnGetAsync replaces them only with valid query
        /// values.
        /// </summary>
        public int TopCount { get; set; } = 20;
        public string SortBy { get; set; } = "WaitTime";
        public long MinWaitTime { get; set; }

        public async Task OnGetAsync(string? selectedServerId = null,
            int? topCount = null, string? sortBy = null, long? minWaitTime = null)
        {
            // Runs first so the base state, including SelectedServerId, is ready before the access
            // and server checks below.
            await InitializePageAsync();

            // Out-of-range input is ignored, not rejected: topCount=0 or -5 leaves TopCount at 20,
            // and minWaitTime=-1 leaves MinWaitTime at 0.
            if (topCount.HasValue && topCount.Value > 0) TopCount = topCount.Value;
            if (!string.IsNullOrEmpty(sortBy)) SortBy = sortBy;
            if (minWaitTime.HasValue && minWaitTime.Value >= 0) MinWaitTime = minWaitTime.Value;

            // Tests the SelectedServerId property, not the selectedServerId argument, so a server
            // must already be resolved during initialization.
            if (CanAccessMonitoring() && !string.IsNullOrEmpty(SelectedServerId))
            {
                try
                {
                    WaitStats = await GetWaitStatsAsync();
                }
                catch (Exception ex)
                {
                    // The page still renders with an empty WaitStats list; the message goes to
                    // ErrorMessage rather than to an error response.
                    ErrorMessage = $"Error fetching wait statistics: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// Cumulative since last SQL Server restart. The default mode — fast, matches what
        /// most monitoring tools show, and is the right baseline for trending.
        /// </summary>
        public async Task<IActionResult> OnGetWaitsCumulativeAsync(string? selectedServerId,
            int topCount = 20, string sortBy = "WaitTime", long minWaitTime = 0,
            bool excludeIdleWaits = true, string[]? suppress = null)
        {
            // Only the access failure carries a 403; a missing server id comes back as a normal
            // 200 JSON body with an error field.
            if (!CanAccessMonitoring())
                return new JsonResult(new { error = "Access denied" }) { StatusCode = 403 };
            if (string.IsNullOrEmpty(selectedServerId))
                return new JsonResult(new { error = "selectedServerId required" });

            var connectionString = _configService.BuildConnectionString(selectedServerId);
            var query = _queryFactory.CreateQuery(selectedServerId);
            // A null result becomes an empty list, so every later step can assume a non-null
            // collection.
            var waits = await query.GetWaitStatsAsync(connectionString)
                                   ?? new List<WaitStatsInfo>();

            // Presence-snapshot fallback: if aggregate wait time is structurally invert-
            // correlated with user concurrency (the classic CX*/parallelism case where more
            // parallel work → less aggregate wait because queries run faster), recompute
            // totals from the wait that's actually PRESENT in sys.dm_exec_requests.
            if (waits.Count > 0)
            {
                try
                {
                    // Runs only when there are rows to adjust. Any failure in sampling or applying
                    // is logged, and the unadjusted totals are returned instead of failing the
                    // request.
                    var presence = await PerformanceTab.PresenceAwareness.SampleAsync(connectionString, sampleSeconds: 3);
                    await PerformanceTab.PresenceAwareness.ApplyAsync(waits, connectionString, presence);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Presence-snapshot fallback failed; returning cumulative-only totals.");
                }
            }

            // Shaping happens after the presence adjustment, so ranking, the minimum-time filter
            // and idle exclusion all see the adjusted numbers.
            var summary = ShapeForChart(waits, topCount, sortBy, minWaitTime,
                                        excludeIdleWaits, suppress);
            return new JsonResult(summary);
        }

        /// <summary>
        /// Live-delta mode: samples sys.dm_os_wait_stats twice with a delay and subtracts.
        /// Reveals what's waiting RIGHT NOW rather than since-restart — useful when an
        /// issue is active and the cumulative ranking still shows whatever dominated at
        /// boot. Capped at 60s so the user isn't left staring at a spinner.
        /// </summary>
        public async Task<IActionResult> OnGetWaitsDeltaAsync(string? selectedServerId,
            int sampleSeconds = 10, int topCount = 20, string sortBy = "WaitTime",
            long minWaitTime = 0, bool excludeIdleWaits = true, string[]? suppress = null)
        {
            // Same guards as the cumulative handler: 403 for access, and a plain JSON error when
            // no server is given.
            if (!CanAccessMonitoring())
                return new JsonResult(new { error = "Access denied" }) { StatusCode = 403 };
            if (string.IsNullOrEmpty(selectedServerId))
                return new JsonResult(new { error = "selectedServerId required" });

            // Clamps the window to 2–60 seconds; for example, 0 becomes 2 and 120 becomes 60.
            sampleSeconds = Math.Max(2, Math.Min(60, sampleSeconds));

            var connectionString = _configService.BuildConnectionString(selectedServerId);
            var query = _queryFactory.CreateQuery(selectedServerId);

            // Both snapshots use the same query object and connection string, so the subtraction
            // compares like with like.
            var first = await query.GetWaitStatsAsync(connectionString) ?? new List<WaitStatsInfo>();
            // The request is held open for the whole sampling window, and the presence sample
            // below adds to it.
            await Task.Delay(TimeSpan.FromSeconds(sampleSeconds));
            var second = await query.GetWaitStatsAsync(connectionString) ?? new List<WaitStatsInfo>();

            var delta = ComputeDelta(first, second);
            // Same presence fallback applies to the live-delta view: if the dominant wait
            // is a CX* type whose delta is inverted, replace the bogus numbers with live
            // session counts. Sampling cost is small (one rolling 3s window) and only
            // matters when the heuristic catches the inversion.
            var presence = await PerformanceTab.PresenceAwareness.SampleAsync(connectionString, sampleSeconds: 3);
            // Unlike the cumulative handler, this presence step has no try/catch, so any exception
            // it throws leaves the handler.
            await PerformanceTab.PresenceAwareness.ApplyAsync(delta, connectionString, presence);

            var summary = ShapeForChart(delta, topCount, sortBy, minWaitTime,
                                        excludeIdleWaits, suppress);
            // Extra keys let the client tell a delta payload from a cumulative one and label the
            // actual window used, which may be the clamped value.
            summary["mode"] = "delta";
            summary["sampleSeconds"] = sampleSeconds;
            return new JsonResult(summary);
        }

        /// <summary>
        /// Computes (current - previous) for every wait type present in both snapshots.
        /// Wait types that appear only in <paramref name="current"/> are kept as-is
        /// (they accumulated entirely during the sample window).
        /// </summary>
        private static List<WaitStatsInfo> ComputeDelta(
            List<WaitStatsInfo> previous, List<WaitStatsInfo> current)
        {
            // Indexes the first snapshot by wait type. ToDictionary throws ArgumentException if
            // the same WaitType appears twice in it.
            var byType = previous.ToDictionary(w => w.WaitType, w => w);
            var totalDelta = 0L;
            var deltaRows = new List<WaitStatsInfo>();

            foreach (var cur in current)
            {
                // When a type is missing from the first snapshot, prev is null and each `?? 0`
                // keeps the full current value. Types that appear only in the first snapshot never
                // reach this loop and are dropped.
                byType.TryGetValue(cur.WaitType, out var prev);

                // Negative differences are clamped to 0, so a counter that went down between
                // samples, for example after the stats were cleared, never produces negative time.
                var waitTimeMs = Math.Max(0, cur.WaitTimeMs - (prev?.WaitTimeMs ?? 0));
                var waitingTasksCount = Math.Max(0, cur.WaitingTasksCount - (prev?.WaitingTasksCount ?? 0));
                var signalWaitTimeMs = Math.Max(0, cur.SignalWaitTimeMs - (prev?.SignalWaitTimeMs ?? 0));

                // Drops wait types with no activity in the window, keeping the list and the total
                // limited to types that actually moved.
                if (waitTimeMs == 0 && waitingTasksCount == 0) continue;

                // The total counts only the rows that were kept. Example: a 600 ms delta in a 2000
                // ms total gives PercentageOfTotal 30.
                totalDelta += waitTimeMs;
                deltaRows.Add(new WaitStatsInfo
                {
                    WaitType = cur.WaitType,
                    WaitingTasksCount = waitingTasksCount,
                    WaitTimeMs = waitTimeMs,
                    SignalWaitTimeMs = signalWaitTimeMs,
                    ResourceWaitTimeMs = Math.Max(0, waitTimeMs - signalWaitTimeMs),
                    Category = cur.Category,
                    Description = cur.Description
                });
            }

            // Recompute percentages against the delta total rather than the (much larger)
            // cumulative total from DMV.
            if (totalDelta > 0)
            {
                // Skipped when every kept row has 0 ms, which avoids dividing by zero; those rows
                // keep whatever PercentageOfTotal and AvgWaitMs the new object starts with.
                foreach (var row in deltaRows)
                {
                    row.PercentageOfTotal = row.WaitTimeMs * 100.0 / totalDelta;
                    // Average per completed wait in the window. Example: 600 ms across 40 tasks
                    // gives 15 ms; 0 tasks gives 0.
                    row.AvgWaitMs = row.WaitingTasksCount > 0
                        ? (double)row.WaitTimeMs / row.WaitingTasksCount
                        : 0;
                }
            }

            return deltaRows;
        }

        /// <summary>
        /// Currently-executing tasks that are waiting right now. Backs the "what's blocked
        /// right now" panel — using sys.dm_os_waiting_tasks because sys.dm_os_wait_stats
        /// is a since-restart aggregate and won't respond to "live" investigations.
        /// </summary>
        public async Task<IActionResult> OnGetWaitingTasksAsync(string? selectedServerId,
            bool excludeIdleWaits = true, string[]? suppress = null)
        {
            // Same access and server-id guards as the other JSON handlers.
            if (!CanAccessMonitoring())
                return new JsonResult(new { error = "Access denied" }) { StatusCode = 403 };
            if (string.IsNullOrEmpty(selectedServerId))
                return new JsonResult(new { error = "selectedServerId required" });

            var connectionString = _configService.BuildConnectionString(selectedServerId);

            // Selects waiting tasks for sessions above 50, categorized by prefix. Each task is
            // joined to its session, optionally to its request, and to the statement text being
            // run. The SUBSTRING turns the request's byte offsets into characters by halving them;
            // an end offset of -1 means the statement runs to the end of the batch. The WHERE
            // clause removes 'Other' waits when idle exclusion is on. It also removes any row
            // whose wait type or category matches a comma-separated entry in @suppress.
            var sql = @"
DECLARE @lastRestartTime datetime;
SELECT @lastRestartTime = sqlserver_start_time FROM sys.dm_os_sys_info;

WITH waiting AS (
    SELECT
        wt.session_id,
        wt.wait_type,
        wt.wait_duration_ms,
        CASE
            WHEN wt.wait_type LIKE 'LCK_%' THEN 'Lock'
            WHEN wt.wait_type LIKE 'LATCH_%' THEN 'Latch'
            WHEN wt.wait_type LIKE 'PAGELATCH_%' THEN 'Page Latch'
            WHEN wt.wait_type LIKE 'PAGEIOLATCH_%' THEN 'IO'
            WHEN wt.wait_type IN ('ASYNC_NETWORK_IO', 'NETWORK_IO') THEN 'Network'
            WHEN wt.wait_type LIKE 'CX%' THEN 'Parallelism'
            WHEN wt.wait_type IN ('IO_COMPLETION', 'PAGEIOLATCH_UP') THEN 'IO'
            WHEN wt.wait_type LIKE 'WRITELOG%' OR wt.wait_type LIKE 'LOGMGR%' THEN 'IO'
            WHEN wt.wait_type LIKE 'BACKUP%' THEN 'IO'
            ELSE 'Other'
        END AS wait_category,
        wt.blocking_session_id,
        wt.resource_description
    FROM sys.dm_os_waiting_tasks wt
    WHERE wt.session_id IS NOT NULL
      AND wt.session_id > 50
)
SELECT
    CAST(w.session_id AS int) AS session_id,
    w.wait_type,
    w.wait_category,
    w.wait_duration_ms,
    CAST(ISNULL(w.blocking_session_id, 0) AS int) AS blocking_session_id,
    ISNULL(w.resource_description, '') AS resource_description,
    CAST(ISNULL(r.database_id, 0) AS int) AS database_id,
    ISNULL(DB_NAME(r.database_id), '') AS database_name,
    ISNULL(r.command, '') AS command,
    ISNULL(r.status, '') AS status,
    ISNULL(SUBSTRING(qt.text, r.statement_start_offset/2 + 1,
        CASE WHEN r.statement_end_offset = -1
             THEN LEN(CONVERT(NVARCHAR(MAX), qt.text)) * 2
             ELSE (r.statement_end_offset - r.statement_start_offset) / 2 + 1 END), '') AS query_text,
    s.login_name,
    ISNULL(s.host_name, '') AS host_name,
    ISNULL(s.program_name, '') AS program_name,
    s.login_time
FROM waiting w
INNER JOIN sys.dm_exec_sessions s ON w.session_id = s.session_id
LEFT JOIN sys.dm_exec_requests r ON w.session_id = r.session_id
OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) qt
WHERE (@excludeIdleWaits = 0 OR w.wait_category <> 'Other' OR w.wait_type LIKE 'LCK_%')
  AND ((@noSuppressions = 1) OR NOT
           (w.wait_type IN (SELECT value FROM STRING_SPLIT(@suppress, ','))
              OR w.wait_category IN (SELECT value FROM STRING_SPLIT(@suppress, ','))))
ORDER BY w.wait_duration_ms DESC;";

            // Filled row by row; on any error the handler returns only the error, not a partial
            // list.
            var waiting = new List<WaitingTaskInfo>();
            try
            {
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();

                // Applies a 30-second limit to the command.
                using var command = new SqlCommand(sql, connection) { CommandTimeout = 30 };
                // The three parameters drive the WHERE clause: 1/0 for idle exclusion, a flag that
                // skips suppression for a null or empty array, and the entries joined with commas
                // for STRING_SPLIT.
                command.Parameters.AddWithValue("@excludeIdleWaits", excludeIdleWaits ? 1 : 0);
                command.Parameters.AddWithValue("@noSuppressions",
                    (suppress == null || suppress.Length == 0) ? 1 : 0);
                command.Parameters.AddWithValue("@suppress",
                    suppress == null ? "" : string.Join(",", suppress));

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Most text and id columns are wrapped in ISNULL/CAST in the SQL, so these
                    // typed getters read non-null values of the expected type.
                    waiting.Add(new WaitingTaskInfo
                    {
                        SessionId = reader.GetInt32("session_id"),
                        WaitType = reader.GetString("wait_type"),
                        WaitCategory = reader.GetString("wait_category"),
                        WaitDurationMs = reader.GetInt64("wait_duration_ms"),
                        BlockingSessionId = reader.GetInt32("blocking_session_id"),
                        ResourceDescription = reader.GetString("resource_description"),
                        DatabaseId = reader.GetInt32("database_id"),
                        DatabaseName = reader.GetString("database_name"),
                        Command = reader.GetString("command"),
                        Status = reader.GetString("status"),
                        QueryText = TruncateString(reader.GetString("query_text"), 500),
                        LoginName = reader.GetString("login_name"),
                        HostName = reader.GetString("host_name"),
                        ProgramName = reader.GetString("program_name"),
                        LoginTime = reader.GetDateTime("login_time")
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are reported as a 200 JSON body with an error field, matching the
                // missing-server response.
                return new JsonResult(new { error = $"Error fetching waiting tasks: {ex.Message}" });
            }

            // generatedAt uses the web server's local clock, not the SQL Server clock.
            return new JsonResult(new { items = waiting, generatedAt = DateTime.Now });
        }

        /// <summary>
        /// Unlike the JSON handlers, a failed access or server check here returns 400 for both
        /// cases.
        /// </summary>
        public async Task<IActionResult> OnPostExportWaitStatsAsync(string? selectedServerId, int topCount = 20)
        {
            if (!CanAccessMonitoring() || string.IsNullOrEmpty(selectedServerId))
                return BadRequest("Invalid request");

            try
            {
                // Pulls the rows through GetWaitStatsAsync with the requested topCount; the
                // selectedServerId argument is only used in the guard above and in the redirect.
                var waits = await GetWaitStatsAsync(topCount);

                var csv = new StringBuilder();
                csv.AppendLine("Wait Type,Category,Waiting Tasks,Wait Time (ms),Signal Wait (ms),Resource Wait (ms),% of Total,Avg Wait (ms),Severity");

                foreach (var w in waits)
                {
                    // Fields are joined in the same order as the header row, one line per wait
                    // type.
                    csv.AppendLine(string.Join(",",
                        CsvField(w.WaitType),
                        CsvField(w.Category),
                        CsvField(w.WaitingTasksCount),
                        CsvField(w.WaitTimeMs),
                        CsvField(w.SignalWaitTimeMs),
                        CsvField(w.ResourceWaitTimeMs),
                        CsvField(w.PercentageOfTotal),
                        CsvField(w.AvgWaitMs),
                        CsvField(w.Severity)));
                }

                var bytes = Encoding.UTF8.GetBytes(csv.ToString());

                // Sends the CSV as a file download whose name is stamped with the local time in
                // yyyyMMdd_HHmmss form.
                return File(bytes, "text/csv", $"WaitStats_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Error exporting wait statistics: {ex.Message}";
                // On failure the message is stored and the browser is sent back to the page with
                // the same server and count.
                return RedirectToPage(new { selectedServerId, topCount });
            }
        }

        /// <summary>
        /// Quotes every field and doubles any inner quote, so a"b becomes "a""b" and null becomes
        /// "". The invariant culture keeps decimals such as 12.5 from being written as 12,5, which
        /// would split a column.
        /// </summary>
        private static string CsvField(object? value)
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
