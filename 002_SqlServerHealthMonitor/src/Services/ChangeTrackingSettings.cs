namespace SqlServerHealthMonitor.Services;

/// <summary>Settings section "ChangeTracking": the change harvest of every enabled server.</summary>
public class ChangeTrackingSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>Minutes between harvests; zero or less means 10.</summary>
    public int IntervalMinutes { get; set; } = 10;

    /// <summary>Days change events are kept; zero or less keeps them for ever.</summary>
    public int RetentionDays { get; set; } = 90;
}
