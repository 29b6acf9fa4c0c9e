namespace SqlServerHealthMonitor.Models;

/// <summary>How far one reading lies from its metric's baseline for the current weekday and hour.</summary>
public class BaselineDeviation
{
    public string MetricName { get; set; } = string.Empty;
    public double CurrentValue { get; set; }
    public bool HasBaseline { get; set; }
    public double BaselineAvg { get; set; }
    public double BaselineStdDev { get; set; }
    public int SampleCount { get; set; }
    /// <summary>(current − average) / standard deviation; positive above normal.</summary>
    public double DeviationSigma { get; set; }
}
