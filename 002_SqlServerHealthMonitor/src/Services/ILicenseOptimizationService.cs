using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// SQL Server edition change-impact assessment per server and across the fleet.
/// </summary>
public interface ILicenseOptimizationService
{
    /// <summary>
    /// On-demand assessment for one server.
    /// </summary>
    Task<LicenseAssessment> RunAssessmentAsync(string serverId, CancellationToken ct = default);

    /// <summary>The server's most recent assessment, or <c>null</c> if none exists.</summary>
    Task<LicenseAssessment?> GetLatestAssessmentAsync(string serverId, CancellationToken ct = default);

    /// <summary>
    /// This is a fleet-wide roll-up, so it takes no server id, and per-server detail comes from the
    /// assessment methods.
    /// </summary>
    Task<LicenseFleetSummary> GetFleetSummaryAsync(CancellationToken ct = default);
}
