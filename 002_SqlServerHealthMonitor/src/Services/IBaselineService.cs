/*
 * Declares per-server metric baselines: recalculating them from a retention window of days,
 * looking them up, and scoring current values or a full metrics sample against them as deviations.
 */
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public interface IBaselineService
{
    Task RecalculateBaselinesAsync(string serverId, int retentionDays = 30);
    Task RecalculateAllBaselinesAsync(int retentionDays = 30);
    /// <summary>
    /// A baseline is looked up by server, metric name, weekday and hour, and may be absent.
    /// </summary>
    Task<MetricBaseline?> GetBaselineAsync(string serverId, string metricName, DayOfWeek dayOfWeek, int hour);
    Task<List<MetricBaseline>> GetBaselinesForServerAsync(string serverId);
    Task<BaselineDeviation> EvaluateMetricAsync(string serverId, string metricName, double currentValue);
    Task<List<BaselineDeviation>> EvaluateAllMetricsAsync(string serverId, DatabaseHealthMetrics metrics);
    Task CleanupBaselinesAsync(string serverId);
}
