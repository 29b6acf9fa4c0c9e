namespace SqlServerHealthMonitor.Services;

/// <summary>
/// One plan's two-window averages and its force state, flattened so the selection rule can be
/// read — and tested — apart from the catalog.
/// </summary>
public sealed class QueryStorePlanStats
{
    public long PlanId { get; init; }
    public long Executions { get; init; }
    public double AvgDurationMs { get; init; }
    public double AvgCpuMs { get; init; }
    public DateTime FirstSeenUtc { get; init; }
    public DateTime LastSeenUtc { get; init; }
    public bool IsForced { get; init; }
    public string? ForceFailureReason { get; init; }
}

/// <summary>
/// The verdict for one query: one plan is running it now, another came before and ran it faster.
/// Everything needed to read the judgement is already in here — the plans, how slow is slow, and
/// what it costs — because an alert on its own is not something a DBA can act on.
/// </summary>
public sealed class QueryStoreRegressionCandidate
{
    public QueryStorePlanStats Current { get; init; } = null!;

    /// <summary>The fastest other plan with enough executions to trust its average.</summary>
    public QueryStorePlanStats Baseline { get; init; } = null!;

    /// <summary>Current.AvgDurationMs / Baseline.AvgDurationMs.</summary>
    public double RegressionFactor { get; init; }

    /// <summary>
    /// Extra worker-seconds per wall-clock hour the current plan costs, compared to the baseline.
    /// The honest ranking number: a query that got 10x slower but runs twice a day matters less
    /// than one that got 5x slower but runs thousands of times an hour.
    /// </summary>
    public double EstimatedImpactSecondsPerHour { get; init; }
}

/// <summary>
/// Switches for what counts as a regression — how much slower, over how much traffic, at what
/// cost. Set from configuration, so a workload with different proportions (benchmarks, load
/// tests, spiky OLTP) can retune it without a code change.
/// </summary>
public sealed class QueryStoreRegressionThresholds
{
    /// <summary>The aggregate needs this many executions before it means anything at all.</summary>
    public long MinExecutions { get; init; } = 10;

    /// <summary>A mean over a couple of executions is noise, not a baseline.</summary>
    public long MinBaselineExecutions { get; init; } = 10;

    /// <summary>Millisecond-scale queries are dominated by measurement and OS jitter.</summary>
    public double MinCurrentAvgDurationMs { get; init; } = 20.0;

    /// <summary>
    /// Current plan versus baseline average. The default of 2 distinguishes a plan change from
    /// ordinary run-to-run variance — tighten it for a quiet system with stable latency, relax it
    /// for benchmarks, load tests, or spiky OLTP where a smaller shift is still the story.
    /// </summary>
    public double MinRegressionFactor { get; init; } = 2.0;

    /// <summary>
    /// Minimum estimated worker-seconds per hour wasted. The genuinely workload-dependent switch:
    /// a 5 per hour secondary report and a 5 per hour user-facing search cost the same but are
    /// not the same work.
    /// </summary>
    public double MinImpactSecondsPerHour { get; init; } = 1.0;
}

/// <summary>
/// The one judgement this feature exists to make: which query is slower than it was, and what a
/// regression is worth — so it is comparative within a query and not an absolute "slow query"
/// measure.
///
/// Pure, and kept apart from the service that queries the catalog, because the selection rule is
/// the product and is worth testing without a SQL Server behind it.
/// </summary>
public static class QueryStoreRegressionEvaluator
{
    /// <summary>
    /// The verdict for one query, or null when it is not a regression.
    ///
    /// The current plan is the one seen most recently. It is judged against the fastest other
    /// plan that has enough executions to serve as a baseline.
    ///
    /// Thresholds are configurable through <paramref name="thresholds"/>.
    /// </summary>
    public static QueryStoreRegressionCandidate? Evaluate(
        IReadOnlyList<QueryStorePlanStats> plans,
        double windowHours,
        QueryStoreRegressionThresholds thresholds)
    {
        // One plan has nothing to compare against, and a non-positive window has no hourly rate to
        // compute.
        if (plans == null || plans.Count < 2) return null;
        if (windowHours <= 0) return null;

        // The plan with the most recent execution is the one running now. Recency first, then
        // volume, so two plans with identical last_execution_time still resolve the same way
        // every run instead of flapping.
        var current = plans
            .OrderByDescending(p => p.LastSeenUtc)
            .ThenByDescending(p => p.Executions)
            .First();

        // Only the current plan's volume and speed gate here; the baseline has its own execution
        // floor below.
        if (current.Executions < thresholds.MinExecutions) return null;
        if (current.AvgDurationMs < thresholds.MinCurrentAvgDurationMs) return null;

        // An earlier plan with no executions cannot be a baseline: there is no average for it to be.
        var baseline = plans
            .Where(p => p.PlanId != current.PlanId)
            .Where(p => p.Executions >= thresholds.MinBaselineExecutions)
            .Where(p => p.AvgDurationMs > 0)
            .OrderBy(p => p.AvgDurationMs)
            .FirstOrDefault();

        if (baseline == null) return null;

        // Example: 300 ms now against a 100 ms baseline gives a factor of 3, which passes the
        // default of 2.
        var factor = current.AvgDurationMs / baseline.AvgDurationMs;
        if (factor < thresholds.MinRegressionFactor) return null;

        // A slow query that runs twice a day is not worth a DBA's attention; the same factor on
        // one that runs every few seconds is. Extra worker-seconds per wall-clock hour it costs.
        var impact = ImpactSecondsPerHour(current, baseline, windowHours);
        // Continuing the example, 200 extra ms over 600 executions in a 24 hour window is about 5
        // seconds per hour, which passes the default of 1.
        if (impact < thresholds.MinImpactSecondsPerHour) return null;

        return new QueryStoreRegressionCandidate
        {
            Current = current,
            Baseline = baseline,
            RegressionFactor = factor,
            EstimatedImpactSecondsPerHour = impact,
        };
    }

    /// <summary>
    /// Extra worker-seconds per wall-clock hour, spent by the current plan compared to the
    /// baseline.
    /// </summary>
    public static double ImpactSecondsPerHour(QueryStorePlanStats current, QueryStorePlanStats baseline, double windowHours)
    {
        // Returns 0 for an empty window or a current plan that is not slower, so callers never see
        // a negative cost.
        if (windowHours <= 0) return 0;
        var extraMsPerExec = current.AvgDurationMs - baseline.AvgDurationMs;
        if (extraMsPerExec <= 0) return 0;
        // Only the current plan's executions are counted, because that is the traffic paying the
        // extra cost. 50 ms extra times 7200 executions over 2 hours is 180 seconds per hour.
        return extraMsPerExec * current.Executions / windowHours / 1000.0;
    }

    /// <summary>
    /// Whether forcing the baseline is something the UI can offer. It cannot be offered when
    /// SQL Server already refused to force it, nor when the current plan is the baseline and is
    /// already forced — forcing what is forced does nothing.
    /// </summary>
    public static bool CanSuggestForcing(QueryStoreRegressionCandidate candidate)
    {
        // A recorded force failure on the baseline means SQL Server has already refused to force
        // it, so offering it again is pointless.
        if (!string.IsNullOrEmpty(candidate.Baseline.ForceFailureReason)) return false;
        if (candidate.Current.IsForced && candidate.Current.PlanId == candidate.Baseline.PlanId) return false;
        return true;
    }
}
