/*
 * Backs a performance history page: a plain GET fills the server dropdown, while a separate data
 * handler returns chart data as JSON. The data handler resolves the server by id, turns a range
 * token into a UTC window, fetches rows, thins them into time bins whose count scales with the
 * range, and adds a summary over the raw rows. Failures are logged and returned as a JSON object
 * with an error field instead of a failing status. AvailableServers is shared by list loading and
 * server resolution, but only the plain GET fills it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Pages.Performance;

public class HistoryModel : PageModel
{
    private readonly IHistoricalDataService _historicalDataService;
    private readonly IMultiServerService _multiServerService;
    private readonly ILogger<HistoryModel> _logger;
    /// <summary>
    /// Bound from the query string on GET requests as well as on posts.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }

    [BindProperty(SupportsGet = true)]
    public string Range { get; set; } = "24h";
    /// <summary>
    /// Read once from monitoring settings so the view can show the collection interval.
    /// </summary>
    public int MonitoringIntervalSeconds { get; }
    public List<SqlServerInstance> AvailableServers { get; set; } = new();
    public SelectList ServerSelectList { get; set; } = new SelectList(new List<SelectListItem>());

    public HistoryModel(
        IHistoricalDataService historicalDataService,
        IMultiServerService multiServerService,
        IOptions<MonitoringSettings> monitoringOptions,
        ILogger<HistoryModel> logger)
    {
        _historicalDataService = historicalDataService;
        _multiServerService = multiServerService;
        _logger = logger;
        MonitoringIntervalSeconds = monitoringOptions.Value.BackgroundMonitoringIntervalSeconds;
    }

    public async Task OnGetAsync()
    {
        await LoadServerListAsync();
    }

    /// <summary>
    /// The parameters are bound by name from the request, so a missing range falls back to "24h".
    /// </summary>
    public async Task<IActionResult> OnGetDataAsync(string? selectedServerId, string range = "24h")
    {
        try
        {
            var server = await ResolveServerAsync(selectedServerId);
            // Null covers both an empty id and an id that matches no configured server.
            if (server == null)
            {
                return new JsonResult(new { error = "Server not found" });
            }

            var (from, to) = ParseRange(range);
            var rows = await _historicalDataService.GetHistoricalDataAsync(server.Id, from, to);
            // The series use the binned rows while count and summary use every fetched row, so
            // count can exceed the number of points plotted.
            var downsampled = Downsample(rows, range);

            return new JsonResult(new
            {
                from,
                to,
                count = rows.Count,
                series = new
                {
                    timestamps = downsampled.Select(b => b.Timestamp).ToList(),
                    cpu = downsampled.Select(b => Math.Round(b.CpuUsagePercent, 1)).ToList(),
                    memory = downsampled.Select(b => b.MemoryUsageMB).ToList(),
                    connections = downsampled.Select(b => b.ActiveConnections).ToList(),
                    blocked = downsampled.Select(b => b.BlockedProcesses).ToList(),
                    slow = downsampled.Select(b => b.SlowQueryCount).ToList(),
                    duration = downsampled.Select(b => Math.Round(b.AvgQueryDurationMs, 1)).ToList()
                },
                summary = BuildSummary(rows)
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading historical performance data");
            return new JsonResult(new { error = ex.Message });
        }
    }

    private static (DateTime From, DateTime To) ParseRange(string range)
    {
        var to = DateTime.UtcNow;
        // Unknown tokens get the same 24-hour window as "24h".
        var from = range switch
        {
            "1h" => to.AddHours(-1),
            "6h" => to.AddHours(-6),
            "24h" => to.AddHours(-24),
            "7d" => to.AddDays(-7),
            "30d" => to.AddDays(-30),
            _ => to.AddHours(-24)
        };
        return (from, to);
    }

    private static List<HistoryBin> Downsample(List<PerformanceHistory> rows, string range)
    {
        if (rows.Count == 0) return new List<HistoryBin>();

        // Target point count per range; for "24h" this is 288, one point per five minutes.
        var maxPoints = range switch
        {
            "1h" => 120,
            "6h" => 144,
            "24h" => 288,
            "7d" => 336,
            "30d" => 360,
            _ => 200
        };

        // Small result sets are only sorted and copied, with no averaging.
        if (rows.Count <= maxPoints)
        {
            return rows.OrderBy(r => r.Timestamp).Select(r => new HistoryBin
            {
                Timestamp = r.Timestamp,
                CpuUsagePercent = r.CpuUsagePercent,
                MemoryUsageMB = r.MemoryUsageMB,
                ActiveConnections = r.ActiveConnections,
                BlockedProcesses = r.BlockedProcesses,
                SlowQueryCount = r.SlowQueryCount,
                AvgQueryDurationMs = r.AvgQueryDurationMs
            }).ToList();
        }

        var ordered = rows.OrderBy(r => r.Timestamp).ToList();
        var first = ordered.First().Timestamp;
        var last = ordered.Last().Timestamp;
        var totalSeconds = (last - first).TotalSeconds;
        // Example: a "7d" range spanning 604800 seconds gives 1800-second bins, so a row 3700
        // seconds after the first lands in bin 2. The last row falls in bin maxPoints, so up to
        // maxPoints + 1 bins can come out.
        var binSize = totalSeconds / maxPoints;
        // When every row shares one timestamp the span is zero; a one-second bin then puts all
        // rows into bin 0.
        if (binSize <= 0) binSize = 1;

        return ordered
            .GroupBy(r => (int)((r.Timestamp - first).TotalSeconds / binSize))
            .Select(g => new HistoryBin
            {
                Timestamp = g.First().Timestamp,
                CpuUsagePercent = g.Average(r => r.CpuUsagePercent),
                MemoryUsageMB = (long)g.Average(r => r.MemoryUsageMB),
                ActiveConnections = (int)g.Average(r => r.ActiveConnections),
                BlockedProcesses = (int)g.Average(r => r.BlockedProcesses),
                SlowQueryCount = (int)g.Average(r => r.SlowQueryCount),
                AvgQueryDurationMs = g.Average(r => r.AvgQueryDurationMs)
            })
            .OrderBy(b => b.Timestamp)
            .ToList();
    }

    /// <summary>
    /// Works on the unbinned rows, so maxima reflect real peaks that binning would average away.
    /// </summary>
    private static object BuildSummary(List<PerformanceHistory> rows)
    {
        if (rows.Count == 0)
        {
            return new { hasData = false };
        }

        return new
        {
            hasData = true,
            avgCpu = Math.Round(rows.Average(r => r.CpuUsagePercent), 1),
            maxCpu = Math.Round(rows.Max(r => r.CpuUsagePercent), 1),
            avgMemory = (long)rows.Average(r => r.MemoryUsageMB),
            maxMemory = rows.Max(r => r.MemoryUsageMB),
            avgConnections = (int)rows.Average(r => r.ActiveConnections),
            maxConnections = rows.Max(r => r.ActiveConnections),
            totalBlocked = rows.Sum(r => r.BlockedProcesses),
            avgSlowQueries = Math.Round(rows.Average(r => (double)r.SlowQueryCount), 1)
        };
    }

    private async Task<SqlServerInstance?> ResolveServerAsync(string? serverId)
    {
        if (string.IsNullOrEmpty(serverId))
        {
            return null;
        }

        // The data handler never loads the list, so it reaches the service for the servers each
        // time.
        var servers = AvailableServers.Any() ? AvailableServers : await _multiServerService.GetServersAsync();
        return servers.FirstOrDefault(s => s.Id == serverId);
    }

    private async Task LoadServerListAsync()
    {
        try
        {
            AvailableServers = await _multiServerService.GetServersAsync();
            // The placeholder item has an empty value and is selected when no server id was bound.
            var list = new List<SelectListItem>
            {
                new SelectListItem { Value = "", Text = "Select Server", Selected = string.IsNullOrEmpty(SelectedServerId) }
            };
            list.AddRange(AvailableServers.Select(s => new SelectListItem
            {
                Value = s.Id,
                Text = s.Name,
                Selected = s.Id == SelectedServerId
            }));
            // The selected value is passed again here, because SelectList marks its own selection
            // and does not keep the Selected flags set on the items.
            ServerSelectList = new SelectList(list, "Value", "Text", SelectedServerId);
        }
        catch (Exception ex)
        {
            // On failure the dropdown keeps its empty default and the page still renders.
            _logger.LogError(ex, "Error loading server list");
        }
    }

    /// <summary>
    /// Holds one chart point, either a copied row or the averages of one time bin.
    /// </summary>
    private class HistoryBin
    {
        public DateTime Timestamp { get; set; }
        public double CpuUsagePercent { get; set; }
        public long MemoryUsageMB { get; set; }
        public int ActiveConnections { get; set; }
        public int BlockedProcesses { get; set; }
        public int SlowQueryCount { get; set; }
        public double AvgQueryDurationMs { get; set; }
    }
}
