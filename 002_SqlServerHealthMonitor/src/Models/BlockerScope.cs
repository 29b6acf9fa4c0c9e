/*
 * Whether a blocker's reach is one database or the whole instance.
 */
namespace SqlServerHealthMonitor.Models;

public enum BlockerScope
{
    Database,
    Instance
}
