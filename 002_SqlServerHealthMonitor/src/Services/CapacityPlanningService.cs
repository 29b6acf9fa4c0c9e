/*
 * Forecasts server capacity by fitting a least-squares line to daily averages of stored
 * performance history, and supplies per-day min, average and max series for charting one metric.
 * GetProjectionsAsync groups history by calendar day in the database and builds day-offset points
 * for each configured metric. It passes them to CalculateLinearRegression and derives the
 * projected value, days until threshold, trend and severity. GetTrendDataAsync groups raw rows in
 * memory and reads each metric through GetTrendMetricValue. Both methods log any exception and
 * return the list built so far instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;

namespace SqlServerHealthMonitor.Services;

public class CapacityPlanningService : ICapacityPlanningService
{
    private readonly MonitoringDbContext _context;
    private readonly ILogger<CapacityPlanningService> _logger;

    /// <summary>
    /// Keys must match the metric-name cases in GetProjectionsAsync and GetTrendMetricValue, or the
    /// metric reads as 0. A threshold of 0, as for memory, switches off threshold logic, so that
    /// metric gets no threshold date and its severity always comes out Healthy.
    /// </summary>
    private static readonly Dictionary<string, CapacityMetricConfig> MetricConfigs = new()
    {
        ["CpuUsagePercent"] = new("CPU (%)", 90.0, "percent"),
        ["MemoryUsageMB"] = new("Memory (MB)", 0, "mb"),
        ["ActiveConnections"] = new("Aktive Verbindungen", 500, "count"),
        ["DiskUsagePercent"] = new("Disk (%)", 90.0, "percent"),
        ["AvgQueryDurationMs"] = new("Avg Query Duration (ms)", 5000, "ms"),
        ["SlowQueryCount"] = new("Slow Queries", 50, "count")
    };

    public CapacityPlanningService(MonitoringDbContext context, ILogger<CapacityPlanningService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<List<CapacityProjection>> GetProjectionsAsync(string serverId, int historyDays = 30, int projectionDays = 90)
    {
        var projections = new List<CapacityProjection>();

        try
        {
            // The cutoff is an exact instant rather than midnight, so the oldest day may average
            // only part of its samples.
            var cutoffDate = DateTime.UtcNow.AddDays(-historyDays);

            // Load performance history
            var history = await _context.PerformanceHistories
                .Where(h => h.ServerId == serverId && h.Timestamp >= cutoffDate)
                .GroupBy(h => h.Timestamp.Date)
                .Select(g => new
                {
                    Date = g.Key,
                    AvgCpu = g.Average(h => h.CpuUsagePercent),
                    AvgMemory = g.Average(h => h.MemoryUsageMB),
                    AvgConnections = g.Average(h => h.ActiveConnections),
                    AvgDisk = g.Average(h => h.DiskUsagePercent),
                    AvgQueryDuration = g.Average(h => h.AvgQueryDurationMs),
                    AvgSlowQueries = g.Average(h => h.SlowQueryCount)
                })
                .OrderBy(d => d.Date)
                .ToListAsync();

            // Five distinct days with data are required, not five rows; below that an empty list
            // is returned.
            if (history.Count < 5)
            {
                _logger.LogInformation("Not enough data for capacity planning for server {ServerId} ({Count} days)", serverId, history.Count);
                return projections;
            }

            // X is measured in days from the earliest day, so gaps between days keep their real
            // spacing in the fit.
            var baseDate = history.First().Date;

            foreach (var (metricName, config) in MetricConfigs)
            {
                var points = history.Select(d => new DataPoint
                {
                    X = (d.Date - baseDate).TotalDays,
                    Y = metricName switch
                    {
                        "CpuUsagePercent" => d.AvgCpu,
                        "MemoryUsageMB" => d.AvgMemory,
                        "ActiveConnections" => d.AvgConnections,
                        "DiskUsagePercent" => d.AvgDisk,
                        "AvgQueryDurationMs" => d.AvgQueryDuration,
                        "SlowQueryCount" => d.AvgSlowQueries,
                        _ => 0
                    }
                }).ToList();

                var regression = CalculateLinearRegression(points);
                var currentValue = points.Last().Y;
                var dailyChange = regression.Slope;
                // The line is evaluated at today's offset plus projectionDays, not from the last
                // sample. For example, if the earliest day was 29 days ago and projectionDays is
                // 90, x is 119.
                var projectedValue = dailyChange * ((DateTime.UtcNow.Date - baseDate).TotalDays + projectionDays) + regression.Intercept;

                // Calculate days until threshold
                int? daysUntilThreshold = null;
                // Time to threshold starts from the last daily average and uses the fitted slope.
                // For example, threshold 90, current 80 and slope 0.5 give 20 days, which is
                // Warning. Falling or flat metrics and metrics already over the threshold get
                // null.
                if (config.Threshold > 0 && dailyChange > 0 && currentValue < config.Threshold)
                {
                    var daysToReach = (config.Threshold - currentValue) / dailyChange;
                    // Estimates of a year or more are dropped, and a null estimate maps to Healthy
                    // below.
                    if (daysToReach > 0 && daysToReach < 365)
                        daysUntilThreshold = (int)Math.Ceiling(daysToReach);
                }

                // The Trend cut-off of ±0.1 per day is absolute, whatever the metric's unit.
                // Severity is Critical when a metric is at or over its threshold or reaches it
                // within 7 days, and Warning within 30.
                projections.Add(new CapacityProjection
                {
                    MetricName = metricName,
                    DisplayName = config.DisplayName,
                    Unit = config.Unit,
                    CurrentValue = currentValue,
                    ProjectedValue = projectedValue,
                    DailyChangeRate = dailyChange,
                    Threshold = config.Threshold,
                    DaysUntilThreshold = daysUntilThreshold,
                    ThresholdDate = daysUntilThreshold.HasValue ? DateTime.UtcNow.Date.AddDays(daysUntilThreshold.Value) : null,
                    RSquared = regression.RSquared,
                    Trend = dailyChange > 0.1 ? "Rising" : dailyChange < -0.1 ? "Falling" : "Stable",
                    Severity = config.Threshold > 0 && currentValue >= config.Threshold ? "Critical" : daysUntilThreshold switch
                    {
                        <= 7 => "Critical",
                        <= 30 => "Warning",
                        _ => "Healthy"
                    },
                    DataPointCount = points.Count
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error calculating capacity projections for server {ServerId}", serverId);
        }

        return projections;
    }

    public async Task<List<CapacityTrendPoint>> GetTrendDataAsync(string serverId, string metricName, int historyDays = 30)
    {
        var points = new List<CapacityTrendPoint>();

        try
        {
            var cutoffDate = DateTime.UtcNow.AddDays(-historyDays);

            // Unlike the projections, rows are loaded whole and grouped client-side, so a large
            // historyDays pulls every matching row into memory.
            var history = await _context.PerformanceHistories
                .Where(h => h.ServerId == serverId && h.Timestamp >= cutoffDate)
                .ToListAsync();

            points = history
                .GroupBy(h => h.Timestamp.Date)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    // An unknown metric name produces a series of zeros rather than an error. Each
                    // group has at least one row, so Average, Min and Max do not throw on empty
                    // input.
                    var values = g.Select(h => GetTrendMetricValue(h, metricName)).ToList();
                    return new CapacityTrendPoint
                    {
                        Date = g.Key,
                        AvgValue = values.Average(),
                        MinValue = values.Min(),
                        MaxValue = values.Max()
                    };
                })
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting trend data for server {ServerId}, metric {Metric}", serverId, metricName);
        }

        return points;
    }

    private static RegressionResult CalculateLinearRegression(List<DataPoint> points)
    {
        // With fewer than two points no line can be fitted, and a default result is returned.
        if (points.Count < 2)
            return new RegressionResult();

        var n = points.Count;
        var sumX = points.Sum(p => p.X);
        var sumY = points.Sum(p => p.Y);
        var sumXY = points.Sum(p => p.X * p.Y);
        var sumX2 = points.Sum(p => p.X * p.X);
        var sumY2 = points.Sum(p => p.Y * p.Y);

        // The denominator equals n squared times the variance of X. It is near zero only when
        // every X is the same, and the fallback is then a flat line at the mean of Y.
        var denominator = n * sumX2 - sumX * sumX;
        if (Math.Abs(denominator) < 0.0001)
            return new RegressionResult { Intercept = sumY / n };

        var slope = (n * sumXY - sumX * sumY) / denominator;
        var intercept = (sumY - slope * sumX) / n;

        // R-Squared
        var meanY = sumY / n;
        var ssTotal = points.Sum(p => Math.Pow(p.Y - meanY, 2));
        var ssResidual = points.Sum(p => Math.Pow(p.Y - (slope * p.X + intercept), 2));
        // A constant Y series has ssTotal 0, so R² is reported as 0. A fit worse than the mean
        // would go negative and is clamped into 0 to 1 below.
        var rSquared = ssTotal > 0 ? 1.0 - (ssResidual / ssTotal) : 0;

        return new RegressionResult
        {
            Slope = slope,
            Intercept = intercept,
            RSquared = Math.Max(0, Math.Min(1, rSquared))
        };
    }

    /// <summary>
    /// Reads the same six fields as the projection switch, but from a single raw row instead of a
    /// daily average.
    /// </summary>
    private static double GetTrendMetricValue(Models.PerformanceHistory h, string metricName) => metricName switch
    {
        "CpuUsagePercent" => h.CpuUsagePercent,
        "MemoryUsageMB" => h.MemoryUsageMB,
        "ActiveConnections" => h.ActiveConnections,
        "DiskUsagePercent" => h.DiskUsagePercent,
        "AvgQueryDurationMs" => h.AvgQueryDurationMs,
        "SlowQueryCount" => h.SlowQueryCount,
        _ => 0
    };
}
