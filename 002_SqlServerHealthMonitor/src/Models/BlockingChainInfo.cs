namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One live blocking chain: the head blocker (a session that blocks others and is not blocked
/// itself) and every session waiting behind it, directly or through another blocked session.
/// </summary>
public class BlockingChainInfo
{
    public int HeadBlockerSpid { get; set; }
    public string HeadBlockerLoginName { get; set; } = string.Empty;
    public string HeadBlockerHostName { get; set; } = string.Empty;
    public string HeadBlockerDatabaseName { get; set; } = string.Empty;
    public string HeadBlockerQueryText { get; set; } = string.Empty;
    /// <summary>The blocked sessions' waiting tasks, longest wait first.</summary>
    public List<WaitingTaskInfo> BlockedSessions { get; set; } = new();
    public int BlockedSessionCount => BlockedSessions.Count;
    /// <summary>The longest wait in the chain, and its wait type.</summary>
    public double MaxWaitTimeSeconds { get; set; }
    public string WaitType { get; set; } = string.Empty;
}
