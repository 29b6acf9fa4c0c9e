using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>Unit conversions and percentages for the host (OS) metrics.</summary>
public static class OsMetricsEvaluator
{
    public static double KilobytesToMb(double kilobytes) => kilobytes / 1024.0;

    public static double BytesToGb(double bytes) => bytes / (1024.0 * 1024 * 1024);

    /// <summary>Null when the total is not known (zero or less).</summary>
    public static double? UsedPercent(double total, double free) =>
        total > 0 ? Math.Clamp((total - free) * 100.0 / total, 0, 100) : null;

    /// <summary>0 when the total is not known.</summary>
    public static double PercentFree(double total, double free) =>
        total > 0 ? Math.Clamp(free * 100.0 / total, 0, 100) : 0;

    /// <summary>The fullest volume's free share; null when no volume has a size.</summary>
    public static double? WorstFreePercent(IEnumerable<OsVolumeSnapshot> volumes)
    {
        var readable = volumes.Where(v => v.TotalGB > 0).ToList();
        return readable.Count == 0 ? null : readable.Min(v => v.FreePercent);
    }
}
