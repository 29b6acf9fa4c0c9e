/*
 * Finds the Windows machine behind a SQL Server instance with a T-SQL query. It then reads that
 * machine's memory, CPU and disk volumes over remote WMI into one snapshot, which can be stored
 * against a server id. The expected order is ResolveHostNameAsync, then CollectAsync with that
 * name, then SaveSnapshotAsync with the result. Collection failures are not thrown to the caller;
 * they come back as an unavailable result with a readable reason. CleanupOldAsync separately
 * deletes stored snapshots past a retention age, using the same database context as saving.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SqlServerHealthMonitor.Data;
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Reads Windows-level CPU, memory and disk figures from the host running SQL Server via WMI.
/// </summary>
public class WmiCollectorService : IWmiCollectorService
{
    private readonly MonitoringDbContext _context;
    /// <summary>
    /// CurrentValue is read on each collection, so a changed timeout applies from the next call.
    /// </summary>
    private readonly IOptionsMonitor<OsMetricsSettings> _settings;
    private readonly ILogger<WmiCollectorService> _logger;

    public WmiCollectorService(
        MonitoringDbContext context,
        IOptionsMonitor<OsMetricsSettings> settings,
        ILogger<WmiCollectorService> logger)
    {
        _context = context;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Every failure, including cancellation and an unreachable instance, is logged at debug level
    /// and returns null instead of throwing.
    /// </summary>
    public async Task<string?> ResolveHostNameAsync(string connectionString, CancellationToken ct = default)
    {
        try
        {
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(ct);

            await using var command = new SqlCommand(
                "SELECT CAST(SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS NVARCHAR(128));", connection);
            command.CommandTimeout = 10;

            var scalar = await command.ExecuteScalarAsync(ct);
            // A NULL from SERVERPROPERTY arrives as DBNull, which the cast turns into null.
            var name = scalar as string;
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not resolve the host name for OS metrics");
            return null;
        }
    }

    public async Task<OsMetricsResult> CollectAsync(string hostName, CancellationToken ct = default)
    {
        // A blank name is rejected before the platform check, so callers can pass the unresolved
        // null from ResolveHostNameAsync straight in.
        if (string.IsNullOrWhiteSpace(hostName))
        {
            return OsMetricsResult.Unavailable("The instance does not report a Windows host name.");
        }

        if (!OperatingSystem.IsWindows())
        {
            return OsMetricsResult.Unavailable(
                "OS metrics need a Windows host to collect from; this instance of the monitor is not running on Windows.");
        }

        var settings = _settings.CurrentValue;
        // For example, TimeoutSeconds 0 becomes 3 seconds and 300 becomes 120 seconds.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(settings.TimeoutSeconds, 3, 120));

        // The WMI calls block, so they run on a thread-pool thread. The token only stops the work
        // from starting; it does not abort a running query.
        return await Task.Run(() => CollectOnWindows(hostName, timeout), ct);
    }

    [SupportedOSPlatform("windows")]
    private OsMetricsResult CollectOnWindows(string hostName, TimeSpan timeout)
    {
        try
        {
            var connectionOptions = new ConnectionOptions { Timeout = timeout };
            var scope = new ManagementScope($@"\\{hostName}\root\cimv2", connectionOptions);
            // Connecting explicitly makes access and reachability errors surface here, where the
            // typed catches below turn them into specific messages.
            scope.Connect();

            var snapshot = new OsMetricSnapshot { HostName = hostName, Timestamp = DateTime.UtcNow };

            // If any read throws, the partly filled snapshot is dropped and only the unavailable
            // result is returned.
            ReadMemory(scope, snapshot);
            snapshot.CpuUsagePercent = ReadCpuPercent(scope);
            snapshot.Volumes = ReadVolumes(scope);

            return new OsMetricsResult { Available = true, Snapshot = snapshot };
        }
        catch (UnauthorizedAccessException)
        {
            // The catch clauses go from specific to general. Only the last one logs; the others
            // just return a message.
            return OsMetricsResult.Unavailable(
                $"Access to WMI on {hostName} was denied. The monitor's service account needs remote WMI access " +
                "there (member of \"Performance Monitor Users\", plus Remote Enable on root\\cimv2).");
        }
        catch (COMException ex)
        {
            // The HRESULT is shown as eight uppercase hex digits.
            return OsMetricsResult.Unavailable(
                $"{hostName} did not answer WMI (0x{ex.HResult:X8}). Check that the host is reachable and that " +
                "\"Windows Management Instrumentation (WMI-In)\" is allowed through its firewall.");
        }
        catch (ManagementException ex)
        {
            return OsMetricsResult.Unavailable($"WMI on {hostName} refused the query: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unexpected error collecting OS metrics from {HostName}", hostName);
            return OsMetricsResult.Unavailable($"OS metrics could not be read from {hostName}: {ex.Message}");
        }
    }

    [SupportedOSPlatform("windows")]
    private static void ReadMemory(ManagementScope scope, OsMetricSnapshot snapshot)
    {
        // Both properties are in kilobytes, which is why they go through KilobytesToMb.
        const string query = "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem";

        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
        foreach (ManagementObject item in searcher.Get())
        {
            using (item)
            {
                snapshot.MemoryTotalMB = OsMetricsEvaluator.KilobytesToMb(ToDouble(item["TotalVisibleMemorySize"]));
                snapshot.MemoryFreeMB = OsMetricsEvaluator.KilobytesToMb(ToDouble(item["FreePhysicalMemory"]));
                snapshot.MemoryUsedPercent =
                    OsMetricsEvaluator.UsedPercent(snapshot.MemoryTotalMB, snapshot.MemoryFreeMB) ?? 0;
                // Only the first returned row is used. If no row comes back, the memory fields
                // keep their defaults.
                return;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static double ReadCpuPercent(ManagementScope scope)
    {
        // The _Total instance sums all processors, and the formatted class already yields a
        // percentage. The result is clamped to 0 to 100, and 0 is returned when no row arrives.
        const string query = "SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name = '_Total'";

        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
        foreach (ManagementObject item in searcher.Get())
        {
            using (item)
            {
                return Math.Clamp(ToDouble(item["PercentProcessorTime"]), 0, 100);
            }
        }

        return 0;
    }

    [SupportedOSPlatform("windows")]
    private static List<OsVolumeSnapshot> ReadVolumes(ManagementScope scope)
    {
        var volumes = new List<OsVolumeSnapshot>();

        const string query = "SELECT Name, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3";

        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
        foreach (ManagementObject item in searcher.Get())
        {
            using (item)
            {
                var totalBytes = ToDouble(item["Size"]);
                var freeBytes = ToDouble(item["FreeSpace"]);

                volumes.Add(new OsVolumeSnapshot
                {
                    Name = item["Name"]?.ToString() ?? string.Empty,
                    TotalGB = OsMetricsEvaluator.BytesToGb(totalBytes),
                    FreeGB = OsMetricsEvaluator.BytesToGb(freeBytes),
                    FreePercent = OsMetricsEvaluator.PercentFree(totalBytes, freeBytes)
                });
            }
        }

        // Queue lengths are read only after the volume list exists, because they are matched onto
        // it by name.
        AttachQueueLengths(scope, volumes);

        return volumes;
    }

    [SupportedOSPlatform("windows")]
    private static void AttachQueueLengths(ManagementScope scope, List<OsVolumeSnapshot> volumes)
    {
        // With no volumes there is nothing to match, so the perf query is skipped.
        if (volumes.Count == 0)
        {
            return;
        }

        try
        {
            const string query = "SELECT Name, AvgDiskQueueLength FROM Win32_PerfFormattedData_PerfDisk_LogicalDisk";

            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            foreach (ManagementObject item in searcher.Get())
            {
                using (item)
                {
                    var name = item["Name"]?.ToString();
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    // Names are compared case-insensitively. Perf instances that have no volume,
                    // such as an aggregate total, are ignored, and volumes with no perf row keep
                    // their default queue length.
                    var match = volumes.FirstOrDefault(v =>
                        string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (match is not null)
                    {
                        match.AvgDiskQueueLength = ToDouble(item["AvgDiskQueueLength"]);
                    }
                }
            }
        }
        catch (ManagementException)
        {
            // Queue length is nice-to-have; a missing perf counter class should not fail the whole read.
        }
    }

    /// <summary>
    /// A null becomes 0. The invariant culture keeps number parsing the same whatever the monitor's
    /// locale, and a value that cannot be converted throws into CollectOnWindows' catches.
    /// </summary>
    private static double ToDouble(object? value)
        => value == null ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unavailable results are ignored. Otherwise the server id is written onto the result's own
    /// snapshot object before it is added and saved.
    /// </summary>
    public async Task SaveSnapshotAsync(string serverId, OsMetricsResult result, CancellationToken ct = default)
    {
        if (!result.Available || result.Snapshot is null)
        {
            return;
        }

        result.Snapshot.ServerId = serverId;
        _context.OsMetricSnapshots.Add(result.Snapshot);
        await _context.SaveChangesAsync(ct);

        _logger.LogDebug("Saved OS metrics for server {ServerId} ({VolumeCount} volume(s))",
            serverId, result.Snapshot.Volumes.Count);
    }

    public async Task CleanupOldAsync(int retentionDays, CancellationToken ct = default)
    {
        // Zero or a negative number of days turns cleanup off.
        if (retentionDays <= 0)
        {
            return;
        }

        // Snapshots are stamped with UTC, so the cutoff is computed in UTC too. For example, 30
        // days removes anything older than now minus 30 days.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);

        // ExecuteDeleteAsync runs one set-based DELETE in the database without loading or tracking
        // the rows.
        var removed = await _context.OsMetricSnapshots
            .Where(s => s.Timestamp < cutoff)
            .ExecuteDeleteAsync(ct);

        if (removed > 0)
        {
            _logger.LogInformation(
                "Cleanup removed {Count} OS metric snapshot(s) older than {Days} days.", removed, retentionDays);
        }
    }
}
