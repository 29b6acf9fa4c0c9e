/*
 * Immutable record of one plan warning: a Kind string plus optional details, such as the column,
 * spill level or memory sizes, left null when absent.
 */
namespace QueryAnalysis.Core.Models;

public sealed class PlanWarning
{
    public string Kind { get; init; } = string.Empty;

    public string? Column { get; init; }
    public string? ConvertIssue { get; init; }
    public string? Expression { get; init; }
    public int? SpillLevel { get; init; }
    public long? SpilledThreadCount { get; init; }

    public long? GrantedMemoryKb { get; init; }
    public long? UsedMemoryKb { get; init; }
}
