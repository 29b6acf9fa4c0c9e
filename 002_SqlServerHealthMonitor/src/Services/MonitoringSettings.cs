namespace SqlServerHealthMonitor.Services;

/// <summary>Settings section "Monitoring": the live poll and how long history is kept.</summary>
public class MonitoringSettings
{
    /// <summary>How often the background poll reads every enabled server.</summary>
    public int BackgroundMonitoringIntervalSeconds { get; set; } = 60;
    public int HistoryRetentionDays { get; set; } = 30;
    public int AlertRetentionDays { get; set; } = 90;
}

/// <summary>Settings section "Dashboard".</summary>
public class DashboardSettings
{
    /// <summary>How often the dashboard page reloads its cards; a card older than twice this is stale.</summary>
    public int RefreshIntervalSeconds { get; set; } = 30;
    /// <summary>Also store each poll's slow queries as query history.</summary>
    public bool PersistQueryHistory { get; set; }
}
