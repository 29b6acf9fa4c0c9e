using System.Collections.Concurrent;

namespace SqlServerHealthMonitor.Services;

/// <summary>
/// The session counters of each server's last capture, kept in memory between captures
/// (singleton) so the next capture can work out what happened in between. Lost on restart, so
/// the first capture after a start only seeds it.
/// </summary>
public class LoginActivityStateStore
{
    private readonly ConcurrentDictionary<string, (DateTime At, IReadOnlyDictionary<LoginSessionKey, LoginSessionSample> Totals)> _byServer = new();

    public (DateTime At, IReadOnlyDictionary<LoginSessionKey, LoginSessionSample> Totals)? Get(string serverId) =>
        _byServer.TryGetValue(serverId, out var state) ? state : null;

    public void Set(string serverId, DateTime at, IReadOnlyDictionary<LoginSessionKey, LoginSessionSample> totals) =>
        _byServer[serverId] = (at, totals);
}
