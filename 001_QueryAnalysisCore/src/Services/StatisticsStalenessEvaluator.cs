/*
 * Classifies table statistics as never updated, stale, thinly sampled or current, and picks the
 * most severe verdict across several tables.
 */
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

public static class StatisticsStalenessEvaluator
{
    public const double ThinSampleRate = 0.05;
    public const long ThinSampleMinRows = 100_000;

    /// <summary>
    /// Takes the smaller of 500 plus 20% of rows and the square root of 1000 × rows. For 10,000
    /// rows that is min(2,500, 3,162) = 2,500; for 1,000,000 rows it is about 31,623. Zero or fewer
    /// rows give 0.
    /// </summary>
    public static double ChangeThreshold(long rows)
    {
        if (rows <= 0) return 0;
        var linear = 500.0 + rows * 0.2;
        var sqrt = Math.Sqrt(1000.0 * rows);
        return Math.Min(linear, sqrt);
    }

    /// <summary>
    /// Checks run in severity order, so a table that is both stale and thinly sampled reports
    /// Stale. Sampling is judged only at 100,000 rows or more, with a known rate under 0.05.
    /// </summary>
    public static StatisticsVerdict Evaluate(TableStatisticsInfo statistics)
    {
        if (statistics == null) return StatisticsVerdict.Current;
        if (statistics.NeverUpdated) return StatisticsVerdict.NeverUpdated;
        if (statistics.RowsInTable > 0 &&
            statistics.ModificationCounter >= ChangeThreshold(statistics.RowsInTable))
            return StatisticsVerdict.Stale;
        if (statistics.RowsInTable >= ThinSampleMinRows &&
            statistics.SampleRate is { } rate && rate < ThinSampleRate)
            return StatisticsVerdict.ThinlySampled;
        return StatisticsVerdict.Current;
    }

    /// <summary>
    /// Severity runs NeverUpdated, Stale, ThinlySampled, Current. Null or empty input yields
    /// Current, as does a null entry.
    /// </summary>
    public static StatisticsVerdict Worst(IEnumerable<TableStatisticsInfo> statistics)
    {
        if (statistics == null) return StatisticsVerdict.Current;
        var verdicts = statistics.Select(Evaluate).ToList();
        if (verdicts.Count == 0) return StatisticsVerdict.Current;
        if (verdicts.Contains(StatisticsVerdict.NeverUpdated)) return StatisticsVerdict.NeverUpdated;
        if (verdicts.Contains(StatisticsVerdict.Stale)) return StatisticsVerdict.Stale;
        if (verdicts.Contains(StatisticsVerdict.ThinlySampled)) return StatisticsVerdict.ThinlySampled;
        return StatisticsVerdict.Current;
    }
}
