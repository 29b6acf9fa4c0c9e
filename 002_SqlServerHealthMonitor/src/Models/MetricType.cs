/*
 * Kinds of metric the monitor records and alerts on.
 */
namespace SqlServerHealthMonitor.Models;

/// <summary>
/// Values are pinned explicitly, so reordering members does not change the integer each name maps
/// to; 12 and 16 are not used.
/// </summary>
public enum MetricType
{
    CpuUsage = 0,
    MemoryUsage = 1,
    ActiveConnections = 2,
    BlockedProcesses = 3,
    DiskUsage = 4,
    QueryDuration = 5,
    WaitTime = 6,
    TempDbUsage = 7,
    DiskLatency = 8,
    PageLifeExpectancy = 9,
    LogSendQueue = 10,
    RedoQueue = 11,
    DiskFreePercent = 13,
    DeadlocksLast24h = 14,
    IndexFragmentation = 15,
    ServerUnreachable = 17,
    ErrorLogEvent = 18,
    BackupRpo = 19,
    LoginAnomaly = 20,
    QueryPlanRegression = 21,
    OsCpuUsage = 22,
    OsMemoryUsedPercent = 23,
    OsVolumeFreePercent = 24
}
