namespace SqlServerHealthMonitor.Services;

/// <summary>Settings section "OsMetrics": the WMI host metrics of the infrastructure snapshot.</summary>
public class OsMetricsSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>WMI connect timeout; the collector keeps it within 3–120 s.</summary>
    public int TimeoutSeconds { get; set; } = 15;

    /// <summary>0 or less keeps the snapshots for ever.</summary>
    public int RetentionDays { get; set; } = 30;
}
