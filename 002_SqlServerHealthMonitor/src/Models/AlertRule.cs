namespace SqlServerHealthMonitor.Models;

/// <summary>
/// A threshold (or baseline) rule for one metric, for one server or, with a null
/// <see cref="ServerId"/>, for every server.
/// </summary>
public class AlertRule
{
    public int Id { get; set; }

    public string RuleName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public MetricType MetricType { get; set; }

    /// <summary>Raise threshold.</summary>
    public double Threshold { get; set; }

    /// <summary>Comparison of the reading with the threshold, e.g. "GreaterThan".</summary>
    public string Condition { get; set; } = "GreaterThan";

    public AlertSeverity Severity { get; set; }

    public bool IsEnabled { get; set; } = true;

    /// <summary>Null means the rule applies to every server.</summary>
    public string? ServerId { get; set; }

    /// <summary>
    /// Channel list (CSV or JSON array). Null means the severity's default channels apply; an
    /// empty string means "send nowhere".
    /// </summary>
    public string? NotificationChannels { get; set; }

    public int CooldownMinutes { get; set; }

    public int ConsecutiveFailures { get; set; } = 1;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    // Baseline

    public bool UseBaseline { get; set; }

    /// <summary>Deviation (in standard deviations) above which a baseline rule fires.</summary>
    public double DeviationSigma { get; set; }

    public double? WarningThreshold { get; set; }

    public double? CriticalThreshold { get; set; }

    // Hysteresis

    /// <summary>Resolve point; null means the raise threshold is also the resolve point.</summary>
    public double? ResolveThreshold { get; set; }

    /// <summary>Good samples in a row needed to resolve an open alert.</summary>
    public int ResolveConsecutiveSamples { get; set; } = 1;
}
