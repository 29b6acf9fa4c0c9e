namespace SqlServerHealthMonitor.Models;

/// <summary>
/// A maintenance window: no alert notification for the matching server and rule between
/// <see cref="StartsAtUtc"/> (inclusive) and <see cref="EndsAtUtc"/> (exclusive). A null
/// <see cref="ServerId"/> or <see cref="AlertRuleId"/> matches every server or rule.
/// </summary>
public class AlertSilence
{
    public int Id { get; set; }

    /// <summary>Null = every server.</summary>
    public string? ServerId { get; set; }

    /// <summary>Null = every rule.</summary>
    public int? AlertRuleId { get; set; }

    public string Reason { get; set; } = string.Empty;

    public DateTime StartsAtUtc { get; set; }

    public DateTime EndsAtUtc { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public string CreatedBy { get; set; } = string.Empty;
}
