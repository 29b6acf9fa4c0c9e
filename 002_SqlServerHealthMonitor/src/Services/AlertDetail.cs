using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SqlServerHealthMonitor.Services;

// Lines of the alert's server context plus a headline naming the specific problem, and a
// subject suffix as an always-available fallback.
public sealed class AlertDetail
{
    public string Headline { get; init; } = string.Empty;
    public List<(string Label, string Value)> Lines { get; init; } = new();
    /// <summary>
    /// Defaults to an empty string so it can be appended to the subject without a null check.
    /// </summary>
    public string SubjectSuffix { get; init; } = string.Empty;
    /// <summary>
    /// Starts as true, so an alert counts as having a meaningful threshold unless set otherwise.
    /// </summary>
    public bool HasMeaningfulThreshold { get; init; } = true;
    public string Footnote { get; init; } = string.Empty;
}
