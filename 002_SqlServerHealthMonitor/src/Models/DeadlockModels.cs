namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One deadlock read from the system_health session, parsed into its processes and resources,
/// with the graph JSON the Deadlocks page draws. Timestamp is the event's UTC time.
/// </summary>
public class DeadlockInfo
{
    public DateTime Timestamp { get; set; }
    public string DeadlockXml { get; set; } = string.Empty;
    public List<DeadlockProcess> Processes { get; set; } = new();
    public List<DeadlockResource> Resources { get; set; } = new();
    public string VictimProcessId { get; set; } = string.Empty;
    public int VictimSpid { get; set; }
    public int ProcessCount { get; set; }
    /// <summary>The processes' databases, comma-separated.</summary>
    public string DatabaseNames { get; set; } = string.Empty;
    public string GraphJson { get; set; } = string.Empty;
}

/// <summary>A process of a deadlock graph.</summary>
public class DeadlockProcess
{
    public string ProcessId { get; set; } = string.Empty;
    public int Spid { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string LoginName { get; set; } = string.Empty;
    public string WaitResource { get; set; } = string.Empty;
    /// <summary>Milliseconds.</summary>
    public long WaitTime { get; set; }
    public bool IsVictim { get; set; }
    public string QueryText { get; set; } = string.Empty;
}

/// <summary>A locked resource of a deadlock graph, with its (first) owner and waiter.</summary>
public class DeadlockResource
{
    /// <summary>The element name, e.g. keylock or pagelock.</summary>
    public string ResourceType { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string ObjectName { get; set; } = string.Empty;
    public string IndexName { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string OwnerProcessId { get; set; } = string.Empty;
    public string OwnerMode { get; set; } = string.Empty;
    public string WaiterProcessId { get; set; } = string.Empty;
    public string WaiterMode { get; set; } = string.Empty;
}
