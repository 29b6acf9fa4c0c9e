namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Query Store plan-regression detection and alerting, kept separate from
/// <see cref="IQueryStoreService"/>.
/// </summary>
public interface IPlanRegressionDetectionService
{
    /// <summary>
    /// Evaluates the servers and returns the number of alert instances created.
    /// </summary>
    Task<int> DetectAndAlertAsync(CancellationToken cancellationToken);
}
