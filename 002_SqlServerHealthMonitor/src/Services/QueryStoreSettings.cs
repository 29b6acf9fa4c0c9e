namespace SqlServerHealthMonitor.Services;

/// <summary>Settings section "QueryStore": scheduled Query Store collection and what counts as a
/// plan regression.</summary>
public class QueryStoreSettings
{
    /// <summary>Scheduled collection; a manual "Collect now" works either way.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Minutes between the starts of two collections of a server; 0 or less turns the
    /// schedule off.</summary>
    public int IntervalMinutes { get; set; } = 60;

    /// <summary>A run still Running after this many minutes (at least 5) is marked Failed.</summary>
    public int StaleRunTimeoutMinutes { get; set; } = 30;

    /// <summary>Runs older than this are deleted; 0 or less keeps them.</summary>
    public int RetentionDays { get; set; } = 30;

    /// <summary>The window of runtime statistics read per run (at least one hour).</summary>
    public int LookbackHours { get; set; } = 24;

    public int CommandTimeoutSeconds { get; set; } = 60;

    /// <summary>Cap on the plan rows read from one database (at least 100).</summary>
    public int MaxPlanRowsPerDatabase { get; set; } = 5000;

    public long MinExecutions { get; set; } = 10;
    public long MinBaselineExecutions { get; set; } = 10;
    public double MinCurrentAvgDurationMs { get; set; } = 20.0;
    public double MinRegressionFactor { get; set; } = 2.0;
    public double MinImpactSecondsPerHour { get; set; } = 1.0;

    public QueryStoreRegressionThresholds ToThresholds() => new()
    {
        MinExecutions = MinExecutions,
        MinBaselineExecutions = MinBaselineExecutions,
        MinCurrentAvgDurationMs = MinCurrentAvgDurationMs,
        MinRegressionFactor = MinRegressionFactor,
        MinImpactSecondsPerHour = MinImpactSecondsPerHour,
    };
}
