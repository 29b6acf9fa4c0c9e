namespace QueryAnalysis.Core.Models;

/// <summary>
/// Query analysis result. Holds the analyzed query, its (optional) captured plan,
/// the derived statistics + recommendations, and the side lists.
/// </summary>
public class QueryAnalysisResult
{
    /// <summary>
    /// Null or empty here means "use the computed grade", so assigning either one restores
    /// PerformanceCategory.
    /// </summary>
    private string? _performanceCategoryDisplay;

    public DateTime AnalysisTimestamp { get; set; }

    /// <summary>
    /// The grade bands use inclusive lower bounds: 80 gives Excellent, 79.9 gives Good, and
    /// anything under 20 gives Critical. That includes negatives and NaN, because NaN fails every
    /// comparison.
    /// </summary>
    public double PerformanceScore { get; set; }
    public string QueryText { get; set; } = string.Empty;
    public string QueryHash { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public string OverallRecommendation { get; set; } = string.Empty;

    public QueryStatistics? QueryStatistics { get; set; }
    public QueryExecutionPlan? ExecutionPlan { get; set; }
    public List<MissingIndexSuggestion> MissingIndexSuggestions { get; set; } = [];
    public List<IndexRecommendation> IndexRecommendations { get; set; } = [];
    public List<QueryOptimizationSuggestion> OptimizationSuggestions { get; set; } = [];

    /// <summary>Table I/O rows backing the Table I/O tab.</summary>
    public List<TableIoStatistics> TableIo { get; set; } = [];
    /// <summary>Session wait entries - the Session Waits tab source.</summary>
    public List<SessionWait> Waits { get; set; } = [];

    /// <summary>Per-table statistics information - the Statistics tab's source.</summary>
    public List<TableStatisticsInfo> Statistics { get; set; } = [];

    /// <summary>Performance grade read off the already-computed
    /// PerformanceScore rather than recalculated.</summary>
    public string PerformanceCategory =>
        PerformanceScore >= 80 ? "Excellent" :
        PerformanceScore >= 60 ? "Good" :
        PerformanceScore >= 40 ? "Fair" :
        PerformanceScore >= 20 ? "Poor" : "Critical";

    /// <summary>The grade as displayed. Returns the label that was set, or
    /// <see cref="PerformanceCategory"/> when none (null or empty) was set.</summary>
    public string PerformanceCategoryDisplay
    {
        // The stored label wins even after PerformanceScore changes, so a label set earlier can
        // disagree with the current grade.
        get => !string.IsNullOrEmpty(_performanceCategoryDisplay)
            ? _performanceCategoryDisplay
            : PerformanceCategory;
        // Any string is accepted, including one that is not a grade; the badge class still follows
        // the score.
        set => _performanceCategoryDisplay = value;
    }

    /// <summary>Bootstrap background class for the performance badge. Graded on
    /// the real <see cref="PerformanceCategory"/> rather than the display
    /// label.</summary>
    public string PerformanceBadgeClass => PerformanceCategory switch
    {
        "Excellent" => "bg-success",
        "Good" => "bg-info",
        "Fair" => "bg-warning text-dark",
        "Poor" => "bg-danger",
        "Critical" => "bg-dark",
        _ => "bg-secondary",
    };
}
