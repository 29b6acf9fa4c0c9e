/*
 * Reads SQL Server Agent job information from the msdb system tables: the job list with current
 * state and recent outcomes, and per job its steps, schedules and run history. Each public method
 * opens its own connection, runs one query, and maps each row into a model object. No state is
 * shared between calls, so they can be made in any order. The JobId returned by GetJobsAsync is
 * the key the other three methods filter on. The private static helpers turn msdb's packed integer
 * dates, times and durations, and its numeric codes, into DateTime values, seconds and readable
 * text.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

// Reads SQL Server Agent jobs out of msdb: which jobs exist, whether they are enabled/running,
// when they last ran and how they ended, when they will run next, and the recent run history.
public class AgentJobService : IAgentJobService
{
    private readonly ILogger<AgentJobService> _logger;

    /// <summary>
    /// The logger is injected by the container; none of the query methods below write to it.
    /// </summary>
    public AgentJobService(ILogger<AgentJobService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns one row per job, ordered by name, combining definition, live state, last outcome,
    /// next scheduled run and counts over the last 20 runs into a single round trip.
    /// </summary>
    public async Task<List<AgentJobInfo>> GetJobsAsync(string connectionString)
    {
        var jobs = new List<AgentJobInfo>();
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        // READ UNCOMMITTED keeps this monitoring read from waiting on locks held by Agent while it
        // writes to msdb. The sysjobactivity join is limited to the newest Agent session, so
        // activity rows left over from before an Agent restart do not make a job look as if it is
        // running. In sysjobhistory, rows with step_id = 0 hold the outcome of the whole job, not
        // of a single step. The next run is the earliest among the job's schedules that have a
        // computed next_run_date. The three OUTER APPLYs leave jobs that have no history or no
        // schedule in the result, with NULL columns.
        await using var cmd = new SqlCommand(@"
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
                SELECT
                    j.job_id,
                    j.name,
                    j.enabled,
                    ISNULL(j.description, N'') AS description,
                    ISNULL(SUSER_SNAME(j.owner_sid), N'') AS owner_name,
                    ISNULL(c.name, N'') AS category,
                    j.date_created,
                    j.date_modified,
                    CASE WHEN jas.start_execution_date IS NOT NULL
                              AND jas.stop_execution_date IS NULL
                         THEN 1 ELSE 0
                    END AS is_running,
                    jas.start_execution_date AS current_run_start,
                    last_run.run_status      AS last_run_status,
                    last_run.run_date        AS last_run_date,
                    last_run.run_time        AS last_run_time,
                    last_run.run_duration    AS last_run_duration,
                    sjs.next_run_date,
                    sjs.next_run_time,
                    stats.recent_total,
                    stats.recent_succeeded,
                    stats.recent_failed
                FROM msdb.dbo.sysjobs j
                LEFT JOIN msdb.dbo.syscategories c ON c.category_id = j.category_id
                LEFT JOIN msdb.dbo.sysjobactivity jas
                       ON jas.job_id = j.job_id
                       AND jas.session_id = (SELECT MAX(session_id) FROM msdb.dbo.syssessions)
                OUTER APPLY (
                    SELECT TOP 1 h.run_status, h.run_date, h.run_time, h.run_duration
                    FROM msdb.dbo.sysjobhistory h
                    WHERE h.job_id = j.job_id AND h.step_id = 0
                    ORDER BY h.instance_id DESC
                ) last_run
                OUTER APPLY (
                    SELECT TOP 1 next_run_date, next_run_time
                    FROM msdb.dbo.sysjobschedules
                    WHERE job_id = j.job_id AND next_run_date > 0
                    ORDER BY next_run_date, next_run_time
                ) sjs
                OUTER APPLY (
                    SELECT
                        COUNT(*) AS recent_total,
                        SUM(CASE WHEN run_status = 1 THEN 1 ELSE 0 END) AS recent_succeeded,
                        SUM(CASE WHEN run_status = 0 THEN 1 ELSE 0 END) AS recent_failed
                    FROM (
                        SELECT TOP 20 run_status
                        FROM msdb.dbo.sysjobhistory
                        WHERE job_id = j.job_id AND step_id = 0
                        ORDER BY instance_id DESC
                    ) recent
                ) stats
                ORDER BY j.name;
            ", connection) { CommandTimeout = 30 };

        // Columns are read by ordinal, so their positions must match the SELECT list above.
        // Convert.ToInt32(GetValue(...)) accepts whichever integer or bit type msdb uses for the
        // column.
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var job = new AgentJobInfo
            {
                JobId = reader.GetGuid(0),
                Name = reader.GetString(1),
                Enabled = Convert.ToInt32(reader.GetValue(2)) == 1,
                Description = reader.GetString(3),
                Owner = reader.GetString(4),
                Category = reader.GetString(5),
                DateCreated = reader.GetDateTime(6),
                DateModified = reader.GetDateTime(7),
                IsRunning = Convert.ToInt32(reader.GetValue(8)) == 1,
                CurrentRunStart = reader.IsDBNull(9) ? null : reader.GetDateTime(9),
                LastRunStatus = reader.IsDBNull(10) ? null : Convert.ToInt32(reader.GetValue(10)),
                LastRunAt = CombineRunDateTime(
                    reader.IsDBNull(11) ? 0 : Convert.ToInt32(reader.GetValue(11)),
                    reader.IsDBNull(12) ? 0 : Convert.ToInt32(reader.GetValue(12))),
                LastRunDurationSeconds = reader.IsDBNull(13) ? null
                    : DurationToSeconds(Convert.ToInt32(reader.GetValue(13))),
                NextRunAt = CombineRunDateTime(
                    reader.IsDBNull(14) ? 0 : Convert.ToInt32(reader.GetValue(14)),
                    reader.IsDBNull(15) ? 0 : Convert.ToInt32(reader.GetValue(15))),
                RecentRunCount = reader.IsDBNull(16) ? 0 : Convert.ToInt32(reader.GetValue(16)),
                RecentSucceeded = reader.IsDBNull(17) ? 0 : Convert.ToInt32(reader.GetValue(17)),
                RecentFailed = reader.IsDBNull(18) ? 0 : Convert.ToInt32(reader.GetValue(18)),
            };
            jobs.Add(job);
        }

        return jobs;
    }

    /// <summary>
    /// Returns the steps of one job in step_id order. Each step's success and failure actions are
    /// turned into text by DescribeAction.
    /// </summary>
    public async Task<List<AgentJobStep>> GetJobStepsAsync(string connectionString, Guid jobId)
    {
        var steps = new List<AgentJobStep>();
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        await using var cmd = new SqlCommand(@"
                SELECT step_id, step_name, ISNULL(subsystem, N''), ISNULL(command, N''),
                       ISNULL(database_name, N''),
                       on_success_action, on_success_step_id,
                       on_fail_action, on_fail_step_id,
                       retry_attempts, retry_interval,
                       ISNULL(output_file_name, N''),
                       last_run_outcome,
                       last_run_date, last_run_time, last_run_duration
                FROM msdb.dbo.sysjobsteps
                WHERE job_id = @jobId
                ORDER BY step_id;
            ", connection) { CommandTimeout = 15 };
        // jobId is passed as a parameter rather than put into the SQL text.
        cmd.Parameters.AddWithValue("@jobId", jobId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            steps.Add(new AgentJobStep
            {
                StepId = Convert.ToInt32(reader.GetValue(0)),
                StepName = reader.GetString(1),
                Subsystem = reader.GetString(2),
                Command = reader.GetString(3),
                DatabaseName = reader.GetString(4),
                OnSuccessAction = DescribeAction(Convert.ToInt32(reader.GetValue(5)), Convert.ToInt32(reader.GetValue(6))),
                OnFailAction = DescribeAction(Convert.ToInt32(reader.GetValue(7)), Convert.ToInt32(reader.GetValue(8))),
                RetryAttempts = Convert.ToInt32(reader.GetValue(9)),
                RetryIntervalMinutes = Convert.ToInt32(reader.GetValue(10)),
                OutputFileName = reader.GetString(11),
                LastRunOutcome = MapOutcome(Convert.ToInt32(reader.GetValue(12))),
                LastRunAt = CombineRunDateTime(
                    reader.IsDBNull(13) ? 0 : Convert.ToInt32(reader.GetValue(13)),
                    reader.IsDBNull(14) ? 0 : Convert.ToInt32(reader.GetValue(14))),
                LastRunDurationSeconds = reader.IsDBNull(15) ? null
                    : DurationToSeconds(Convert.ToInt32(reader.GetValue(15))),
            });
        }

        return steps;
    }

    /// <summary>
    /// Returns every schedule attached to one job. The msdb frequency fields are rendered as a
    /// sentence, and the active window and next run are decoded to DateTime.
    /// </summary>
    public async Task<List<AgentJobSchedule>> GetJobSchedulesAsync(string connectionString, Guid jobId)
    {
        var schedules = new List<AgentJobSchedule>();
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        await using var cmd = new SqlCommand(@"
                SELECT s.name, s.enabled,
                       s.freq_type, s.freq_interval, s.freq_subday_type, s.freq_subday_interval,
                       s.freq_relative_interval, s.freq_recurrence_factor,
                       s.active_start_date, s.active_start_time,
                       s.active_end_date,   s.active_end_time,
                       sjs.next_run_date,   sjs.next_run_time
                FROM msdb.dbo.sysjobschedules sjs
                INNER JOIN msdb.dbo.sysschedules s ON sjs.schedule_id = s.schedule_id
                WHERE sjs.job_id = @jobId;
            ", connection) { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@jobId", jobId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            schedules.Add(new AgentJobSchedule
            {
                Name = reader.GetString(0),
                Enabled = Convert.ToInt32(reader.GetValue(1)) == 1,
                FrequencyDescription = DescribeFrequency(
                    Convert.ToInt32(reader.GetValue(2)),
                    Convert.ToInt32(reader.GetValue(3)),
                    Convert.ToInt32(reader.GetValue(4)),
                    Convert.ToInt32(reader.GetValue(5)),
                    Convert.ToInt32(reader.GetValue(6)),
                    Convert.ToInt32(reader.GetValue(7))),
                ActiveStartAt = CombineRunDateTime(
                    Convert.ToInt32(reader.GetValue(8)), Convert.ToInt32(reader.GetValue(9))),
                ActiveEndAt = CombineRunDateTime(
                    Convert.ToInt32(reader.GetValue(10)), Convert.ToInt32(reader.GetValue(11))),
                NextRunAt = CombineRunDateTime(
                    reader.IsDBNull(12) ? 0 : Convert.ToInt32(reader.GetValue(12)),
                    reader.IsDBNull(13) ? 0 : Convert.ToInt32(reader.GetValue(13))),
            });
        }

        return schedules;
    }

    /// <summary>
    /// Returns up to limit history rows, newest first. With jobLevelOnly true, only job outcome
    /// rows (step_id 0) are returned; otherwise the per-step rows are mixed in as well.
    /// </summary>
    public async Task<List<AgentJobHistoryEntry>> GetJobHistoryAsync(
        string connectionString, Guid jobId, int limit, bool jobLevelOnly)
    {
        var entries = new List<AgentJobHistoryEntry>();
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();

        // The filter text is one of two fixed literals, so interpolating it does not put caller
        // data into the SQL. jobId and limit still go in as parameters.
        var stepFilter = jobLevelOnly ? "AND step_id = 0" : string.Empty;
        // TOP needs parentheses when its count is a parameter.
        var sql = $@"
                SELECT TOP (@limit)
                       instance_id, step_id, ISNULL(step_name, N''), run_status,
                       run_date, run_time, run_duration,
                       sql_severity, ISNULL(sql_message_id, 0),
                       ISNULL(message, N'')
                FROM msdb.dbo.sysjobhistory
                WHERE job_id = @jobId {stepFilter}
                ORDER BY instance_id DESC;
            ";

        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@jobId", jobId);
        cmd.Parameters.AddWithValue("@limit", limit);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            entries.Add(new AgentJobHistoryEntry
            {
                InstanceId = Convert.ToInt32(reader.GetValue(0)),
                StepId = Convert.ToInt32(reader.GetValue(1)),
                StepName = reader.GetString(2),
                RunStatus = Convert.ToInt32(reader.GetValue(3)),
                RanAt = CombineRunDateTime(
                    Convert.ToInt32(reader.GetValue(4)), Convert.ToInt32(reader.GetValue(5))),
                DurationSeconds = DurationToSeconds(Convert.ToInt32(reader.GetValue(6))),
                SqlSeverity = Convert.ToInt32(reader.GetValue(7)),
                SqlMessageId = Convert.ToInt32(reader.GetValue(8)),
                Message = reader.GetString(9),
            });
        }

        return entries;
    }

    // msdb stores run dates as INT yyyymmdd and run times as INT hhmmss.
    private static DateTime? CombineRunDateTime(int runDate, int runTime)
    {
        // 0 is what msdb stores for "never", and callers also pass 0 for NULL. Both cases yield
        // null rather than a date.
        if (runDate <= 0)
        {
            return null;
        }

        // Decoding runs by integer division. For example, runTime 93005 (leading zero lost as an
        // int) gives 9, 30 and 5. An impossible component, such as month 0 or hour 24, makes the
        // DateTime constructor throw, and the catch turns that into null.
        try
        {
            var year = runDate / 10000;
            var month = (runDate / 100) % 100;
            var day = runDate % 100;
            var hour = runTime / 10000;
            var minute = (runTime / 100) % 100;
            var second = runTime % 100;
            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
        }
        catch
        {
            return null;
        }
    }

    // Durations are also INT hhmmss — convert to seconds for display.
    private static int DurationToSeconds(int hhmmss)
    {
        // Zero and negative values map to 0 seconds.
        if (hhmmss <= 0)
        {
            return 0;
        }

        // Example: 13045 means 1h 30m 45s, so 3600 + 1800 + 45 = 5445 seconds. Hours are not
        // capped, so 1000000 gives 100 hours.
        var hours = hhmmss / 10000;
        var minutes = (hhmmss / 100) % 100;
        var seconds = hhmmss % 100;
        return (hours * 3600) + (minutes * 60) + seconds;
    }

    /// <summary>
    /// Maps a step's on-success or on-fail action code. Unknown codes are shown with their raw
    /// value instead of throwing.
    /// </summary>
    private static string DescribeAction(int action, int targetStep) => action switch
    {
        1 => "Quit (success)",
        2 => "Quit (failure)",
        3 => "Next step",
        4 => $"Go to step {targetStep}",
        _ => $"action {action}",
    };

    /// <summary>
    /// Maps a step's last_run_outcome code. Any other value falls through to "code n".
    /// </summary>
    private static string MapOutcome(int outcome) => outcome switch
    {
        0 => "Failed",
        1 => "Succeeded",
        2 => "Retry",
        3 => "Canceled",
        4 => "In Progress",
        5 => "Unknown",
        _ => $"code {outcome}",
    };

    // Human-readable version of the msdb schedule encoding.
    private static string DescribeFrequency(int type, int interval, int subdayType, int subdayInterval, int relative, int recur)
    {
        // interval means different things per type: a day count for daily, a weekday bitmask for
        // weekly, a day of the month for monthly, and a day kind for monthly relative. For
        // example, type 8 with interval 62 and recur 1 gives "Weekly on Mon/Tue/Wed/Thu/Fri every
        // week".
        var what = type switch
        {
            1 => "Once",
            4 => "Every " + (interval > 1 ? interval + " " : string.Empty) + "day(s)",
            8 => "Weekly on " + DescribeWeekdays(interval) + " every " + (recur > 1 ? recur + " weeks" : "week"),
            16 => $"Monthly on day {interval} every {(recur > 1 ? recur + " months" : "month")}",
            32 => $"Monthly relative ({DescribeRelative(relative)} {DescribeDayKind(interval)}) every {(recur > 1 ? recur + " months" : "month")}",
            64 => "On SQL Server Agent start",
            128 => "When CPU idle",
            _ => $"freq_type {type}",
        };

        // Subday types 0 and 1 add nothing, so a schedule that runs once at a set time keeps only
        // its base text. For example, type 4, interval 1, subdayType 4 and subdayInterval 15 give
        // "Every day(s), every 15 minute(s)".
        if (subdayType > 1 && subdayInterval > 0)
        {
            var unit = subdayType switch { 2 => "second(s)", 4 => "minute(s)", 8 => "hour(s)", _ => "?" };
            what += $", every {subdayInterval} {unit}";
        }

        return what;
    }

    /// <summary>
    /// Bit i of the mask selects names[i], starting with Sunday at bit 0. For example, 65 (bits 0
    /// and 6) gives "Sun/Sat", and a mask with none of the low 7 bits set gives "(no day)".
    /// </summary>
    private static string DescribeWeekdays(int mask)
    {
        string[] names = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        var days = new List<string>();
        for (var i = 0; i < 7; i++)
        {
            if ((mask & (1 << i)) != 0)
            {
                days.Add(names[i]);
            }
        }

        return days.Count > 0 ? string.Join("/", days) : "(no day)";
    }

    /// <summary>
    /// The relative codes are single bits (1, 2, 4, 8, 16), not 1 to 5. Any other value falls
    /// through to "rel n".
    /// </summary>
    private static string DescribeRelative(int rel) => rel switch
    {
        1 => "first",
        2 => "second",
        4 => "third",
        8 => "fourth",
        16 => "last",
        _ => $"rel {rel}",
    };

    /// <summary>
    /// Here the monthly-relative interval holds the kind of day: 1 to 7 are single weekdays
    /// starting with Sunday, and 8 to 10 are the day, weekday and weekend-day groups.
    /// </summary>
    private static string DescribeDayKind(int interval) => interval switch
    {
        1 => "Sun",
        2 => "Mon",
        3 => "Tue",
        4 => "Wed",
        5 => "Thu",
        6 => "Fri",
        7 => "Sat",
        8 => "day",
        9 => "weekday",
        10 => "weekend day",
        _ => $"code {interval}",
    };
}
