using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Fleet server change tracking — harvests schema / server-configuration / database-option drift
/// from each registered instance, persists it as <see cref="ServerChangeEvent"/> rows, and serves the
/// timeline view.
/// </summary>
public interface IChangeTrackingService
{
    /// <summary>
    /// Harvests and persists new change events for one server.
    /// </summary>
    Task<int> HarvestAsync(string serverId, CancellationToken ct = default);

    /// <summary>Paged, filtered change events (most recent first) between <paramref name="fromUtc"/>
    /// and <paramref name="toUtc"/> (inclusive), plus the total count across all pages.</summary>
    Task<(List<ServerChangeEvent> Events, int TotalCount)> GetChangesAsync(
        string? serverId,
        DateTime fromUtc,
        DateTime toUtc,
        IReadOnlyCollection<ChangeCategory>? categories,
        ChangeSeverity? minSeverity,
        string? search,
        int page,
        int pageSize,
        CancellationToken ct = default);

    /// <summary>Change events in [<paramref name="fromUtc"/>, <paramref name="toUtc"/>] at or above
    /// <paramref name="minSeverity"/> — the annotation feed dropped onto time-series charts.</summary>
    Task<List<ChangeAnnotation>> GetAnnotationsAsync(
        string serverId,
        DateTime fromUtc,
        DateTime toUtc,
        ChangeSeverity minSeverity,
        CancellationToken ct = default);

    /// <summary>This server's harvest cursor/status row, or <c>null</c> if it has never been harvested.</summary>
    Task<ChangeHarvestState?> GetHarvestStateAsync(string serverId, CancellationToken ct = default);
}
