using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// One metric compared between two analyses, with the same four-way direction as the index diff so
/// both surfaces read alike.
/// </summary>
public sealed class MetricDelta
{
    public string Key { get; init; } = string.Empty;
    public double? Before { get; init; }
    public double? After { get; init; }
    public ComparisonDirection Direction { get; init; }

    /// <summary>(after − before) / before × 100; negative is better. Null when either side has no measurement or before is 0.</summary>
    public double? PercentChange { get; init; }
}

/// <summary>
/// Two <see cref="QueryAnalysisResult"/> snapshots.
/// </summary>
public sealed class QueryComparison
{
    public List<MetricDelta> Metrics { get; init; } = [];
    /// <summary><c>SameQuery</c> — the two query texts match apart from whitespace and letter case.</summary>
    public bool SameQuery { get; init; }

    /// <summary>Null when either plan is missing or has no operators.</summary>
    public bool? PlanChanged { get; init; }

    /// <summary>Suggestions in <c>after</c> that did not exist in <c>before</c>.</summary>
    public List<string> NewSuggestions { get; init; } = [];

    /// <summary>Suggestions in <c>before</c> no longer applicable in <c>after</c>.</summary>
    public List<string> ResolvedSuggestions { get; init; } = [];

    /// <summary>
    /// Unchanged and Incomparable directions do not count here. A null PlanChanged, meaning the plans could not
    /// be compared, also counts as unchanged.
    /// </summary>
    public bool AnythingChanged => Metrics.Any(m => m.Direction is ComparisonDirection.Better or ComparisonDirection.Worse)
        || PlanChanged == true || NewSuggestions.Count > 0 || ResolvedSuggestions.Count > 0;
}

public static class QueryAnalysisComparer
{
    /// <summary>
    /// A real run has noise, so a move inside this band is reported as <c>Unchanged</c> rather than
    /// as an improvement nobody can act on.
    /// </summary>
    public const double NoiseBandPercent = 10.0;

    public static QueryComparison Compare(QueryAnalysisResult before, QueryAnalysisResult after)
    {
        if (before is null || after is null)
        {
            // A null snapshot yields an empty comparison with null PlanChanged, so AnythingChanged
            // is false.
            return new QueryComparison { SameQuery = false };
        }

        var metrics = new List<MetricDelta>
        {
            Delta("CompareDuration", before.QueryStatistics?.AvgDurationMs, after.QueryStatistics?.AvgDurationMs),
            Delta("CompareCpu", before.QueryStatistics?.AvgCpuTimeMs, after.QueryStatistics?.AvgCpuTimeMs),
            Delta("CompareLogicalReads", before.QueryStatistics?.AvgLogicalReads is { } br ? br : null, after.QueryStatistics?.AvgLogicalReads is { } ar ? ar : null),
            Delta("ComparePlanCost", before.ExecutionPlan?.EstimatedCost, after.ExecutionPlan?.EstimatedCost),
            // PerformanceScore is the one higher-is-better metric; stated explicitly.
            Delta("CompareScore", before.PerformanceScore, after.PerformanceScore, higherIsBetter: true),
        };

        var beforeKeys = SuggestionKeys(before);
        var afterKeys = SuggestionKeys(after);

        return new QueryComparison
        {
            Metrics = metrics,
            SameQuery = string.Equals(Normalize(before.QueryText), Normalize(after.QueryText), StringComparison.OrdinalIgnoreCase),
            PlanChanged = ComparePlans(before.ExecutionPlan, after.ExecutionPlan),
            NewSuggestions = afterKeys.Except(beforeKeys, StringComparer.Ordinal).OrderBy(k => k).ToList(),
            ResolvedSuggestions = beforeKeys.Except(afterKeys, StringComparer.Ordinal).OrderBy(k => k).ToList(),
        };
    }

    private static MetricDelta Delta(string key, double? before, double? after, bool higherIsBetter = false)
    {
        // A value of 0 or less counts as no measurement, so no percentage is ever taken against 0.
        var b = before is > 0 ? before : null;
        var a = after is > 0 ? after : null;

        // If only one side has a measurement, the direction is Incomparable whichever side is missing. If
        // neither side has one, it is Unchanged. PercentChange stays null in both cases.
        if (b is null || a is null)
        {
            return new MetricDelta
            {
                Key = key,
                Before = b,
                After = a,
                Direction = b is null && a is null ? ComparisonDirection.Unchanged : ComparisonDirection.Incomparable,
            };
        }

        // Worked example: before 200, after 150 gives (150 − 200) / 200 × 100 = −25, which is
        // outside the band and lower, so Better. Before 100, after 108 gives 8, which is inside
        // the band, so Unchanged.
        var change = (a.Value - b.Value) / b.Value * 100.0;
        var better = higherIsBetter ? a > b : a < b;

        return new MetricDelta
        {
            Key = key,
            Before = b,
            After = a,
            PercentChange = change,
            Direction = Math.Abs(change) < NoiseBandPercent
                ? ComparisonDirection.Unchanged
                : better ? ComparisonDirection.Better : ComparisonDirection.Worse,
        };
    }

    private static bool? ComparePlans(QueryExecutionPlan? before, QueryExecutionPlan? after)
    {
        if (before is null || after is null || before.Operators.Count == 0 || after.Operators.Count == 0)
        {
            return null;
        }
        // Both signatures are sorted by statement index and then node id, so the order of the
        // operator lists does not matter. A different physical operator, object or index name at
        // any node counts as a plan change, as does a different node count.
        return !Signature(before).SequenceEqual(Signature(after), StringComparer.Ordinal);
    }

    private static IEnumerable<string> Signature(QueryExecutionPlan plan) =>
        plan.Operators.OrderBy(op => op.StatementIndex).ThenBy(op => op.NodeId)
            .Select(op => $"{op.StatementIndex}:{op.NodeId}:{op.PhysicalOp}:{op.ObjectName}:{op.IndexName}");

    /// <summary>
    /// A suggestion with no Key falls back to its Title. Entries with neither are dropped.
    /// Duplicates collapse into one key, so a suggestion repeated in one snapshot is listed only
    /// once.
    /// </summary>
    private static HashSet<string> SuggestionKeys(QueryAnalysisResult result) =>
        result.OptimizationSuggestions
            .Select(s => string.IsNullOrEmpty(s.Key) ? s.Title : s.Key)
            .Where(k => !string.IsNullOrEmpty(k))
            .ToHashSet(StringComparer.Ordinal);

    private static string Normalize(string? sql) =>
        // Only used to decide SameQuery; literal-sensitive because different literals are a
        // different query even when the plan shape is identical.
        string.Join(' ', (sql ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
