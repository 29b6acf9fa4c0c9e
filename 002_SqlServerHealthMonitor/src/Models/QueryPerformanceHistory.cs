/*
 * Holds one aggregated row per query hash, server and period, with averages and peaks over that
 * period and no logic of its own.
 */
namespace SqlServerHealthMonitor.Models;

/// <summary>
/// Aggregated statistics of one query (by hash) on one server for one period.
/// </summary>
public class QueryPerformanceHistory
{
    public int Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; }

    public string QueryHash { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, unlike QueryHash, so a row can be stored without a plan hash.
    /// </summary>
    public string? QueryPlanHash { get; set; }

    public string QueryTextSample { get; set; } = string.Empty;

    public long ExecutionCount { get; set; }

    public double AvgDurationMs { get; set; }

    public double MaxDurationMs { get; set; }

    public double AvgCpuTimeMs { get; set; }

    public double AvgLogicalReads { get; set; }

    public double AvgPhysicalReads { get; set; }

    public double AvgGrantedMemoryKb { get; set; }

    public DateTime LastExecuted { get; set; }

    /// <summary>
    /// A free-form string; no set of allowed period names is enforced here.
    /// </summary>
    public string AggregationPeriod { get; set; } = string.Empty;
}
