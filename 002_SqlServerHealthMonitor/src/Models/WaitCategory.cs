/*
 * Broad groups that wait statistics are sorted into.
 */
namespace SqlServerHealthMonitor.Models;

public enum WaitCategory
{
    IO,
    Cpu,
    Locks,
    Network,
    Memory,
    Parallelism,
    Latches,
    Other
}
