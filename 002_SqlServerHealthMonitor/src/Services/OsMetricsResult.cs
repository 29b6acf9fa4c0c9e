using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>What one WMI collection gave: a snapshot, or the reason there is none.</summary>
public class OsMetricsResult
{
    public bool Available { get; set; }

    public OsMetricSnapshot? Snapshot { get; set; }

    public string? UnavailableReason { get; set; }

    public static OsMetricsResult Unavailable(string reason) => new() { Available = false, UnavailableReason = reason };
}
