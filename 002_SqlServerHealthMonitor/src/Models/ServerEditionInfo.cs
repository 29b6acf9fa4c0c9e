namespace SqlServerHealthMonitor.Models;

/// <summary>What SERVERPROPERTY says about an instance.</summary>
public class ServerEditionInfo
{
    /// <summary>1–4 installed editions, 5 Azure SQL Database, 6 Synapse, 8 Managed Instance, 9 Edge, 11 Synapse serverless.</summary>
    public int? EngineEdition { get; set; }
    public string? Edition { get; set; }
    public string? ProductVersion { get; set; }
}

/// <summary>Which collectors an edition supports.</summary>
public record FeatureAvailability(bool SupportsMasterFiles, bool SupportsTempDbMonitoring, bool SupportsMsdbBackupHistory, bool SupportsWmi);
