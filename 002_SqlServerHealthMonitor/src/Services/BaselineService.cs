using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Normal values per server, metric, weekday and hour (local time, the way an operator thinks of
/// "Monday at 9"), learnt from the stored performance history, and how far a reading strays from
/// them in standard deviations.
/// </summary>
public class BaselineService : IBaselineService
{
    /// <summary>Fewer samples than this in a slot make no baseline to judge against.</summary>
    private const int MinSamples = 3;

    /// <summary>The metrics with a baseline, by the names that AlertingService looks up.</summary>
    private static readonly (string Name, Func<PerformanceHistory, double> Stored)[] Metrics =
    {
        ("CpuUsagePercent", h => h.CpuUsagePercent),
        ("MemoryUsageMB", h => h.MemoryUsageMB),
        ("ActiveConnections", h => h.ActiveConnections),
        ("BlockedProcesses", h => h.BlockedProcesses),
        ("AvgQueryDurationMs", h => h.AvgQueryDurationMs),
    };

    private readonly MonitoringDbContext _context;
    private readonly ILogger<BaselineService> _logger;

    public BaselineService(MonitoringDbContext context, ILogger<BaselineService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task RecalculateBaselinesAsync(string serverId, int retentionDays = 30)
    {
        var since = DateTime.UtcNow.AddDays(-retentionDays);
        var history = await _context.PerformanceHistories.AsNoTracking()
            .Where(h => h.ServerId == serverId && h.Timestamp >= since)
            .ToListAsync();
        var existing = await _context.MetricBaselines.Where(b => b.ServerId == serverId).ToListAsync();

        foreach (var slot in history.GroupBy(h => { var local = h.Timestamp.ToLocalTime(); return (Day: (int)local.DayOfWeek, local.Hour); }))
        {
            foreach (var (name, stored) in Metrics)
            {
                var values = slot.Select(stored).ToList();
                var avg = values.Average();
                // Sample variance divides by n − 1; a single value has no spread.
                var variance = values.Count > 1 ? values.Sum(v => (v - avg) * (v - avg)) / (values.Count - 1) : 0;

                var baseline = existing.FirstOrDefault(b => b.MetricName == name && b.DayOfWeek == slot.Key.Day && b.Hour == slot.Key.Hour);
                if (baseline == null)
                {
                    baseline = new MetricBaseline { ServerId = serverId, MetricName = name, DayOfWeek = slot.Key.Day, Hour = slot.Key.Hour };
                    _context.MetricBaselines.Add(baseline);
                }
                baseline.AvgValue = avg;
                baseline.StdDev = Math.Sqrt(variance);
                baseline.SampleCount = values.Count;
                baseline.LastUpdated = DateTime.UtcNow;
            }
        }

        await _context.SaveChangesAsync();
        _logger.LogInformation("Baselines recalculated for server {ServerId} from {Count} history rows", serverId, history.Count);
    }

    public async Task RecalculateAllBaselinesAsync(int retentionDays = 30)
    {
        var serverIds = await _context.SqlServerInstances.Where(s => s.IsEnabled).Select(s => s.Id).ToListAsync();
        foreach (var serverId in serverIds)
            await RecalculateBaselinesAsync(serverId, retentionDays);
    }

    public Task<MetricBaseline?> GetBaselineAsync(string serverId, string metricName, DayOfWeek dayOfWeek, int hour) =>
        _context.MetricBaselines.AsNoTracking().FirstOrDefaultAsync(b =>
            b.ServerId == serverId && b.MetricName == metricName && b.DayOfWeek == (int)dayOfWeek && b.Hour == hour);

    public Task<List<MetricBaseline>> GetBaselinesForServerAsync(string serverId) =>
        _context.MetricBaselines.AsNoTracking()
            .Where(b => b.ServerId == serverId)
            .OrderBy(b => b.MetricName).ThenBy(b => b.DayOfWeek).ThenBy(b => b.Hour)
            .ToListAsync();

    /// <summary>
    /// Sigma is signed: above normal is positive. A slot with too few samples or no spread has
    /// no baseline, and its deviation says so.
    /// </summary>
    public async Task<BaselineDeviation> EvaluateMetricAsync(string serverId, string metricName, double currentValue)
    {
        var now = DateTime.Now;
        var baseline = await GetBaselineAsync(serverId, metricName, now.DayOfWeek, now.Hour);
        var usable = baseline is { SampleCount: >= MinSamples, StdDev: > 0 };
        return new BaselineDeviation
        {
            MetricName = metricName,
            CurrentValue = currentValue,
            HasBaseline = usable,
            BaselineAvg = baseline?.AvgValue ?? 0,
            BaselineStdDev = baseline?.StdDev ?? 0,
            SampleCount = baseline?.SampleCount ?? 0,
            DeviationSigma = usable ? (currentValue - baseline!.AvgValue) / baseline.StdDev : 0,
        };
    }

    /// <summary>Only metrics that have a usable baseline for the current hour are returned.</summary>
    public async Task<List<BaselineDeviation>> EvaluateAllMetricsAsync(string serverId, DatabaseHealthMetrics metrics)
    {
        var current = new PerformanceHistory
        {
            CpuUsagePercent = metrics.CpuUsagePercent,
            MemoryUsageMB = metrics.MemoryUsageMB,
            ActiveConnections = metrics.ActiveConnections,
            BlockedProcesses = metrics.BlockedProcesses,
            AvgQueryDurationMs = metrics.SlowQueries.Any() ? metrics.SlowQueries.Average(q => q.AvgDurationMs) : 0,
        };
        var deviations = new List<BaselineDeviation>();
        foreach (var (name, stored) in Metrics)
        {
            var deviation = await EvaluateMetricAsync(serverId, name, stored(current));
            if (deviation.HasBaseline) deviations.Add(deviation);
        }
        return deviations;
    }

    public Task CleanupBaselinesAsync(string serverId) =>
        _context.MetricBaselines.Where(b => b.ServerId == serverId).ExecuteDeleteAsync();
}
