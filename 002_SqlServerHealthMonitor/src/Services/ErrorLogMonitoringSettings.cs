namespace SqlServerHealthMonitor.Services;

/// <summary>Section "ErrorLogMonitoring": the error log harvest, its alerts and its retention.</summary>
public class ErrorLogMonitoringSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>Minutes between harvests of every enabled server.</summary>
    public int IntervalMinutes { get; set; } = 5;

    /// <summary>Days harvested events are kept; 0 keeps them.</summary>
    public int RetentionDays { get; set; } = 30;

    /// <summary>New lines at or above this level raise an alert.</summary>
    public ErrorLogLevel AlertMinLevel { get; set; } = ErrorLogLevel.Warning;

    /// <summary>Minutes after an error log alert in which the same server and level raise no new one.</summary>
    public int AlertCooldownMinutes { get; set; } = 60;
}
