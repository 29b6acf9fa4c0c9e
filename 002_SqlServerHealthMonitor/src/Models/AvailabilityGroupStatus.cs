/*
 * Plain record of one availability-group database replica as sampled on a monitored server, tied
 * to that server by ServerId and to the sample by Timestamp; it holds no logic, keeps role, modes
 * and states as text, and stores queue sizes as whole kilobytes and the recovery estimate as
 * fractional seconds.
 */
namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One sample of one availability-group database replica on a monitored server.
/// </summary>
public class AvailabilityGroupStatus
{
    public long Id { get; set; }

    /// <summary>
    /// Id of the monitored server the replica was read on.
    /// </summary>
    public string ServerId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; }

    public string AgName { get; set; } = string.Empty;

    public string ReplicaName { get; set; } = string.Empty;

    public string DatabaseName { get; set; } = string.Empty;

    public string Role { get; set; } = string.Empty;

    public string AvailabilityMode { get; set; } = string.Empty;

    public string FailoverMode { get; set; } = string.Empty;

    public string SynchronizationState { get; set; } = string.Empty;

    public string ConnectionState { get; set; } = string.Empty;

    public bool IsLocal { get; set; }

    public bool IsFailoverReady { get; set; }

    public long LogSendQueueSizeKB { get; set; }

    public long RedoQueueSizeKB { get; set; }

    public double EstimatedRecoveryTimeSeconds { get; set; }
}
