namespace SqlServerHealthMonitor.Services;

/// <summary>Settings section "PlanRegression": the "query got slower" alerts, from Query Store
/// regressions where a server has them and from the stored plan-cache history otherwise.</summary>
public class PlanRegressionSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>Minutes between two detection passes (at least 1).</summary>
    public int DetectionIntervalMinutes { get; set; } = 15;

    /// <summary>A server with a Query Store run that read data within this many minutes (at least
    /// 10) is alerted from Query Store only.</summary>
    public int QueryStoreCoverageMinutes { get; set; } = 180;

    /// <summary>The same regression alerts again only after this many minutes (at least 1; for
    /// Query Store at least the run's lookback).</summary>
    public int AlertCooldownMinutes { get; set; } = 60;

    /// <summary>Plan-cache history window in minutes (at least 5).</summary>
    public int LookbackMinutes { get; set; } = 120;

    /// <summary>Plan cache: executions the new plan needs before it is judged.</summary>
    public long MinExecutionsWithNewPlan { get; set; } = 10;

    /// <summary>Plan cache: how much slower, in percent of the baseline, the new plan must be.</summary>
    public double MinDurationIncreasePercent { get; set; } = 50;

    /// <summary>Query Store: extra worker-seconds per hour a regression must cost to alert.</summary>
    public double QueryStoreMinImpactSecondsPerHour { get; set; } = 10;

    /// <summary>Query Store: most alerts one pass raises per server (at least 1).</summary>
    public int QueryStoreMaxAlertsPerRun { get; set; } = 5;

    public QueryStoreAlertThresholds ToQueryStoreThresholds() => new()
    {
        MinImpactSecondsPerHour = QueryStoreMinImpactSecondsPerHour,
        MaxAlertsPerRun = QueryStoreMaxAlertsPerRun,
    };
}
