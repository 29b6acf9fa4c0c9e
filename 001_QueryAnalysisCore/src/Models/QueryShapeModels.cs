namespace QueryAnalysis.Core.Models;

/// <summary>
/// Why a histogram-based estimate could not be computed for a value. <see cref="None"/> means a step
/// covered the value and the estimate is valid.
/// </summary>
public enum HistogramProblem
{
    /// <summary>
    /// Zero is the default, so a freshly created result claims a valid estimate until a problem is
    /// set.
    /// </summary>
    None = 0,
    ColumnNotFound,
    TypeNotSupported,
    NoStatistics,
    HistogramUnavailable
}

/// <summary>
/// Where a compiled value falls on a statistics histogram.
/// </summary>
public enum HistogramValuePosition
{
    /// <summary>Exactly on a step's RANGE_HI_KEY.</summary>
    OnStep,
    /// <summary>Strictly between two step boundaries (inside a step's range).</summary>
    InsideStep,
    /// <summary>Greater than the last step (above RANGE_HI_KEY of the final step).</summary>
    AboveLastStep,
    /// <summary>Less than the first step's RANGE_HI_KEY.</summary>
    BelowFirstStep,
    /// <summary>Not comparable (e.g., string type).</summary>
    NotComparable
}

/// <summary>
/// Why no value was available to look up on a histogram.
/// </summary>
public enum HistogramMissingValue
{
    /// <summary>
    /// Zero is the default, meaning a value was available; the other members each explain why a
    /// lookup could not run.
    /// </summary>
    None = 0,
    LocalVariable,
    NoCompiledValue,
    NotALiteral
}

/// <summary>
/// Where an execution plan came from.
/// </summary>
public enum PlanSource
{
    /// <summary>
    /// Zero is the default, so a plan with no recorded source counts as estimated.
    /// </summary>
    Estimated = 0,
    Cache,
    Imported
}

/// <summary>
/// Kind of query block within a statement.
/// </summary>
public enum QueryBlockKind
{
    Statement = 0,
    Cte,
    DerivedTable,
    Subquery,
    SetOperationPart
}

/// <summary>
/// What an output column of a query block is derived from.
/// </summary>
public enum QueryColumnOrigin
{
    /// <summary>
    /// Zero is the default, so an output column is assumed to come straight from a column until
    /// marked otherwise.
    /// </summary>
    Column = 0,
    Expression,
    Star,
    Unresolved
}

/// <summary>
/// Kind of expression behind a computed column.
/// </summary>
public enum QueryExpressionKind
{
    /// <summary>
    /// None is zero and default; it applies to columns that are not computed from an expression.
    /// </summary>
    None = 0,
    Aggregate,
    WindowFunction,
    Case,
    Function,
    Conversion,
    Arithmetic,
    Subquery,
    Constant,
    Other
}
