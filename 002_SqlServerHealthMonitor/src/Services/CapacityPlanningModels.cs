/*
 * Plain data carriers for capacity planning with no logic beyond two display mappings. A
 * CapacityProjection describes one metric: its current and projected value, daily change rate,
 * threshold, the time left until the threshold is reached, regression quality and severity.
 * CapacityTrendPoint holds one day's average, minimum and maximum, and CapacityMetricConfig pairs
 * a display name, threshold and unit. The internal RegressionResult and DataPoint carry a fitted
 * line and its X/Y inputs.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public class CapacityProjection
{
    public string MetricName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;

    public double CurrentValue { get; set; }
    public double ProjectedValue { get; set; }
    /// <summary>
    /// Sign gives the direction of the daily change.
    /// </summary>
    public double DailyChangeRate { get; set; }    // Änderung pro Tag

    public double Threshold { get; set; }

    public int? DaysUntilThreshold { get; set; }   // null = unbegrenzt
    public DateTime? ThresholdDate { get; set; }   // null falls unbegrenzt

    /// <summary>"Rising", "Falling" oder "Stable".</summary>
    public string Trend { get; set; } = "Stable";

    /// <summary>Bestimmtheitsmaß der Regression.</summary>
    public double RSquared { get; set; }

    public int DataPointCount { get; set; }

    /// <summary>"Critical", "Warning" oder "Healthy".</summary>
    public string Severity { get; set; } = "Healthy";

    /// <summary>
    /// Any Trend other than "Rising" or "Falling", including unexpected strings, gets the muted
    /// neutral icon.
    /// </summary>
    public string TrendIcon => Trend switch
    {
        "Rising" => "fa-arrow-up text-danger",
        "Falling" => "fa-arrow-down text-success",
        _ => "fa-minus text-muted"
    };

    /// <summary>
    /// An unknown Severity string gets the same green badge as "Healthy".
    /// </summary>
    public string SeverityBadgeClass => Severity switch
    {
        "Critical" => "bg-danger",
        "Warning" => "bg-warning text-dark",
        _ => "bg-success"
    };
}

public class CapacityTrendPoint
{
    public DateTime Date { get; set; }
    public double AvgValue { get; set; }
    public double MinValue { get; set; }
    public double MaxValue { get; set; }
}

public record CapacityMetricConfig(string DisplayName, double Threshold, string Unit);

internal class RegressionResult
{
    public double Slope { get; set; }
    public double Intercept { get; set; }
    public double RSquared { get; set; }
}

internal class DataPoint
{
    public double X { get; set; }
    public double Y { get; set; }
}
