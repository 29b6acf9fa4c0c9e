/*
 * Health states a monitored server can be shown in.
 */
namespace SqlServerHealthMonitor.Models;

public enum ServerStatus
{
    Online,
    Warning,
    Critical,
    Offline
}
