/*
 * Builds index reports from the list returned by GetAllIndexesAsync for one connection string: a
 * fragmentation filter, an unused-index filter, and a summary with a weighted health score. Each
 * public method fetches the list again, so calling several of them reads all indexes several
 * times.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Models.Extensions;
using SqlServerHealthMonitor.Services;

namespace SqlServerHealthMonitor.Services.Extensions;

public static class IndexMonitoringServiceExtensions
{
    /// <summary>
    /// Gets fragmented indexes
    /// </summary>
    public static async Task<List<IndexInfo>> GetFragmentedIndexesAsync(
        this IIndexMonitoringService service,
        string connectionString,
        double minFragmentation = 10.0)
    {
        var allIndexes = await service.GetAllIndexesAsync(connectionString);
        // The test is inclusive, so an index at exactly minFragmentation is returned.
        return allIndexes.Where(i => i.FragmentationPercent >= minFragmentation).ToList();
    }

    /// <summary>
    /// Gets unused indexes
    /// </summary>
    public static async Task<List<IndexInfo>> GetUnusedIndexesAsync(
        this IIndexMonitoringService service,
        string connectionString)
    {
        var allIndexes = await service.GetAllIndexesAsync(connectionString);
        return allIndexes.Where(i => i.IsUnused()).ToList();
    }

    /// <summary>
    /// Gets overall index health summary
    /// </summary>
    public static async Task<IndexHealthSummary> GetIndexHealthSummaryAsync(
        this IIndexMonitoringService service,
        string connectionString)
    {
        var indexes = await service.GetAllIndexesAsync(connectionString);

        // The summary uses a fixed threshold of 10, so an index at exactly 10 percent counts as
        // fragmented and not healthy. The average is guarded because Average throws on an empty
        // sequence. The top-five lists are sorted in descending order, and ties keep their input
        // order. The unused list is capped at ten. MostUpdated leaves out indexes whose UsageStats
        // is null.
        return new IndexHealthSummary
        {
            TotalIndexes = indexes.Count,
            HealthyIndexes = indexes.Count(i => i.FragmentationPercent < 10),
            FragmentedIndexes = indexes.Count(i => i.FragmentationPercent >= 10),
            UnusedIndexes = indexes.Count(i => i.IsUnused()),
            DisabledIndexes = indexes.Count(i => i.IsDisabled),
            TotalIndexSizeMB = indexes.Sum(i => i.IndexSizeMB),
            AvgFragmentation = indexes.Any() ? indexes.Average(i => i.FragmentationPercent) : 0,
            RecommendationsCount = indexes.Sum(i => i.Recommendations.Count),
            OverallHealthScore = CalculateHealthScore(indexes),
            MostFragmented = indexes.OrderByDescending(i => i.FragmentationPercent).Take(5).ToList(),
            LargestIndexes = indexes.OrderByDescending(i => i.IndexSizeMB).Take(5).ToList(),
            Unused_Indexes = indexes.Where(i => i.IsUnused()).Take(10).ToList(),
            MostUpdated = indexes.Where(i => i.UsageStats is not null)
                .OrderByDescending(i => i.UsageStats!.UserUpdates)
                .Take(5).ToList()
        };
    }

    /// <summary>
    /// Calculates overall index health score (0-100)
    /// </summary>
    private static double CalculateHealthScore(List<IndexInfo> indexes)
    {
        // An empty list scores a perfect 100, and this return also prevents division by zero
        // below.
        if (!indexes.Any()) return 100;

        var fragmentationScore = (double)indexes.Count(i => i.FragmentationPercent >= 10) / indexes.Count;
        var unusedScore = (double)indexes.Count(i => i.IsUnused()) / indexes.Count;
        var disabledScore = (double)indexes.Count(i => i.IsDisabled) / indexes.Count;

        // Each ratio lies between 0 and 1, and one index can add to several penalties. For
        // example, 10 indexes with 2 fragmented and 1 unused give 100 − 0.2×40 − 0.1×30 = 89.
        var healthScore = 100 - (fragmentationScore * 40) - (unusedScore * 30) - (disabledScore * 30);
        // Clamps the result to the range 0 to 100.
        return System.Math.Max(0, System.Math.Min(100, healthScore));
    }
}
