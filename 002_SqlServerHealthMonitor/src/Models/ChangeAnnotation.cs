namespace SqlServerHealthMonitor.Models;

/// <summary>
/// A change shown as a marker on a time-series chart (not stored).
/// </summary>
public class ChangeAnnotation
{
    public DateTime OccurredAt { get; set; }
    public ChangeCategory Category { get; set; }
    public ChangeSeverity Severity { get; set; }
    public string? DatabaseName { get; set; }
    public string ObjectName { get; set; } = string.Empty;
    public string ChangeType { get; set; } = string.Empty;
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
}
