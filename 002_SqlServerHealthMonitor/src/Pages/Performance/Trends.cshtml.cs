/*
 * Backs a capacity-trends page: a plain GET fills a server dropdown, and two named GET handlers
 * return JSON for one chosen server. Both handlers resolve the server id against the
 * monitored-server list, then ask the capacity service for projections or for daily metric
 * history. The trend handler fits a least-squares line to the daily averages and extends it past
 * the last sample by the requested number of days. Failures are caught, logged and returned as a
 * JSON object with an error field rather than as an error status.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using SqlServerHealthMonitor.Services;
using Microsoft.AspNetCore.Authorization;

namespace SqlServerHealthMonitor.Pages.Performance;

[Authorize]
public class TrendsModel : PageModel
{
    private readonly ICapacityPlanningService _capacityService;
    private readonly IMultiServerService _multiServerService;
    private readonly ILogger<TrendsModel> _logger;

    /// <summary>
    /// Bound from the query string on every GET; the named handlers take their own parameters
    /// instead of reading these properties.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int HistoryDays { get; set; } = 30;

    [BindProperty(SupportsGet = true)]
    public int ProjectionDays { get; set; } = 90;

    /// <summary>
    /// Filled only by LoadServerListAsync, so it is still empty when a named handler runs, and
    /// ResolveServerAsync then fetches the list itself.
    /// </summary>
    public List<Models.SqlServerInstance> AvailableServers { get; set; } = new();
    public SelectList ServerSelectList { get; set; } = new(new List<SelectListItem>());

    public TrendsModel(
        ICapacityPlanningService capacityService,
        IMultiServerService multiServerService,
        ILogger<TrendsModel> logger)
    {
        _capacityService = capacityService;
        _multiServerService = multiServerService;
        _logger = logger;
    }

    [BindProperty(SupportsGet = true)]
    public string? SelectedServerId { get; set; }

    public async Task OnGetAsync()
    {
        await LoadServerListAsync();
    }

    /// <summary>
    /// Gets capacity projections for a specific server
    /// </summary>
    public async Task<IActionResult> OnGetProjectionsAsync(string? selectedServerId, int historyDays = 30, int projectionDays = 90)
    {
        try
        {
            var server = await ResolveServerAsync(selectedServerId);

            // Null covers both a missing id and an id absent from the server list; either way the
            // client gets a normal JSON response carrying an error field.
            if (server == null)
            {
                return new JsonResult(new { error = "Server not found" });
            }

            var projections = await _capacityService.GetProjectionsAsync(server.Id, historyDays, projectionDays);

            return new JsonResult(new
            {
                historyDays,
                projectionDays,
                projections = projections.Select(p => new
                {
                    metricName = p.MetricName,
                    displayName = p.DisplayName,
                    unit = p.Unit,
                    currentValue = p.CurrentValue,
                    projectedValue = p.ProjectedValue,
                    dailyChangeRate = p.DailyChangeRate,
                    threshold = p.Threshold,
                    daysUntilThreshold = p.DaysUntilThreshold,
                    thresholdDate = p.ThresholdDate,
                    rSquared = p.RSquared,
                    dataPointCount = p.DataPointCount,
                    trend = p.Trend,
                    severity = p.Severity
                }).ToList()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading projections");
            return new JsonResult(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Gets trend data for charting a specific metric
    /// </summary>
    public async Task<IActionResult> OnGetTrendAsync(string? selectedServerId, string metricName, int historyDays = 30, int projectionDays = 90)
    {
        try
        {
            var server = await ResolveServerAsync(selectedServerId);

            if (server == null)
            {
                return new JsonResult(new { error = "Server not found" });
            }

            var trendData = await _capacityService.GetTrendDataAsync(server.Id, metricName, historyDays);

            // Returning early also keeps points.First() below from throwing on an empty sequence.
            if (trendData.Count == 0)
            {
                return new JsonResult(new { historical = Array.Empty<object>(), projected = Array.Empty<object>() });
            }

            // Calculate trend line for projection
            var points = trendData.OrderBy(p => p.Date).ToList();
            var baseDate = points.First().Date;

            // Simple linear regression for projection line
            var regressionPoints = points.Select(p => new { x = (p.Date - baseDate).TotalDays, y = p.AvgValue }).ToList();
            var (slope, intercept, _) = LinearRegression(regressionPoints);

            var projectedPoints = new List<object>();
            // The cast truncates fractional days; the loop then emits one point per whole day from
            // baseDate, so lastDay 29 with projectionDays 90 yields 120 points covering both
            // history and projection.
            var lastDay = (int)(points.Last().Date - baseDate).TotalDays;

            for (var i = 0; i <= lastDay + projectionDays; i++)
            {
                projectedPoints.Add(new
                {
                    date = baseDate.AddDays(i),
                    value = slope * i + intercept
                });
            }

            return new JsonResult(new
            {
                historical = points.Select(p => new
                {
                    date = p.Date,
                    avgValue = Math.Round(p.AvgValue, 2),
                    minValue = Math.Round(p.MinValue, 2),
                    maxValue = Math.Round(p.MaxValue, 2)
                }).ToList(),
                projected = projectedPoints
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading trend data for metric {Metric}", metricName);
            return new JsonResult(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Ordinary least squares on (x, y); the third tuple value is always 0 here.
    /// </summary>
    private static (double slope, double intercept, double rSquared) LinearRegression(IEnumerable<dynamic> points)
    {
        // The anonymous points arrive as dynamic, so each member is cast to double before summing.
        var pointList = points.Select(p => ((double)p.x, (double)p.y)).ToList();

        // With one point the line is flat at that value, and with none it is flat at 0.
        if (pointList.Count < 2)
            return (0, pointList.Count == 1 ? pointList[0].Item2 : 0, 0);

        var n = pointList.Count;
        var sumX = pointList.Sum(p => p.Item1);
        var sumY = pointList.Sum(p => p.Item2);
        var sumXY = pointList.Sum(p => p.Item1 * p.Item2);
        var sumX2 = pointList.Sum(p => p.Item1 * p.Item1);
        // The denominator is zero when every x is equal, for example when all samples share one
        // date, so the slope is undefined.
        var denom = n * sumX2 - sumX * sumX;

        if (Math.Abs(denom) < 0.0001)
            return (0, sumY / n, 0);

        // For (0,10), (1,12), (2,14): n=3, sumX=3, sumY=36, sumXY=40, sumX2=5, denom=6,
        // slope=(120-108)/6=2, intercept=(36-6)/3=10.
        var slope = (n * sumXY - sumX * sumY) / denom;
        var intercept = (sumY - slope * sumX) / n;

        return (slope, intercept, 0);
    }

    private async Task<Models.SqlServerInstance?> ResolveServerAsync(string? serverId)
    {
        if (string.IsNullOrEmpty(serverId))
            return null;

        // Reuses the loaded list when present and otherwise queries the service, so a lookup works
        // in any handler.
        var servers = AvailableServers.Any() ? AvailableServers : await _multiServerService.GetServersAsync();
        return servers.FirstOrDefault(s => s.Id == serverId);
    }

    private async Task LoadServerListAsync()
    {
        try
        {
            AvailableServers = await _multiServerService.GetServersAsync();

            var servers = new List<SelectListItem>
            {
                new() { Value = "", Text = "Select Server", Selected = string.IsNullOrEmpty(SelectedServerId) }
            };

            servers.AddRange(AvailableServers.Select(s => new SelectListItem
            {
                Value = s.Id,
                Text = s.Name,
                Selected = s.Id == SelectedServerId
            }));

            // Passing SelectedServerId as the selected value lets the list mark the matching item.
            ServerSelectList = new SelectList(servers, "Value", "Text", SelectedServerId);
        }
        catch (Exception ex)
        {
            // On failure the page still renders, with an empty server list and the empty default
            // select list.
            _logger.LogError(ex, "Error loading server list");
        }
    }
}
