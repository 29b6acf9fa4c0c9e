using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Ranks index findings so the operator sees first what wastes space or hurts writes.
/// Scores use one consistent unit, <b>megabytes</b>. A fragmented 2 GB index and an
/// unused 1 MB one are then comparable, and "HIGH" no longer stands for two unrelated
/// things on two pages.
///
/// Missing indexes are the exception. For them the score is the impact score from the
/// missing-index DMV, and the MB thresholds do not apply.
///
/// Pure functions only, so the scoring is testable without a database.
/// </summary>
public static class IndexImpactScorer
{
    /// <summary>
    /// On an index of fewer pages than this, fragmentation is an allocation-order issue
    /// rather than a performance one. Such findings are deprioritized rather than hidden,
    /// so the operator still knows they exist.
    /// </summary>
    public const long SmallIndexPageThreshold = 1000;

    /// <summary>Multiplier applied to a deprioritized finding.</summary>
    private const double DeprioritizeFactor = 0.1;

    /// <summary>
    /// Within this window, a zero seek count may only mean that nobody has queried the
    /// index yet. A just-created index looks exactly like that.
    /// </summary>
    public const int MinUsageObservationDays = 7;

    public const double HighPriorityMb = 1024;      // 1 GB
    public const double MediumPriorityMb = 100;
    public const double HighPriorityMissingScore = 100_000;
    public const double MediumPriorityMissingScore = 10_000;

    /// <summary>
    /// Megabytes of the index that a rebuild rewrites, weighted by fragmentation. The score
    /// is discounted when nothing reads the index, because rebuilding a cold table only
    /// tidies allocation order. It is also discounted for small indexes.
    /// </summary>
    public static double ScoreFragmented(long? pageCount, double? fragmentationPercent, long reads)
    {
        var pages = pageCount ?? 0;
        var fragmentation = fragmentationPercent ?? 0;

        // A null or non-positive page count or fragmentation scores 0, which ranks Low.
        if (pages <= 0 || fragmentation <= 0)
            return 0;

        // Pages are 8 KB each, so pages × 8 / 1024 gives MB and fragmentation / 100 gives a
        // fraction. Example: 131 072 pages at 50 % gives 1024 × 0.5 = 512.
        var score = (pages * 8.0 / 1024) * (fragmentation / 100);

        // The two discounts stack. A small index that nothing reads ends at 0.01 of its base
        // score.
        if (reads <= 0)
            score *= DeprioritizeFactor;

        if (pages < SmallIndexPageThreshold)
            score *= DeprioritizeFactor;

        return score;
    }

    /// <summary>
    /// Megabytes an unused index could give back, weighted up by the write load it adds
    /// for nothing in return. An index nobody seeks still has to be maintained on every
    /// write. The weight is 1 + log10(1 + updates).
    /// </summary>
    public static double ScoreUnused(double? indexSizeMb, long userUpdates)
    {
        var size = indexSizeMb ?? 0;
        if (size <= 0)
            return 0;

        // Negative update counts are clamped so the log stays defined. Example: 1 000 updates
        // gives 1 + log10(1001) ≈ 4, so a 50 MB index scores about 200 and ranks Medium.
        var writeWeight = 1.0 + Math.Log10(1 + Math.Max(0, userUpdates));
        return size * writeWeight;
    }

    /// <summary>One copy of the redundant pair — either one of the two, once dropped, is no longer redundant.</summary>
    public static double ScoreDuplicate(double? indexSizeMb) => Math.Max(0, indexSizeMb ?? 0);

    /// <summary>
    /// Whether the DMVs have been counting long enough for a zero seek tally to mean
    /// something. Counters reset when the instance restarts. Before enough time has passed,
    /// "never used" cannot be told apart from "nobody has tried to use it yet".
    /// </summary>
    public static bool UsageStatsAreTrustworthy(DateTime? usageStatsSince, DateTime nowUtc)
        => !usageStatsSince.HasValue
            || (nowUtc - usageStatsSince.Value).TotalDays >= MinUsageObservationDays;

    /// <summary>
    /// Ranking of a missing index from the missing-index DMV: average cost × estimated
    /// impact × the number of seeks and scans that would have used it. The result is not
    /// in megabytes, so it is ranked against its own thresholds and not the shared MB ones.
    /// </summary>
    public static double ScoreMissing(double avgTotalUserCost, double avgUserImpact, long userSeeks, long userScans)
        => Math.Max(0, avgTotalUserCost) * Math.Max(0, avgUserImpact) * Math.Max(0, userSeeks + userScans);

    public static double Score(IndexScanType scanType, IndexScanIndexResult row)
        => scanType switch
        {
            IndexScanType.Fragmented => ScoreFragmented(
                row.PageCount,
                row.FragmentationPercent,
                (row.UserSeeks ?? 0) + (row.UserScans ?? 0) + (row.UserLookups ?? 0)),
            IndexScanType.Unused => ScoreUnused(row.IndexSizeMB, row.UserUpdates ?? 0),
            IndexScanType.Duplicate => ScoreDuplicate(row.IndexSizeMB),
            IndexScanType.Missing => row.ImpactScore ?? 0,
            _ => 0
        };

    public static IndexActionPriority Prioritize(IndexScanType scanType, double score)
    {
        if (scanType == IndexScanType.Missing)
        {
            return score >= HighPriorityMissingScore
                ? IndexActionPriority.High
                : score >= MediumPriorityMissingScore
                    ? IndexActionPriority.Medium
                    : IndexActionPriority.Low;
        }

        // Every type except Missing shares the MB thresholds: 1024 and up is High, 100 up to 1024
        // is Medium, below 100 is Low.
        return score >= HighPriorityMb
            ? IndexActionPriority.High
            : score >= MediumPriorityMb
                ? IndexActionPriority.Medium
                : IndexActionPriority.Low;
    }

    /// <summary>
    /// The remediation that fixes a finding of this type. A fragmented index is rebuilt
    /// above 30 % fragmentation and reorganized above 10 %. Below that, only its statistics
    /// are updated.
    /// </summary>
    public static IndexAction RecommendedAction(IndexScanType scanType, double? fragmentationPercent)
        => scanType switch
        {
            IndexScanType.Unused or IndexScanType.Duplicate => IndexAction.Drop,
            IndexScanType.Missing => IndexAction.Create,
            IndexScanType.Fragmented => (fragmentationPercent ?? 0) switch
            {
                > 30 => IndexAction.Rebuild,
                > 10 => IndexAction.Reorganize,
                _ => IndexAction.UpdateStatistics
            },
            _ => IndexAction.None
        };
}
