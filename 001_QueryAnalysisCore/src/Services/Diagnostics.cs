using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// How a statistics object has to be refreshed for its histogram to be accurate again.
/// </summary>
public enum StatisticsVerdict
{
    /// <summary>Sampled often enough and still representative.</summary>
    Current,
    /// <summary>Too much has changed since it was last updated.</summary>
    Stale,
    /// <summary>Sampled too small a share of a large table to be reliable.</summary>
    ThinlySampled,
    /// <summary>Never updated, or the data backing it is no longer available.</summary>
    NeverUpdated
}

/// <summary>
/// Direction of a change between two compared values.
/// </summary>
public enum ComparisonDirection
{
    /// <summary>
    /// Zero is the default, so an uninitialized comparison reads as no change rather than better or
    /// worse.
    /// </summary>
    Unchanged = 0,
    Better,
    Worse,
    Incomparable
}

/// <summary>
/// Authentication method used by a connection.
/// </summary>
public enum ConnectionAuthentication
{
    /// <summary>
    /// Zero is the default, so a connection with no authentication set is treated as Windows.
    /// </summary>
    Windows = 0,
    SqlServer,
    EntraInteractive,
    EntraIntegrated,
    EntraDefault,
    Other
}

/// <summary>
/// Kind of difference found between two execution plans.
/// </summary>
public enum PlanChangeKind
{
    /// <summary>
    /// Values are distinct kinds of difference; CostChanged is separate from OperatorChanged so a
    /// cost-only shift can be reported on its own.
    /// </summary>
    Added = 0,
    Removed,
    OperatorChanged,
    CostChanged
}
