/*
 * Severity levels an alert can carry, from Low up to Warning.
 */
namespace SqlServerHealthMonitor.Models;

public enum AlertSeverity
{
    Low,
    Medium,
    High,
    Critical,
    Warning
}
