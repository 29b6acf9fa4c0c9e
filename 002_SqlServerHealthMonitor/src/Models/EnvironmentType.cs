/*
 * The kind of environment a monitored server belongs to.
 */
namespace SqlServerHealthMonitor.Models;

public enum EnvironmentType
{
    Development,
    Testing,
    Staging,
    Production
}
