namespace QueryAnalysis.Core.Models;

/// <summary>
/// Output of an actual parse of the query's SQL text — separate from the
/// optimizer-plan analysis, which only sees a flattened, already-resolved
/// view of the plan. This is what lets the columns a query actually selects
/// be named from the SQL itself.
/// </summary>
public sealed class QueryShape
{
    /// <summary>
    /// Properties are init-only, so a shape is assembled in one object initializer; the lists
    /// themselves can still be added to afterwards.
    /// </summary>
    public bool ParseSucceeded { get; init; }
    public string? ParseError { get; init; }

    /// <summary>
    /// Root of the block tree — a set operation (UNION etc.), a subquery,
    /// a CTE wrapping another block, or a plain SELECT. Null when the
    /// statement had no query expression at all.
    /// </summary>
    public QueryBlock? Root { get; init; }

    /// <summary>
    /// Output columns with provenance, flattened across every block reachable
    /// from <see cref="Root"/>.
    /// </summary>
    public List<QueryOutputColumn> OutputColumns { get; init; } = new();

    /// <summary>True if any output column still comes from a raw
    /// <c>SELECT *</c>.</summary>
    public bool HasUnexpandedStar =>
        OutputColumns.Any(c => c.Origin == QueryColumnOrigin.Star);
}

/// <summary>
/// One node of the block tree under QueryShape.Root; Kind decides whether Name is a subquery alias,
/// a CTE name or a set-operator label.
/// </summary>
public sealed class QueryBlock
{
    public QueryBlockKind Kind { get; init; }

    /// <summary>Subquery alias / CTE name / set-operator label.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Empty rather than null for a block with no nested blocks.
    /// </summary>
    public List<QueryBlock> Children { get; init; } = new();
    public int StartLine { get; init; }

    /// <summary>Tables this block directly reads, for display/diagnostics.</summary>
    public List<string> Sources { get; init; } = new();
}

/// <summary>
/// One output column of a query block, and — where determinable — which
/// table/column each <see cref="Inputs"/> entry was read from, along with
/// what kind of expression produced it.
/// </summary>
public sealed class QueryOutputColumn
{
    public string Name { get; init; } = string.Empty;
    public int Ordinal { get; init; }

    /// <summary>
    /// A Star origin marks a column still coming from a raw SELECT *, which is what
    /// HasUnexpandedStar looks for.
    /// </summary>
    public QueryColumnOrigin Origin { get; init; }

    /// <summary>
    /// The table a simple column reference points at, if it could be resolved.
    /// </summary>
    public string? SourceTable { get; init; }
    /// <summary>
    /// Paired with SourceTable; null when the reference could not be resolved.
    /// </summary>
    public string? SourceColumn { get; init; }

    /// <summary>The FROM-clause alias/name this block used to reference the
    /// source this column was read from (e.g. "e" in "FROM Employees e").</summary>
    public string? SourceAlias { get; init; }

    /// <summary>Original expression text for
    /// <see cref="QueryColumnOrigin.Expression"/>.</summary>
    public string? Expression { get; init; }

    /// <summary>Classification of what <see cref="Expression"/> actually is.</summary>
    public QueryExpressionKind ExpressionKind { get; init; }

    /// <summary>Which tables/columns this output column was read from.</summary>
    public List<QueryColumnSource> Inputs { get; init; } = new();

    /// <summary>True when this is a reference straight off a derived
    /// table/subquery/CTE.</summary>
    public bool SourceIsDerived { get; init; }
}

/// <summary>
/// One table/column a query output column was read from.
/// </summary>
public sealed class QueryColumnSource
{
    /// <summary>
    /// Resolved defaults to false, so a source built without setting it is treated as a best-effort
    /// guess.
    /// </summary>
    public string? TableName { get; init; }
    public string? Alias { get; init; }
    public string ColumnName { get; init; } = string.Empty;

    /// <summary>Whether the source this was read from is a derived
    /// table/subquery/CTE rather than a base table.</summary>
    public bool IsDerived { get; init; }

    /// <summary>False when <see cref="TableName"/> is a best-effort guess
    /// rather than an exact alias/column resolution.</summary>
    public bool Resolved { get; init; }
}
