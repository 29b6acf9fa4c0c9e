namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Fleet login-activity baseline pipeline: <see cref="CaptureAsync"/> stores the latest login/session
/// stats and <see cref="RecalculateBaselinesAsync"/> derives per-principal baselines from them.
/// </summary>
public interface ILoginActivityService
{
    Task<int> CaptureAsync(string serverId, string connectionString, CancellationToken ct = default);
    /// <summary>
    /// It takes no server id and works across the fleet's captured data.
    /// </summary>
    Task RecalculateBaselinesAsync(CancellationToken ct = default);
}
