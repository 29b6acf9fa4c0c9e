/*
 * Backs a login activity page for monitored SQL Server instances. A plain GET loads the server
 * dropdown, and the browser then calls JSON handlers with a server id. One handler returns recent
 * login anomalies and another returns per-login activity totals with baseline readiness. A POST
 * handler marks an anomaly acknowledged and writes an audit entry. The JSON handlers log any
 * exception and return its message in an error property, so failures still reach the caller as
 * JSON.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Services;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace SqlServerHealthMonitor.Pages;

/// <summary>
/// Every handler reads from or writes to the shared monitoring context, filtered by the server id
/// passed in the request.
/// </summary>
public class LoginActivityModel : PageModel
{
    private readonly MonitoringDbContext _context;
    private readonly IMultiServerService _multiServerService;
    /// <summary>
    /// Read through an options monitor so CurrentValue picks up configuration reloads without
    /// restarting.
    /// </summary>
    private readonly Microsoft.Extensions.Options.IOptionsMonitor<LoginActivitySettings> _settings;
    private readonly IAuditLogger _audit;
    private readonly ILogger<LoginActivityModel> _logger;

    /// <summary>
    /// Bound from the query string on GET requests as well, with 24 as the default when absent.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int Hours { get; set; } = 24;

    public List<Models.SqlServerInstance> AvailableServers { get; set; } = new();
    /// <summary>
    /// Starts as an empty list so the view has a non-null list even before BuildServerSelectList
    /// runs.
    /// </summary>
    public SelectList ServerSelectList { get; set; } = new(new List<SelectListItem>());

    public LoginActivityModel(
        MonitoringDbContext context,
        IMultiServerService multiServerService,
        Microsoft.Extensions.Options.IOptionsMonitor<LoginActivitySettings> settings,
        IAuditLogger audit,
        ILogger<LoginActivityModel> logger)
    {
        _context = context;
        _multiServerService = multiServerService;
        _settings = settings;
        _audit = audit;
        _logger = logger;
    }

    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }

    public LoginActivitySettings Settings => _settings.CurrentValue;

    public async Task OnGetAsync()
    {
        AvailableServers = await _multiServerService.GetServersAsync();
        // Must run after AvailableServers is filled, because the list is built from it.
        BuildServerSelectList();
    }

    public async Task<IActionResult> OnGetAnomaliesAsync(string selectedServerId, int hours = 168)
    {
        try
        {
            // Limits the window to between 1 hour and 90 days, so hours=0 becomes 1 and hours=5000
            // becomes 2160.
            var since = DateTime.UtcNow.AddHours(-Math.Clamp(hours, 1, 2160));
            // Read-only query that returns the 200 newest anomalies in the window, newest first.
            var anomalies = await _context.LoginAnomalies.AsNoTracking()
                .Where(a => a.ServerId == selectedServerId && a.DetectedAt >= since)
                .OrderByDescending(a => a.DetectedAt)
                .Take(200)
                .ToListAsync();

            // The bucket shows the weekday and hour slot of the anomaly, so DayOfWeek 1 with Hour
            // 7 renders as "Monday 07:00".
            return new JsonResult(new
            {
                anomalies = anomalies.Select(a => new
                {
                    a.Id,
                    detectedAt = a.DetectedAt,
                    login = a.LoginName,
                    level = a.Level.ToString(),
                    reason = a.Reason,
                    observed = a.ObservedRows,
                    expected = a.ExpectedRows,
                    sigma = a.Sigma,
                    sessions = a.Sessions,
                    distinctHosts = a.DistinctHosts,
                    topHost = a.TopHost,
                    topProgram = a.TopProgram,
                    bucket = $"{(DayOfWeek)a.DayOfWeek} {a.Hour:00}:00",
                    acknowledgedAt = a.AcknowledgedAt,
                    acknowledgedBy = a.AcknowledgedBy
                })
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading login anomalies");
            // Returns the exception message as JSON instead of an error status code.
            return new JsonResult(new { error = ex.Message });
        }
    }

    public async Task<IActionResult> OnGetActivityAsync(string selectedServerId, int hours = 24)
    {
        try
        {
            // Limits the window to between 1 and 720 hours (30 days), while the response echoes
            // the requested hours value.
            var since = DateTime.UtcNow.AddHours(-Math.Clamp(hours, 1, 720));

            // Totals are grouped per login in the database. Only the 100 logins with the most rows
            // returned are kept.
            var capped = await _context.LoginActivitySnapshots.AsNoTracking()
                .Where(s => s.ServerId == selectedServerId && s.CapturedAt >= since)
                .GroupBy(s => s.LoginName)
                .Select(g => new
                {
                    LoginName = g.Key,
                    RowsReturned = g.Sum(x => x.RowsReturned),
                    LogicalReads = g.Sum(x => x.LogicalReads),
                    CpuMs = g.Sum(x => x.CpuMs),
                    PeakSessions = g.Max(x => x.Sessions),
                    Intervals = g.Count(),
                    LastSeen = g.Max(x => x.CapturedAt)
                })
                .OrderByDescending(x => x.RowsReturned)
                .Take(100)
                .ToListAsync();

            // A second query fetches descriptive columns only for the logins kept above, which
            // avoids loading detail for every login.
            var logins = capped.Select(t => t.LoginName).ToList();
            var snapshots = await _context.LoginActivitySnapshots.AsNoTracking()
                .Where(s => s.ServerId == selectedServerId && s.CapturedAt >= since && logins.Contains(s.LoginName))
                .Select(s => new { s.LoginName, s.CapturedAt, s.TopHost, s.TopProgram, s.DistinctHosts })
                .ToListAsync();
            // For each login, keeps the most recent snapshot in memory, and that snapshot supplies
            // the top host, top program and distinct host count.
            var latestByLogin = snapshots.GroupBy(s => s.LoginName)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.CapturedAt).First());

            // Counts baselines with at least MinSamples samples and compares them with the total,
            // which shows how many are ready for anomaly detection.
            var baselineCount = await _context.LoginActivityBaselines.AsNoTracking()
                .CountAsync(b => b.ServerId == selectedServerId && b.SampleCount >= Settings.MinSamples);
            var totalBaselines = await _context.LoginActivityBaselines.AsNoTracking()
                .CountAsync(b => b.ServerId == selectedServerId);

            // collected is false when the window contains no snapshots for the server. Logins
            // missing from latestByLogin get null hosts/programs and zero distinct hosts.
            return new JsonResult(new
            {
                hours,
                collected = capped.Count > 0,
                baselineReady = baselineCount,
                baselineTotal = totalBaselines,
                minSamples = Settings.MinSamples,
                minRowsReturned = Settings.MinRowsReturned,
                logins = capped.Select(t => new
                {
                    login = t.LoginName,
                    rowsReturned = t.RowsReturned,
                    logicalReads = t.LogicalReads,
                    cpuMs = t.CpuMs,
                    peakSessions = t.PeakSessions,
                    intervals = t.Intervals,
                    lastSeen = t.LastSeen,
                    topHost = latestByLogin.TryGetValue(t.LoginName, out var l) ? l.TopHost : null,
                    topProgram = latestByLogin.TryGetValue(t.LoginName, out var p) ? p.TopProgram : null,
                    distinctHosts = latestByLogin.TryGetValue(t.LoginName, out var h) ? h.DistinctHosts : 0
                })
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading login activity");
            return new JsonResult(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Body shape for the acknowledge POST, which carries only the anomaly id.
    /// </summary>
    public class AcknowledgeRequest
    {
        public long Id { get; set; }
    }

    public async Task<IActionResult> OnPostAcknowledgeAsync([FromBody] AcknowledgeRequest request)
    {
        try
        {
            // FindAsync returns a tracked entity, so the edits below are saved by
            // SaveChangesAsync.
            var anomaly = await _context.LoginAnomalies.FindAsync(request.Id);
            if (anomaly == null) return new JsonResult(new { success = false, error = "Not found" });
            anomaly.AcknowledgedAt = DateTime.UtcNow;
            // Records "unknown" when the request has no authenticated user name.
            anomaly.AcknowledgedBy = User.Identity?.Name ?? "unknown";
            await _context.SaveChangesAsync();
            // Runs after the save. If it throws, the acknowledgment is already stored but the
            // response reports success=false.
            await _audit.LogAsync("LoginAnomaly.Acknowledged", anomaly.LoginName, $"Server={anomaly.ServerId}, rows={anomaly.ObservedRows:N0}", true, null);
            return new JsonResult(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error acknowledging a login anomaly");
            return new JsonResult(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Puts a "Select Server" placeholder first, followed by one entry per server with its id as
    /// the value.
    /// </summary>
    private void BuildServerSelectList()
    {
        var items = new List<SelectListItem>
        {
            new() { Value = "", Text = "Select Server", Selected = string.IsNullOrEmpty(SelectedServerId) }
        };
        items.AddRange(AvailableServers.Select(s => new SelectListItem
        {
            Value = s.Id,
            Text = s.Name,
            Selected = s.Id == SelectedServerId
        }));
        // Passing SelectedServerId as the selected value marks the matching server, or the
        // placeholder when nothing is selected.
        ServerSelectList = new SelectList(items, "Value", "Text", SelectedServerId);
    }
}
