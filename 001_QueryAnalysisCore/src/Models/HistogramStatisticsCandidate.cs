namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// A statistics object whose histogram is a candidate for inspection.
    /// </summary>
    public class HistogramStatisticsCandidate
    {
        public int StatsId { get; set; }
        public string Name { get; set; } = string.Empty;
        public DateTime? LastUpdated { get; set; }
        /// <summary>
        /// Rows of 0 gives no meaningful sample ratio; LastUpdated is null when the update time is
        /// unknown.
        /// </summary>
        public long Rows { get; set; }
        public long RowsSampled { get; set; }
        public long ModificationCounter { get; set; }
    }
}
