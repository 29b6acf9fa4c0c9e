namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// One step of a histogram.
    /// </summary>
    public class HistogramStep
    {
        public int StepNumber { get; set; }
        public bool IsNullStep { get; set; }
        public double RangeRows { get; set; }
        public double EqualRows { get; set; }
        public double DistinctRangeRows { get; set; }
        public double AverageRangeRows { get; set; }
        public int? Comparison { get; set; }
        public int? SecondComparison { get; set; }
        public string RangeHighKey { get; set; } = string.Empty;
        public bool InRange { get; set; }
        public bool IsMatch { get; set; }
    }

    /// <summary>
    /// The column equality/bound filter a histogram is being asked about — either an
    /// equality predicate, or one or both bounds of a range predicate kept together
    /// as one item.
    /// </summary>
    public class HistogramQuery
    {
        /// <summary>
        /// At least one of the three must be set: Display dereferences whichever side it picks and
        /// throws when all are null.
        /// </summary>
        public PlanPredicateValue? Equality { get; init; }
        public PlanPredicateValue? Lower { get; init; }
        public PlanPredicateValue? Upper { get; init; }

        /// <summary>The column this query is about, whichever side carries it.</summary>
        public PlanPredicateValue? Column => Equality ?? Lower ?? Upper;
        /// <summary>
        /// Equality takes precedence, so if bounds are also set, Display ignores them.
        /// </summary>
        public bool IsEquality => Equality != null;
        /// <summary>
        /// With only one bound set, Display shows just that bound.
        /// </summary>
        public bool IsBetween => Lower != null && Upper != null;

        /// <summary>e.g. "EnterpriseType >= 2" or, for a between/bounded
        /// predicate, "CreationDate > '2026-01-01' AND CreationDate <= '2026-02-01'".</summary>
        public string Display => IsEquality
            ? Equality!.Display
            : IsBetween
                ? Lower!.Display + " AND " + Upper!.Display
                : (Lower ?? Upper)!.Display;
    }

    /// <summary>
    /// Row range estimated from a histogram for a range predicate.
    /// </summary>
    public class HistogramRangeEstimate
    {
        public bool Comparable { get; init; }
        /// <summary>
        /// A range rather than a point, because a bound inside a step leaves how many of that
        /// step's rows qualify uncertain.
        /// </summary>
        public double MinRows { get; init; }
        public double MaxRows { get; init; }
        public bool LowerBoundAboveHistogram { get; set; }
        public bool UpperBoundBelowHistogram { get; set; }
    }

    /// <summary>
    /// Compares a column predicate's value from the plan against the
    /// histogram of a matching statistics object.
    /// </summary>
    public class HistogramResult
    {
        public string Database { get; set; } = string.Empty;
        public string Schema { get; set; } = string.Empty;
        public string Table { get; set; } = string.Empty;
        public string Column { get; set; } = string.Empty;

        /// <summary>
        /// The literal or resolved parameter value the query actually filtered on.
        /// </summary>
        public string ValueText { get; set; } = string.Empty;
        public string StatisticsName { get; set; } = string.Empty;
        public bool UsedByOptimizer { get; set; }

        /// <summary>When this object's statistics were last updated.</summary>
        public DateTime? LastUpdated { get; set; }

        public long Rows { get; set; }
        /// <summary>
        /// SamplePercent: 25,000 sampled of 1,000,000 rows gives 2.5; Rows of 0 yields null instead
        /// of dividing by zero.
        /// </summary>
        public long RowsSampled { get; set; }
        public long ModificationCounter { get; set; }

        /// <summary>The histogram step the value falls into, if any.</summary>
        public HistogramStep? Step { get; set; }

        /// <summary>Rows the histogram attributes to the value.</summary>
        public double? HistogramRows { get; set; }

        /// <summary>RowsSampled expressed as a percentage of Rows.</summary>
        public double? SamplePercent => Rows > 0 ? (double)RowsSampled * 100 / Rows : null;
        /// <summary>
        /// Defaults to NotComparable, so a result that never reached a comparison reads that way;
        /// Error then says why.
        /// </summary>
        public HistogramValuePosition Position { get; set; } = HistogramValuePosition.NotComparable;

        /// <summary>
        /// The problem found with this histogram, if any.
        /// </summary>
        public HistogramProblem? Problem { get; set; }

        /// <summary>
        /// Non-empty when the histogram could not be read or the value could not be
        /// compared.
        /// </summary>
        public string? Error { get; set; }

        /// <summary>
        /// The whole histogram, whereas Step holds only the one the value fell into.
        /// </summary>
        public List<HistogramStep> Steps { get; set; } = new();
    }
}
