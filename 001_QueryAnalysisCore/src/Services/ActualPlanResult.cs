using System.Security.Principal;
using Microsoft.Data.SqlClient;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>The outcome of capturing an actual execution plan.</summary>
public sealed class ActualPlanResult
{
    public string? PlanXml { get; init; }
    public long RowsReturned { get; init; }
    public long ElapsedMs { get; init; }
    /// <summary>
    /// Empty by default, so enumeration needs no null check.
    /// </summary>
    public IReadOnlyList<TableIoStatistics> TableIo { get; init; } = Array.Empty<TableIoStatistics>();
    public IReadOnlyList<SessionWait> Waits { get; init; } = Array.Empty<SessionWait>();

    /// <summary>Why a pipeline or DDL statement was not executed.</summary>
    public ExecutionVerdict? Refusal { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Success depends only on a captured plan; ErrorMessage and Refusal are not consulted.
    /// </summary>
    public bool Succeeded => PlanXml != null;
}
