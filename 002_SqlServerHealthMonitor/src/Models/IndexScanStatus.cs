/*
 * Index scan run states and the four kinds of index scan, with explicit values.
 */
namespace SqlServerHealthMonitor.Models;

public enum IndexScanStatus
{
    Running = 0,
    Succeeded = 1,
    Failed = 2,
    Partial = 3
}

public enum IndexScanType
{
    Fragmented = 1,
    Unused = 2,
    Duplicate = 3,
    Missing = 4
}
