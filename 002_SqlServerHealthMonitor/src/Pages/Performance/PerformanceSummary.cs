/*
 * Plain holder for query performance counts, an average duration and a score, with no logic or
 * validation of its own.
 */
namespace SqlServerHealthMonitor.Pages.Performance
{
    public class PerformanceSummary
    {
        public int TotalSlowQueries { get; set; }
        public int HighCpuQueries { get; set; }
        public int HighIoQueries { get; set; }
        public int RecentQueries { get; set; }
        public double AverageQueryDuration { get; set; }
        public int PerformanceScore { get; set; }
    }
}
