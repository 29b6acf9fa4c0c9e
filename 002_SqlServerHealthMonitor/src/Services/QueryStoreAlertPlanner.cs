using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// A regression that has been selected to raise an alert for, with its stable idempotency token.
/// </summary>
public sealed class QueryStoreAlertCandidate
{
    public QueryStoreRegression Regression { get; init; } = null!;
    public string Token { get; init; } = string.Empty;
}

/// <summary>
/// The switches that decide which regressions are worth an alert, and how many one detection
/// run may raise. Kept apart from QueryStoreSettings: "worth storing a dashboard row for" and
/// "worth interrupting someone" are different bars.
/// </summary>
public sealed class QueryStoreAlertThresholds
{
    /// <summary>
    /// Estimated additional worker-seconds per hour a regression has to cost before it alerts.
    /// The default sits well above the detection floor, which exists to keep the dashboard tidy
    /// rather than to page anyone. Lower it for a benchmark or load-test database where one slow
    /// query is the whole story.
    /// </summary>
    public double MinImpactSecondsPerHour { get; init; } = 10d;

    /// <summary>
    /// Ceiling per detection run, never below one. A regression storm still cannot
    /// turn one tick into hundreds of alerts, each of which would fan out to every channel.
    /// </summary>
    public int MaxAlertsPerRun { get; init; } = 5;
}

/// <summary>
/// Decides which Query Store regressions should raise an alert. Pure and synchronous — the
/// caller queries the regressions and hands the rows here.
/// </summary>
public static class QueryStoreAlertPlanner
{
    /// <summary>
    /// Stable token for a regression, so a condition that persists across runs alerts once. The
    /// (server, database, query, pair) tuple is the whole identity: the same query regressing
    /// onto more than one plan alerts separately, which is what a DBA needs to know.
    /// </summary>
    public static string BuildToken(QueryStoreRegression r) =>
        $"qs:{r.ServerId}:{r.DatabaseName}:{r.QueryId}:{r.CurrentPlanId}>{r.BaselinePlanId}";

    /// <summary>
    /// Regressions worth alerting for, worst first: costing at least
    /// <paramref name="thresholds"/>, not already raised, and capped.
    /// </summary>
    public static IReadOnlyList<QueryStoreAlertCandidate> SelectAlertable(
        IEnumerable<QueryStoreRegression> regressions,
        IReadOnlyCollection<string> alreadyRaisedTokens,
        QueryStoreAlertThresholds thresholds)
    {
        // A null list yields no candidates rather than throwing, so a failed query upstream raises
        // nothing.
        if (regressions == null)
            return Array.Empty<QueryStoreAlertCandidate>();

        // Ordinal comparison matches how BuildToken composes tokens; a null set of raised tokens
        // is treated as empty.
        var raised = new HashSet<string>(alreadyRaisedTokens ?? Array.Empty<string>(), StringComparer.Ordinal);

        // Threshold and dedupe run before ranking and the cap, so an already-raised regression
        // never takes a slot from a new one. With the default cap of 5 and eight new qualifying
        // rows, the five costliest are returned.
        return regressions
            .Where(r => r.EstimatedImpactSecondsPerHour >= thresholds.MinImpactSecondsPerHour)
            .Select(r => new QueryStoreAlertCandidate { Regression = r, Token = BuildToken(r) })
            .Where(c => !raised.Contains(c.Token))
            .OrderByDescending(c => c.Regression.EstimatedImpactSecondsPerHour)
            .Take(Math.Max(1, thresholds.MaxAlertsPerRun))
            .ToList();
    }

    /// <summary>
    /// How many qualifying, not-yet-raised regressions the per-run cap is about to drop — used to
    /// log that the cap bit, without making the caller rank the whole list.
    /// </summary>
    public static int CountSuppressedByCap(
        IEnumerable<QueryStoreRegression> regressions,
        IReadOnlyCollection<string> alreadyRaisedTokens,
        QueryStoreAlertThresholds thresholds)
    {
        if (regressions == null)
            return 0;

        var raised = new HashSet<string>(alreadyRaisedTokens ?? Array.Empty<string>(), StringComparer.Ordinal);
        // Must apply the same impact threshold and dedupe as SelectAlertable, or the logged count
        // disagrees with what was dropped.
        var eligible = regressions
            .Where(r => r.EstimatedImpactSecondsPerHour >= thresholds.MinImpactSecondsPerHour)
            .Count(r => !raised.Contains(BuildToken(r)));

        // Uses the same clamp of at least one as SelectAlertable. With eight eligible rows and a
        // cap of 5 this returns 3; fewer eligible rows than the cap give 0, never negative.
        return Math.Max(0, eligible - Math.Max(1, thresholds.MaxAlertsPerRun));
    }
}
