namespace SqlServerHealthMonitor.Models;

/// <summary>
/// An Enterprise feature found in use by a <see cref="LicenseAssessment"/>, instance-wide or in one
/// database, and whether it keeps the instance from moving to Standard Edition.
/// </summary>
public class LicenseFeatureBlocker
{
    public int Id { get; set; }

    public int AssessmentId { get; set; }

    public BlockerScope Scope { get; set; }

    /// <summary>Null for instance-level features.</summary>
    public string? DatabaseName { get; set; }

    public string FeatureName { get; set; } = string.Empty;

    public bool BlocksStandard { get; set; }

    /// <summary>The guideline rule behind <see cref="BlocksStandard"/>.</summary>
    public string Reason { get; set; } = string.Empty;
}
