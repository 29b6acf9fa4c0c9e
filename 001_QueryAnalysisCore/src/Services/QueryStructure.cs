namespace QueryAnalysis.Core.Services;

/// <summary>
/// A column reference found in a query. When the qualifier was a known alias, the table name
/// holds the base table it resolves to.
/// </summary>
public class QueryColumnRef
{
    /// <summary>
    /// Empty when the column was written without a qualifier; holds the qualifier text itself when
    /// it matched no known alias or table.
    /// </summary>
    public string TableName { get; init; } = string.Empty;
    public string ColumnName { get; init; } = string.Empty;
}

/// <summary>A table referenced by a query, with its schema and database when they were written.</summary>
public class QueryTableRef
{
    /// <summary>
    /// Null rather than empty when the name was not written, so callers can test for null alone.
    /// </summary>
    public string? SchemaName { get; init; }
    public string? DatabaseName { get; init; }
    public string TableName { get; init; } = string.Empty;
}

/// <summary>The structural elements extracted from one parsed query.</summary>
public class QueryStructure
{
    public bool ParseSucceeded { get; init; }
    public string? ParseError { get; init; }
    /// <summary>
    /// Every list is empty, never null, when parsing fails.
    /// </summary>
    public List<QueryTableRef> Tables { get; init; } = new();
    public List<QueryColumnRef> WhereColumns { get; init; } = new();
    public List<QueryColumnRef> JoinColumns { get; init; } = new();
    public List<QueryColumnRef> SelectColumns { get; init; } = new();
    public List<QueryColumnRef> OrderByColumns { get; init; } = new();
    public List<QueryColumnRef> GroupByColumns { get; init; } = new();
}
