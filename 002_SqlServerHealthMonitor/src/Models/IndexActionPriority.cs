/*
 * Priority of an index action; Low to High map to 1 to 3.
 */
namespace SqlServerHealthMonitor.Models;

public enum IndexActionPriority
{
    Low = 1,
    Medium = 2,
    High = 3
}
