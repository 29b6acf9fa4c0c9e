using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// Time-window correlation: the evidence gathered around a moment <c>at</c> on one server.
/// </summary>
public interface IErrorLogCorrelationService
{
    /// <summary>
    /// windowMinutes bounds how far from the moment "at" the evidence is gathered.
    /// </summary>
    Task<ErrorLogCorrelation> GetAsync(string serverId, DateTime at, int windowMinutes,
        CancellationToken ct = default);
}
