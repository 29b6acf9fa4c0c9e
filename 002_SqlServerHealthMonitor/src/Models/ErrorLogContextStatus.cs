/*
 * Whether error-log context was captured, rotated away, unavailable or irrelevant.
 */
namespace SqlServerHealthMonitor.Models;

public enum ErrorLogContextStatus
{
    NotApplicable,
    Captured,
    Rotated,
    Unavailable
}
