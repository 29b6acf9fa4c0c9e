namespace SqlServerHealthMonitor.Models;

/// <summary>
/// Learned mean and standard deviation of one metric on one server for one hour of one weekday.
/// </summary>
public class MetricBaseline
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public string MetricName { get; set; } = string.Empty;

    /// <summary>0 = Sunday … 6 = Saturday.</summary>
    public int DayOfWeek { get; set; }

    /// <summary>0 … 23.</summary>
    public int Hour { get; set; }

    public double AvgValue { get; set; }

    public double StdDev { get; set; }

    public int SampleCount { get; set; }

    public DateTime LastUpdated { get; set; }
}
