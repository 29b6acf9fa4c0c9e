/*
 * Kinds of tracked server change; each has an explicit integer value.
 */
namespace SqlServerHealthMonitor.Models;

public enum ChangeCategory
{
    SchemaObject = 1,
    ServerConfiguration = 2,
    DatabaseOption = 3,
    TraceFlag = 4,
    SecurityPrincipal = 5,
    DatabaseLifecycle = 6
}
