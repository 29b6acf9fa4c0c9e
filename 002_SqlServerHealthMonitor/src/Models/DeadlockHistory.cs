/*
 * Stored form of one deadlock on a monitored server: raw XML and graph JSON, victim session id,
 * process count, and databases and wait resources flattened to text.
 */
namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One deadlock captured on a monitored server.
/// </summary>
public class DeadlockHistory
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; }

    public string DeadlockXml { get; set; } = string.Empty;

    public string DeadlockGraphJson { get; set; } = string.Empty;

    public int VictimSpid { get; set; }

    public int ProcessCount { get; set; }

    public string DatabaseNames { get; set; } = string.Empty;

    public string WaitResources { get; set; } = string.Empty;
}
