namespace SqlServerHealthMonitor.Models;

/// <summary>
/// Wait statistics of one wait type on one server for one period.
/// </summary>
public class WaitStatisticsHistory
{
    public int Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; }

    public string WaitType { get; set; } = string.Empty;

    public long WaitingTasksCount { get; set; }

    public double WaitTimeMs { get; set; }

    public double MaxWaitTimeMs { get; set; }

    public double SignalWaitTimeMs { get; set; }

    public double PercentageOfTotal { get; set; }

    public string AggregationPeriod { get; set; } = string.Empty;
}
