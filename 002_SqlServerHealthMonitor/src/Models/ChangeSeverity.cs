/*
 * Severity of a recorded change, ordered from Info to Critical.
 */
namespace SqlServerHealthMonitor.Models;

public enum ChangeSeverity
{
    Info,
    Notable,
    Critical
}
