namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Minimal PagerDuty delivery surface: trigger and resolve an incident.
/// </summary>
public interface IPagerDutySender
{
    /// <summary>Activates a PagerDuty incident. A repeat activate with the same
    /// <paramref name="dedupKey"/> de-duplicates onto one incident.</summary>
    Task<PagerDutyResult> TriggerAsync(string summary, PagerDutySeverity severity, string source,
        string? dedupKey = null, IDictionary<string, object?>? customDetails = null,
        CancellationToken ct = default);

    /// <summary>Resolves a previously-triggered incident by its <paramref name="dedupKey"/>.</summary>
    Task<PagerDutyResult> ResolveAsync(string dedupKey, CancellationToken ct = default);
}
