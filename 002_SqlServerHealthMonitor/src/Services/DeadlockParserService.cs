/*
 * Reads deadlock reports from a SQL Server's system_health extended events ring buffer, turns each
 * report's XML into a DeadlockInfo with processes, resources and graph JSON, and stores new ones
 * as DeadlockHistory rows through the injected DbContext. CollectDeadlocksAsync drives the flow:
 * it finds the newest stored timestamp for the server and calls GetRecentDeadlocksAsync, which
 * parses each row with ParseDeadlockXml and GenerateGraphJson. It then saves each newer report
 * with SaveDeadlockAsync. All methods share one context instance, so a failed save is detached
 * before later saves. Errors are logged and swallowed, giving empty lists, null or no-op results
 * instead of exceptions.
 */
using System.Data;
using System.Text.Json;
using System.Xml;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

public class DeadlockParserService : IDeadlockParserService
{
    private readonly MonitoringDbContext _context;
    private readonly ILogger<DeadlockParserService> _logger;

    public DeadlockParserService(MonitoringDbContext context, ILogger<DeadlockParserService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Returns up to maxCount reports, newest first. A failure to connect or query is logged and
    /// yields whatever was read so far, possibly an empty list; a single row that cannot be read or
    /// parsed is logged and skipped.
    /// </summary>
    public async Task<List<DeadlockInfo>> GetRecentDeadlocksAsync(string connectionString, int maxCount = 50)
    {
        var deadlocks = new List<DeadlockInfo>();

        try
        {
            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            // Query the system_health extended events session for deadlock events
            var sql = @"
                    SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;

                    SELECT TOP (@MaxCount)
                        xdr.value('@timestamp', 'datetime2') AS deadlock_time,
                        xdr.query('.') AS deadlock_xml
                    FROM (
                        SELECT CAST(target_data AS XML) AS target_data
                        FROM sys.dm_xe_session_targets st
                        INNER JOIN sys.dm_xe_sessions s ON s.address = st.event_session_address
                        WHERE s.name = 'system_health'
                        AND st.target_name = 'ring_buffer'
                    ) AS data
                    CROSS APPLY target_data.nodes('RingBufferTarget/event[@name=""xml_deadlock_report""]') AS xed(xdr)
                    ORDER BY xdr.value('@timestamp', 'datetime2') DESC;
                ";

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@MaxCount", maxCount);
            command.CommandTimeout = 30;

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                try
                {
                    var timestamp = reader.GetDateTime(0);
                    var deadlockXml = reader.GetString(1);

                    // Null means the XML held no deadlock element or failed to parse; such rows
                    // are dropped from the result.
                    var deadlock = ParseDeadlockXml(deadlockXml, timestamp);
                    if (deadlock != null)
                    {
                        deadlocks.Add(deadlock);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error parsing individual deadlock entry");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting recent deadlocks");
        }

        return deadlocks;
    }

    /// <summary>
    /// Parses one report into a DeadlockInfo or returns null. Two layouts are accepted: a
    /// deadlock-list wrapper holding a deadlock child, or a bare deadlock element, in which case
    /// deadlockDetailNode is that element itself.
    /// </summary>
    private DeadlockInfo ParseDeadlockXml(string xml, DateTime timestamp)
    {
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);

            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            var deadlockNode = doc.SelectSingleNode("//deadlock-list") ?? doc.SelectSingleNode("//deadlock");

            if (deadlockNode == null)
                return null;

            var deadlockDetailNode = deadlockNode.SelectSingleNode("deadlock") ?? deadlockNode;

            var deadlock = new DeadlockInfo
            {
                Timestamp = timestamp,
                DeadlockXml = xml,
                Processes = new List<DeadlockProcess>(),
                Resources = new List<DeadlockResource>()
            };

            // Parse victim process: a victim attribute in the deadlock-list form, victim-list/victimProcess
            // in the xml_deadlock_report events of system_health.
            var victimProcess = deadlockDetailNode.Attributes?["victim"]
                ?? deadlockDetailNode.SelectSingleNode("victim-list/victimProcess")?.Attributes?["id"];
            // Empty string when neither victim form is present.
            deadlock.VictimProcessId = victimProcess?.Value ?? string.Empty;

            // Parse processes
            var processNodes = deadlockDetailNode.SelectNodes(".//process");
            if (processNodes != null)
            {
                foreach (XmlNode processNode in processNodes)
                {
                    // Missing attributes become empty strings, and a missing or non-numeric spid
                    // or waittime becomes 0. IsVictim compares this process's id with the victim
                    // id found above.
                    var process = new DeadlockProcess
                    {
                        ProcessId = processNode.Attributes?["id"]?.Value ?? string.Empty,
                        Spid = int.TryParse(processNode.Attributes?["spid"]?.Value, out var spid) ? spid : 0,
                        DatabaseName = processNode.Attributes?["currentdb"]?.Value ?? string.Empty,
                        HostName = processNode.Attributes?["hostname"]?.Value ?? string.Empty,
                        LoginName = processNode.Attributes?["loginname"]?.Value ?? string.Empty,
                        WaitResource = processNode.Attributes?["waitresource"]?.Value ?? string.Empty,
                        WaitTime = long.TryParse(processNode.Attributes?["waittime"]?.Value, out var waitTime) ? waitTime : 0,
                        IsVictim = (processNode.Attributes?["id"]?.Value ?? "") == deadlock.VictimProcessId
                    };

                    // Get SQL text
                    var inputBuffer = processNode.SelectSingleNode(".//inputbuf");
                    process.QueryText = inputBuffer?.InnerText?.Trim() ?? string.Empty;

                    // Get database name from process if available
                    var dbNode = processNode.Attributes?["currentdbname"];
                    // When present, currentdbname replaces the currentdb value set in the
                    // initializer.
                    if (dbNode != null)
                    {
                        process.DatabaseName = dbNode.Value;
                    }

                    deadlock.Processes.Add(process);
                }
            }

            // Parse resources (what was being waited on)
            var resourcesNode = deadlockDetailNode.SelectSingleNode(".//resource-list");
            if (resourcesNode != null)
            {
                // Each element child is one locked resource whose element name becomes
                // ResourceType; text and whitespace nodes are skipped.
                foreach (XmlNode resourceNode in resourcesNode.ChildNodes)
                {
                    if (resourceNode.NodeType == XmlNodeType.Element)
                    {
                        var resource = new DeadlockResource
                        {
                            ResourceType = resourceNode.Name,
                            DatabaseName = resourceNode.Attributes?["dbid"]?.Value ?? string.Empty,
                            ObjectName = resourceNode.Attributes?["objectname"]?.Value ?? string.Empty,
                            IndexName = resourceNode.Attributes?["indexname"]?.Value ?? string.Empty,
                            Mode = resourceNode.Attributes?["mode"]?.Value ?? string.Empty
                        };

                        // Get owner processes
                        var ownerNode = resourceNode.SelectSingleNode("owner-list/owner");
                        var waiterNode = resourceNode.SelectSingleNode("waiter-list/waiter");

                        // SelectSingleNode keeps only the first owner and the first waiter, so
                        // further entries in either list are not recorded; an absent list leaves
                        // that id and mode empty.
                        resource.OwnerProcessId = ownerNode?.Attributes?["id"]?.Value ?? string.Empty;
                        resource.OwnerMode = ownerNode?.Attributes?["mode"]?.Value ?? string.Empty;
                        resource.WaiterProcessId = waiterNode?.Attributes?["id"]?.Value ?? string.Empty;
                        resource.WaiterMode = waiterNode?.Attributes?["mode"]?.Value ?? string.Empty;

                        deadlock.Resources.Add(resource);
                    }
                }
            }

            // Calculate aggregate values
            deadlock.ProcessCount = deadlock.Processes.Count;
            // Example: processes in Sales, Sales and an empty database give DatabaseNames "Sales",
            // because empties are dropped and repeats collapse before the join with ", ".
            deadlock.DatabaseNames = string.Join(", ", deadlock.Processes.Select(p => p.DatabaseName).Where(d => !string.IsNullOrEmpty(d)).Distinct());

            var victim = deadlock.Processes.FirstOrDefault(p => p.IsVictim);
            // The first process flagged as victim supplies the SPID; 0 when none is flagged.
            deadlock.VictimSpid = victim?.Spid ?? 0;

            // Generate graph JSON
            deadlock.GraphJson = GenerateGraphJson(deadlock);

            return deadlock;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error parsing deadlock XML");
            // Any XML or attribute error ends here, so the caller drops this report.
            return null;
        }
    }

    /// <summary>
    /// Builds a node-and-edge graph with one node per process, keyed by its deadlock process id,
    /// and one node per resource with a synthetic id resource_0, resource_1 and so on in list
    /// order. Every edge runs from a process id to a resource id; type holds marks the owner and
    /// type requests marks the waiter.
    /// </summary>
    private string GenerateGraphJson(DeadlockInfo deadlock)
    {
        var nodes = new List<object>();
        var edges = new List<object>();

        // Add process nodes
        foreach (var process in deadlock.Processes)
        {
            // Query text longer than 200 characters is cut to 200 and gets "..." appended, so a
            // 250-character query becomes 203 characters.
            nodes.Add(new
            {
                id = process.ProcessId,
                type = "process",
                label = $"SPID {process.Spid}",
                spid = process.Spid,
                database = process.DatabaseName,
                host = process.HostName,
                login = process.LoginName,
                query = process.QueryText.Length > 200 ? process.QueryText.Substring(0, 200) + "..." : process.QueryText,
                isVictim = process.IsVictim
            });
        }

        // Add resource nodes
        var resourceCount = 0;
        foreach (var resource in deadlock.Resources)
        {
            var resourceId = $"resource_{resourceCount++}";
            nodes.Add(new
            {
                id = resourceId,
                type = "resource",
                label = !string.IsNullOrEmpty(resource.ObjectName) ? resource.ObjectName : resource.ResourceType,
                resourceType = resource.ResourceType,
                objectName = resource.ObjectName,
                indexName = resource.IndexName,
                mode = resource.Mode
            });

            // Add edges from owner
            if (!string.IsNullOrEmpty(resource.OwnerProcessId))
            {
                edges.Add(new
                {
                    from = resource.OwnerProcessId,
                    to = resourceId,
                    type = "holds",
                    mode = resource.OwnerMode
                });
            }

            // Add edges to waiter
            if (!string.IsNullOrEmpty(resource.WaiterProcessId))
            {
                edges.Add(new
                {
                    from = resource.WaiterProcessId,
                    to = resourceId,
                    type = "requests",
                    mode = resource.WaiterMode
                });
            }
        }

        var graph = new { nodes, edges };
        // CamelCase leaves the anonymous property names, which already start lower-case,
        // unchanged, so isVictim stays isVictim.
        return JsonSerializer.Serialize(graph, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        });
    }

    public async Task<List<DeadlockHistory>> GetDeadlockHistoryAsync(string serverId, DateTime fromDate, DateTime toDate)
    {
        try
        {
            // Both date bounds are inclusive and rows come back newest first; a query failure
            // gives an empty list.
            return await _context.DeadlockHistories
                .Where(d => d.ServerId == serverId && d.Timestamp >= fromDate && d.Timestamp <= toDate)
                .OrderByDescending(d => d.Timestamp)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting deadlock history for server {ServerId}", serverId);
            return new List<DeadlockHistory>();
        }
    }

    public async Task SaveDeadlockAsync(string serverId, DeadlockInfo deadlock)
    {
        try
        {
            // WaitResources joins the distinct non-empty resource object names with ", ";
            // resources that have only a type contribute nothing.
            var history = new DeadlockHistory
            {
                ServerId = serverId,
                Timestamp = deadlock.Timestamp,
                VictimSpid = deadlock.VictimSpid,
                DeadlockXml = deadlock.DeadlockXml,
                DeadlockGraphJson = deadlock.GraphJson,
                ProcessCount = deadlock.ProcessCount,
                DatabaseNames = deadlock.DatabaseNames,
                WaitResources = string.Join(", ", deadlock.Resources.Select(r => r.ObjectName).Where(n => !string.IsNullOrEmpty(n)).Distinct())
            };

            _context.DeadlockHistories.Add(history);
            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // The context is shared across calls, so an entity left in Added state would be
            // inserted again by the next SaveChangesAsync; detaching every pending DeadlockHistory
            // keeps one bad row from failing later saves.
            foreach (var entry in _context.ChangeTracker.Entries<DeadlockHistory>().Where(e => e.State == EntityState.Added).ToList())
            {
                entry.State = EntityState.Detached;
            }
            _logger.LogError(ex, "Error saving deadlock for server {ServerId}", serverId);
        }
    }

    public async Task CollectDeadlocksAsync(string serverId, string connectionString)
    {
        try
        {
            // Get the last known deadlock timestamp
            var lastKnown = await _context.DeadlockHistories
                .Where(d => d.ServerId == serverId)
                .OrderByDescending(d => d.Timestamp)
                .Select(d => d.Timestamp)
                .FirstOrDefaultAsync();

            // Get recent deadlocks
            var deadlocks = await GetRecentDeadlocksAsync(connectionString, 50);

            // Filter to only new deadlocks
            var newDeadlocks = deadlocks.Where(d => d.Timestamp > lastKnown).ToList();

            // When the server has no stored rows, lastKnown is default(DateTime), the minimum
            // value, so every fetched report counts as new. The filter is strictly greater, so a
            // report whose timestamp equals the newest stored one is not saved again. Each report
            // is saved on its own and SaveDeadlockAsync swallows its errors, so one failed insert
            // does not stop the rest.
            foreach (var deadlock in newDeadlocks)
            {
                await SaveDeadlockAsync(serverId, deadlock);
            }

            if (newDeadlocks.Count > 0)
            {
                _logger.LogInformation("Collected {Count} new deadlocks for server {ServerId}",
                    newDeadlocks.Count, serverId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting deadlocks for server {ServerId}", serverId);
        }
    }

    public async Task CleanupOldDeadlockDataAsync(int retentionDays)
    {
        try
        {
            // No lower bound is checked: retentionDays 0 sets the cutoff to now and removes every
            // row timestamped earlier. The delete runs in the database without loading the rows.
            var cutoffDate = DateTime.UtcNow.AddDays(-retentionDays);
            var deleted = await _context.DeadlockHistories
                .Where(d => d.Timestamp < cutoffDate)
                .ExecuteDeleteAsync();

            if (deleted > 0)
            {
                _logger.LogInformation("Cleaned up {Count} old deadlock history records", deleted);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up old deadlock data");
        }
    }
}
