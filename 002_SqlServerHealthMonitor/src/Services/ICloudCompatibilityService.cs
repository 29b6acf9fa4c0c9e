using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public interface ICloudCompatibilityService
{
    /// <summary>
    /// Detects the instance's edition from <c>SERVERPROPERTY('EngineEdition')</c> and related properties.
    /// </summary>
    Task<ServerEditionInfo> DetectEditionAsync(string connectionString);
    Task UpdateServerEditionAsync(string serverId, string connectionString);
    /// <summary>
    /// It is synchronous and takes only the edition number, so it needs no call to the server.
    /// </summary>
    FeatureAvailability GetFeatureAvailability(int? engineEdition);
}
