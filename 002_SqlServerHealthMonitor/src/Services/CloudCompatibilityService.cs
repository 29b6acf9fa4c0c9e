using Microsoft.Data.SqlClient;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Which kind of SQL Server a connection reaches (SERVERPROPERTY('EngineEdition')), and which
/// collectors that kind supports.
/// </summary>
public class CloudCompatibilityService : ICloudCompatibilityService
{
    private readonly MonitoringDbContext _context;

    public CloudCompatibilityService(MonitoringDbContext context)
    {
        _context = context;
    }

    public async Task<ServerEditionInfo> DetectEditionAsync(string connectionString)
    {
        const string query = @"
            SELECT CAST(SERVERPROPERTY('EngineEdition') AS int) AS EngineEdition,
                   CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS Edition,
                   CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS ProductVersion;";
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new SqlCommand(query, connection) { CommandTimeout = 10 };
        await using var reader = await command.ExecuteReaderAsync();
        await reader.ReadAsync();
        return new ServerEditionInfo
        {
            EngineEdition = reader.IsDBNull(0) ? null : reader.GetInt32(0),
            Edition = reader.IsDBNull(1) ? null : reader.GetString(1),
            ProductVersion = reader.IsDBNull(2) ? null : reader.GetString(2),
        };
    }

    /// <summary>Throws when the server cannot be read, so the caller can retry later.</summary>
    public async Task UpdateServerEditionAsync(string serverId, string connectionString)
    {
        var edition = await DetectEditionAsync(connectionString);
        var server = await _context.SqlServerInstances.FindAsync(serverId);
        if (server == null) return;
        server.ServerEdition = edition.EngineEdition;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// 1–4 are installed instances (everything available); 5 Azure SQL Database has no instance
    /// files, msdb backups or host; 8 Managed Instance has all but the host; 6 and 11 (Synapse)
    /// have none of them. An unknown edition counts as an installed instance.
    /// </summary>
    public FeatureAvailability GetFeatureAvailability(int? engineEdition) => engineEdition switch
    {
        5 => new FeatureAvailability(false, true, false, false),
        8 => new FeatureAvailability(true, true, true, false),
        6 or 11 => new FeatureAvailability(false, false, false, false),
        _ => new FeatureAvailability(true, true, true, true),
    };
}
