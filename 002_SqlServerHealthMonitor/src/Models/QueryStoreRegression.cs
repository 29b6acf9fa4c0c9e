namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One query of one database whose current plan runs slower than an earlier plan (the baseline),
/// as a collection run found it in the server's Query Store.
/// </summary>
public class QueryStoreRegression
{
    public long Id { get; set; }

    public long RunId { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public string DatabaseName { get; set; } = string.Empty;

    public long QueryId { get; set; }

    public string? QueryHash { get; set; }

    /// <summary>The module the query belongs to, if any.</summary>
    public string? ObjectName { get; set; }

    /// <summary>The first 500 characters of the query text.</summary>
    public string? QueryTextSample { get; set; }

    public long CurrentPlanId { get; set; }

    public long BaselinePlanId { get; set; }

    public double CurrentAvgDurationMs { get; set; }

    public double BaselineAvgDurationMs { get; set; }

    public double CurrentAvgCpuMs { get; set; }

    public double BaselineAvgCpuMs { get; set; }

    public long CurrentExecutions { get; set; }

    public long BaselineExecutions { get; set; }

    /// <summary>Current average duration over the baseline's.</summary>
    public double RegressionFactor { get; set; }

    /// <summary>Extra worker-seconds per hour the current plan costs against the baseline.</summary>
    public double EstimatedImpactSecondsPerHour { get; set; }

    public DateTime CurrentFirstSeenUtc { get; set; }

    public DateTime BaselineLastSeenUtc { get; set; }

    public bool CurrentPlanIsForced { get; set; }

    /// <summary>Why SQL Server last failed to force a plan of this pair; null when it never did.</summary>
    public string? ForceFailureReason { get; set; }
}
