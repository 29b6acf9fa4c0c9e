namespace QueryAnalysis.Core.Models;

/// <summary>
/// A query parameter of a cached plan - the value that was sniffed when the plan
/// was compiled (CompiledValue).
/// </summary>
public class PlanParameter
{
    /// <summary>@-prefixed parameter name, e.g. "@customerId".</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Declared SQL data type, e.g. "nchar(10)" or "int".</summary>
    public string DataType { get; set; } = string.Empty;

    /// <summary>The value sniffed at compile time.</summary>
    public string? CompiledValue { get; set; }

    /// <summary>
    /// An empty sniffed value counts as no value, the same as null.
    /// </summary>
    public bool HasValue => !string.IsNullOrEmpty(CompiledValue);
}

/// <summary>
/// Query execution plan information.
/// </summary>
public class QueryExecutionPlan
{
    public string? ExecutionPlanXml { get; set; }
    public double EstimatedCost { get; set; }
    public double EstimatedRows { get; set; }
    public int DegreeOfParallelism { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// These lists must stay non-null: the Has* flags read Count, and TopCostlyOperators enumerates
    /// Operators, without null checks.
    /// </summary>
    public List<string> KeyOperations { get; set; } = [];
    public List<string> TableScans { get; set; } = [];
    public List<string> IndexSeeks { get; set; } = [];
    public List<string> MissingIndexes { get; set; } = [];

    /// <summary>
    /// Flat operator list - the shape the Operators tab expects.
    /// </summary>
    public List<PlanOperator> Operators { get; set; } = [];

    /// <summary>
    /// The operator tree (children nested under their parent) rather than the
    /// flat list.
    /// </summary>
    public List<PlanOperator> OperatorTree { get; set; } = [];

    public List<string> Warnings { get; set; } = [];
    public string QueryText { get; set; } = string.Empty;
    /// <summary>Compiled parameter values.</summary>
    public List<PlanParameter> Parameters { get; set; } = [];
    /// <summary>Per-statement resource/compile usage.</summary>
    public List<PlanStatement> Statements { get; set; } = [];
    /// <summary>
    /// The cost bands use inclusive upper bounds: 10 is Low, 10.01 is Medium, 100 is High and 100.5
    /// is Very High. NaN falls through to Very High.
    /// </summary>
    public string CostCategory =>
        EstimatedCost <= 10 ? "Low" :
        EstimatedCost <= 50 ? "Medium" :
        EstimatedCost <= 100 ? "High" : "Very High";

    /// <summary>Where the plan came from.</summary>
    public PlanSource Source { get; set; }

    /// <summary>
    /// An empty XML string counts as no plan, even if cost, operators or statements are filled in.
    /// </summary>
    public bool HasPlan => !string.IsNullOrEmpty(ExecutionPlanXml);
    /// <summary>
    /// This reflects only the Parameters list; it is true even when every parameter lacks a
    /// compiled value.
    /// </summary>
    public bool HasParameters => Parameters.Count > 0;
    /// <summary>True when any statement carries resource data.</summary>
    public bool HasStatementResources => Statements.Any(s => s.HasResources);
    /// <summary>True when any statement carries compile information.</summary>
    public bool HasCompileInfo => Statements.Any(s => s.HasCompileInfo);
    public bool HasTableScans => TableScans.Count > 0;
    public bool HasMissingIndexes => MissingIndexes.Count > 0;
    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>Top 5 costliest operators by estimated subtree cost.</summary>
    public List<PlanOperator> TopCostlyOperators =>
        Operators.OrderByDescending(o => o.EstimatedSubtreeCost).Take(5).ToList();
}
