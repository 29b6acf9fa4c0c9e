/*
 * Stores a blocking chain with the same fields as BlockingChainInfo, plus the server and the time
 * it was seen; the list of blocked sessions becomes a count and one string of session ids.
 */
namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One blocking chain observed on a monitored server.
/// </summary>
public class BlockingHistory
{
    public long Id { get; set; }

    public string ServerId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; }

    public int HeadBlockerSpid { get; set; }

    public string HeadBlockerLoginName { get; set; } = string.Empty;

    public string HeadBlockerHostName { get; set; } = string.Empty;

    public string HeadBlockerDatabaseName { get; set; } = string.Empty;

    public string HeadBlockerQueryText { get; set; } = string.Empty;

    /// <summary>
    /// A stored number, not computed from BlockedSpids as BlockingChainInfo computes its count.
    /// </summary>
    public int BlockedSessionCount { get; set; }

    /// <summary>Blocked session ids as one string.</summary>
    public string BlockedSpids { get; set; } = string.Empty;

    /// <summary>
    /// In seconds, as in BlockingChainInfo: the longest wait in the chain.
    /// </summary>
    public double MaxWaitTimeSeconds { get; set; }

    public string WaitType { get; set; } = string.Empty;
}
