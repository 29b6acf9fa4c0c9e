namespace SqlServerHealthMonitor.Services;

/// <summary>Settings section "BlockingMonitoring": the periodic blocking and deadlock collection.</summary>
public class BlockingMonitoringSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>How often every enabled server is sampled.</summary>
    public int IntervalSeconds { get; set; } = 60;
    /// <summary>A blocking chain is stored when its longest wait has lasted at least this long.</summary>
    public double MinWaitSeconds { get; set; } = 5;
}
