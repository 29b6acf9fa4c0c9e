/*
 * Declares capacity forecasts built from past days of history, plus the trend points behind one
 * metric.
 */
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public interface ICapacityPlanningService
{
    Task<List<CapacityProjection>> GetProjectionsAsync(string serverId, int historyDays = 30, int projectionDays = 90);
    Task<List<CapacityTrendPoint>> GetTrendDataAsync(string serverId, string metricName, int historyDays = 30);
}
