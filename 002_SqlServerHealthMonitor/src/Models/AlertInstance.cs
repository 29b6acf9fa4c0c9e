namespace SqlServerHealthMonitor.Models;

/// <summary>
/// One firing of an <see cref="AlertRule"/> on one server. An alert is open while
/// <see cref="IsActive"/> is true; resolving it clears the flag and stamps <see cref="ResolvedAt"/>.
/// </summary>
public class AlertInstance
{
    public int Id { get; set; }

    public int AlertRuleId { get; set; }

    public AlertRule AlertRule { get; set; } = null!;

    public string ServerId { get; set; } = string.Empty;

    public double ActualValue { get; set; }

    public DateTime TriggeredAt { get; set; }

    public DateTime? AcknowledgedAt { get; set; }

    public string? AcknowledgedBy { get; set; }

    public DateTime? ResolvedAt { get; set; }

    public bool IsActive { get; set; }

    /// <summary>JSON with the context of the breach (level, counts, sample text, ...).</summary>
    public string AdditionalData { get; set; } = string.Empty;

    /// <summary>
    /// Good samples seen in a row while the alert is open; the alert resolves once this reaches
    /// the rule's <see cref="AlertRule.ResolveConsecutiveSamples"/>.
    /// </summary>
    public int ConsecutiveGoodSamples { get; set; }
}
