/*
 * Polls sys.dm_exec_sessions for one server and turns each login's cumulative session counters
 * into per-interval deltas against the totals from the previous capture, which are kept in a state
 * store keyed by server. The deltas are saved as snapshots, and each login's rows returned is
 * compared with a stored weekday x hour baseline to record anomalies and raise at most one alert
 * per capture. RecalculateBaselinesAsync runs separately and rebuilds those baselines from the
 * retained snapshots. A server produces no snapshots until a second capture, because the first one
 * only seeds the stored totals. All methods share one DbContext, which is saved after the
 * snapshots, again after any anomalies, and once at the end of a recalculation.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services.Extensions;

namespace SqlServerHealthMonitor.Services
{
    /// <summary>
    /// Captures login session activity, maintains the weekday x hour baseline
    /// and raises anomalies when a login's activity diverges from it.
    /// </summary>
    public class LoginActivityService : ILoginActivityService
    {
        private readonly MonitoringDbContext _context;
        /// <summary>
        /// Holds the last capture time and per-login totals for each server between calls to
        /// CaptureAsync; deltas are computed against whatever it returns.
        /// </summary>
        private readonly LoginActivityStateStore _state;
        private readonly IAlertingService _alertingService;
        /// <summary>
        /// Read through CurrentValue at the start of each call, so a settings change takes effect
        /// on the next capture or recalculation.
        /// </summary>
        private readonly IOptionsMonitor<LoginActivitySettings> _settings;
        private readonly ILogger<LoginActivityService> _logger;

        // Read UNCOMMITTED so the probe never blocks a busy server. The counters
        // are purely informational, so dirty reads are harmless.
        private const string SessionQuery = @"
            SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
            SELECT s.session_id, s.login_time, s.login_name, s.host_name, s.program_name,
                   s.status, s.row_count, s.logical_reads, s.cpu_time
            FROM sys.dm_exec_sessions s
            WHERE s.is_user_process = 1;";

        public LoginActivityService(
            MonitoringDbContext context,
            LoginActivityStateStore state,
            IAlertingService alertingService,
            IOptionsMonitor<LoginActivitySettings> settings,
            ILogger<LoginActivityService> logger)
        {
            _context = context;
            _state = state;
            _alertingService = alertingService;
            _settings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Returns the number of snapshot rows saved. It returns 0 when no sessions were read, on
        /// the first capture for a server, or when every delta belongs to an excluded login.
        /// </summary>
        public async Task<int> CaptureAsync(string serverId, string connectionString, CancellationToken ct = default)
        {
            var settings = _settings.CurrentValue;
            var excluded = ParseExcluded(settings.ExcludedLogins);

            var sessions = await ReadSessionsAsync(connectionString, ct);
            // A failed read also yields an empty list. Returning here leaves the stored totals
            // untouched, so the next successful capture is measured against the last good one.
            if (sessions.Count == 0) return 0;

            var capturedAt = DateTime.UtcNow;
            var previous = _state.Get(serverId);
            var current = LoginActivityDeltaCalculator.Capture(sessions);

            // Store the new totals whether or not we can emit a delta.
            _state.Set(serverId, capturedAt, current);

            if (previous == null)
            {
                _logger.LogInformation(
                    "Login activity baseline captured for server {ServerId} — first interval discarded.", serverId);
                return 0;
            }

            // The cast truncates and the floor is 1 second. For example, a 59.6 s gap gives 59,
            // and a 0.4 s gap gives 1.
            var windowSeconds = (int)Math.Max(1, (capturedAt - previous.Value.At).TotalSeconds);
            // Exclusion is applied after the deltas are computed, so excluded logins still have
            // their totals stored in state.
            var deltas = LoginActivityDeltaCalculator.Compute(sessions, previous.Value.Totals)
                .Where(d => !excluded.Contains(d.LoginName))
                .ToList();
            if (deltas.Count == 0) return 0;

            var rows = deltas.Select(d => new LoginActivitySnapshot
            {
                ServerId = serverId,
                LoginName = Truncate(d.LoginName, 128),
                CapturedAt = capturedAt,
                WindowSeconds = windowSeconds,
                Sessions = d.Sessions,
                ActiveRequests = d.ActiveRequests,
                RowsReturned = d.RowsReturned,
                LogicalReads = d.LogicalReads,
                CpuMs = d.CpuMs,
                DistinctHosts = d.DistinctHosts,
                DistinctPrograms = d.DistinctPrograms,
                TopHost = Truncate(d.TopHost, 128),
                TopProgram = Truncate(d.TopProgram, 128)
            }).ToList();

            _context.LoginActivitySnapshots.AddRange(rows);
            // The snapshots are committed before detection runs, so they stay saved even if
            // detection fails.
            await _context.SaveChangesAsync(ct);

            await DetectAsync(serverId, rows, settings, ct);
            return rows.Count;
        }

        private async Task DetectAsync(
            string serverId,
            List<LoginActivitySnapshot> rows,
            LoginActivitySettings settings,
            CancellationToken ct)
        {
            var thresholds = settings.ToThresholds();
            // Parsing ignores case. A missing or unrecognised setting falls back to High, the
            // strictest threshold for alerting.
            var alertLevel = Enum.TryParse<LoginAnomalyLevel>(settings.AlertLevel, true, out var parsed)
                ? parsed
                : LoginAnomalyLevel.High;

            // Uses local time to match the ToLocalTime bucketing in RecalculateBaselinesAsync,
            // while snapshot and detection timestamps are stored in UTC.
            var now = DateTime.Now;
            var dayOfWeek = (int)now.DayOfWeek;
            var hour = now.Hour;

            // One round trip for every login in the tick rather than per login.
            var logins = rows.Select(r => r.LoginName).ToList();
            var baselines = await _context.LoginActivityBaselines.AsNoTracking()
                .Where(b => b.ServerId == serverId && b.DayOfWeek == dayOfWeek && b.Hour == hour
                            && logins.Contains(b.LoginName))
                .ToDictionaryAsync(b => b.LoginName, ct);

            var anomalies = new List<LoginAnomaly>();
            foreach (var row in rows)
            {
                // A login with no baseline for this weekday and hour is passed to the evaluator
                // with mean, deviation and sample count all 0.
                baselines.TryGetValue(row.LoginName, out var baseline);

                var verdict = LoginAnomalyEvaluator.Evaluate(
                    row.RowsReturned,
                    baseline?.AvgRowsReturned ?? 0,
                    baseline?.StdDevRowsReturned ?? 0,
                    baseline?.SampleCount ?? 0,
                    thresholds);

                if (verdict.Level == LoginAnomalyLevel.None) continue;

                anomalies.Add(new LoginAnomaly
                {
                    ServerId = serverId,
                    LoginName = row.LoginName,
                    DetectedAt = DateTime.UtcNow,
                    DayOfWeek = dayOfWeek,
                    Hour = hour,
                    Level = verdict.Level,
                    Reason = Truncate(verdict.Reason, 400)!,
                    ObservedRows = verdict.Observed,
                    ExpectedRows = verdict.Expected,
                    Sigma = verdict.Sigma,
                    Sessions = row.Sessions,
                    LogicalReads = row.LogicalReads,
                    DistinctHosts = row.DistinctHosts,
                    TopHost = row.TopHost,
                    TopProgram = row.TopProgram
                });
            }

            if (anomalies.Count == 0) return;

            _context.LoginAnomalies.AddRange(anomalies);
            await _context.SaveChangesAsync(ct);

            foreach (var a in anomalies)
            {
                _logger.LogWarning(
                    "Login anomaly on {ServerId}: {Login} returned {Rows:N0} rows ({Reason}), from {Host} via {Program}.",
                    serverId, a.LoginName, a.ObservedRows, a.Reason, a.TopHost ?? "?", a.TopProgram ?? "?");
            }

            // Collapse the tick's anomalies to a single alert.
            var headline = anomalies
                .OrderByDescending(a => a.Level)
                .ThenByDescending(a => a.ObservedRows)
                .First();

            // The headline carries the highest level, so if it is below the configured level no
            // other anomaly would qualify. Anomalies below the level are still saved and logged,
            // just not alerted.
            if (headline.Level < alertLevel) return;

            // An alerting failure is logged and swallowed, because the anomalies are already saved
            // and the capture should still report its row count.
            try
            {
                await _alertingService.FireLoginAnomalyAlertAsync(
                    serverId,
                    headline.LoginName,
                    $"{headline.LoginName}: {headline.ObservedRows:N0} rows returned — {headline.Reason}" +
                    (headline.TopHost != null ? $" (from {headline.TopHost})" : string.Empty),
                    anomalies.Count,
                    settings.AlertCooldownMinutes);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not raise a login anomaly alert for {ServerId}", serverId);
            }
        }

        public async Task RecalculateBaselinesAsync(CancellationToken ct = default)
        {
            var settings = _settings.CurrentValue;
            // The window is at least 7 days. A RetentionDays of 3 gives 7, and 30 gives 30.
            var since = DateTime.UtcNow.AddDays(-Math.Max(7, settings.RetentionDays));

            // Only (server, login) pairs with at least one snapshot inside the window get their
            // baselines rebuilt.
            var pairs = await _context.LoginActivitySnapshots
                .AsNoTracking()
                .Where(s => s.CapturedAt >= since)
                .GroupBy(s => new { s.ServerId, s.LoginName })
                .Select(g => new { g.Key.ServerId, g.Key.LoginName })
                .ToListAsync(ct);

            foreach (var pair in pairs)
            {
                // Checked once per pair; breaking out skips all remaining pairs.
                if (ct.IsCancellationRequested) break;

                // The figures are recorded in UTC; bucket them in local time, the
                // way an operator thinks of "Monday at 9" — and the way
                // DetectAsync looks up the current hour.
                var snapshots = await _context.LoginActivitySnapshots
                    .AsNoTracking()
                    .Where(s => s.ServerId == pair.ServerId && s.LoginName == pair.LoginName && s.CapturedAt >= since)
                    .Select(s => new { s.CapturedAt, s.RowsReturned })
                    .ToListAsync(ct);

                var buckets = snapshots
                    .Select(s => new { Local = s.CapturedAt.ToLocalTime(), s.RowsReturned })
                    .GroupBy(s => new { Day = (int)s.Local.DayOfWeek, s.Local.Hour });

                foreach (var group in buckets)
                {
                    var observations = group.Select(g => (double)g.RowsReturned).ToList();
                    var avg = observations.Average();
                    // Uses the sample variance (n − 1), and a single observation gives 0. For
                    // example, rows of 100, 200 and 300 give an average of 200, a variance of
                    // 20,000 / 2 = 10,000 and a deviation of 100.
                    var variance = observations.Count > 1
                        ? observations.Sum(v => (v - avg) * (v - avg)) / (observations.Count - 1)
                        : 0;

                    // This query is tracked, so the field assignments below are persisted by the
                    // final save. Each (server, login, day, hour) group appears once per run, so a
                    // baseline added here is not searched for again.
                    var baseline = await _context.LoginActivityBaselines.FirstOrDefaultAsync(b =>
                        b.ServerId == pair.ServerId && b.LoginName == pair.LoginName &&
                        b.DayOfWeek == group.Key.Day && b.Hour == group.Key.Hour, ct);

                    if (baseline == null)
                    {
                        baseline = new LoginActivityBaseline
                        {
                            ServerId = pair.ServerId,
                            LoginName = pair.LoginName,
                            DayOfWeek = group.Key.Day,
                            Hour = group.Key.Hour
                        };
                        _context.LoginActivityBaselines.Add(baseline);
                    }

                    // Buckets with no snapshots inside the window are never visited and keep their
                    // previous values.
                    baseline.AvgRowsReturned = avg;
                    baseline.StdDevRowsReturned = Math.Sqrt(variance);
                    baseline.SampleCount = observations.Count;
                    baseline.LastUpdated = DateTime.UtcNow;
                }
            }

            // One save covers every baseline added or changed across all pairs.
            await _context.SaveChangesAsync(ct);
            // The count is of pairs, not of individual weekday x hour buckets.
            _logger.LogInformation("Login activity baselines recalculated for {Count} (server, login) pair(s).", pairs.Count);
        }

        /// <summary>
        /// Reads user sessions. Returns an empty list if the connection fails or
        /// the account lacks VIEW SERVER STATE so one unreachable server can't
        /// stop the other instances being monitored.
        /// </summary>
        private async Task<List<LoginSessionSample>> ReadSessionsAsync(string connectionString, CancellationToken ct)
        {
            // Declared outside the try, so an error partway through reading returns the sessions
            // already collected rather than an empty list.
            var sessions = new List<LoginSessionSample>();
            try
            {
                await using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync(ct);
                // Caps the query at 15 seconds.
                await using var command = new SqlCommand(SessionQuery, connection) { CommandTimeout = 15 };
                await using var reader = await command.ExecuteReaderAsync(ct);

                while (await reader.ReadAsync(ct))
                {
                    // Sessions with a null or blank login name are skipped.
                    var login = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                    if (string.IsNullOrWhiteSpace(login)) continue;

                    sessions.Add(new LoginSessionSample
                    {
                        SessionId = Convert.ToInt64(reader.GetValue(0)),
                        LoginTime = reader.GetDateTime(1),
                        LoginName = login,
                        HostName = reader.IsDBNull(3) ? null : reader.GetString(3),
                        ProgramName = reader.IsDBNull(4) ? null : reader.GetString(4),
                        IsRunning = !reader.IsDBNull(5) &&
                                    string.Equals(reader.GetString(5), "running", StringComparison.OrdinalIgnoreCase),
                        RowsReturned = reader.IsDBNull(6) ? 0 : Convert.ToInt64(reader.GetValue(6)),
                        LogicalReads = reader.IsDBNull(7) ? 0 : Convert.ToInt64(reader.GetValue(7)),
                        CpuMs = reader.IsDBNull(8) ? 0 : Convert.ToInt64(reader.GetValue(8))
                    });
                }
            }
            catch (Exception ex)
            {
                // Logged at Debug level only, so an unreachable server or missing permission does
                // not produce an error each tick.
                _logger.LogDebug(ex, "Could not read sys.dm_exec_sessions");
            }

            return sessions;
        }

        /// <summary>
        /// A null setting gives an empty set. For example, " sa , app ,," gives {"sa", "app"},
        /// matched without regard to case.
        /// </summary>
        private static HashSet<string> ParseExcluded(string? csv) =>
            (csv ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null passes through unchanged, and the attribute tells the compiler that a non-null
        /// input yields a non-null result. For example, "abcdef" with a max of 3 becomes "abc".
        /// </summary>
        [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(value))]
        private static string? Truncate(string? value, int max) =>
            value == null || value.Length <= max ? value : value[..max];
    }
}
