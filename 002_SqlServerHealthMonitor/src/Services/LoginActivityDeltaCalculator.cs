namespace SqlServerHealthMonitor.Services;

/// <summary>
/// A session by id and login time: a session id reused by a new connection is a new session.
/// </summary>
public readonly record struct LoginSessionKey(long SessionId, DateTime LoginTime);

/// <summary>
/// Turns the cumulative counters of sys.dm_exec_sessions into per-login activity between two
/// captures.
/// </summary>
public static class LoginActivityDeltaCalculator
{
    /// <summary>The sessions of one capture by key, to subtract from at the next capture.</summary>
    public static IReadOnlyDictionary<LoginSessionKey, LoginSessionSample> Capture(IEnumerable<LoginSessionSample> sessions)
    {
        var totals = new Dictionary<LoginSessionKey, LoginSessionSample>();
        foreach (var s in sessions)
            totals[new LoginSessionKey(s.SessionId, s.LoginTime)] = s;
        return totals;
    }

    /// <summary>
    /// One delta per login of the current sessions. A session seen last time counts what its
    /// counters grew by; a new session counts its counters in full; a counter that went down was
    /// reset and counts its new value. Sessions closed since the last capture are not seen, so the
    /// figures are a floor. Top host and program are the ones with the most rows, then sessions.
    /// </summary>
    public static List<LoginActivityDelta> Compute(
        IEnumerable<LoginSessionSample> sessions,
        IReadOnlyDictionary<LoginSessionKey, LoginSessionSample> previous)
    {
        var perSession = sessions.Select(s =>
        {
            previous.TryGetValue(new LoginSessionKey(s.SessionId, s.LoginTime), out var before);
            return (Session: s,
                Rows: Grown(s.RowsReturned, before?.RowsReturned),
                Reads: Grown(s.LogicalReads, before?.LogicalReads),
                Cpu: Grown(s.CpuMs, before?.CpuMs));
        }).ToList();

        return perSession
            .GroupBy(x => x.Session.LoginName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new LoginActivityDelta
            {
                LoginName = g.Key,
                Sessions = g.Count(),
                ActiveRequests = g.Count(x => x.Session.IsRunning),
                RowsReturned = g.Sum(x => x.Rows),
                LogicalReads = g.Sum(x => x.Reads),
                CpuMs = g.Sum(x => x.Cpu),
                DistinctHosts = g.Select(x => x.Session.HostName).Where(h => !string.IsNullOrEmpty(h)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                DistinctPrograms = g.Select(x => x.Session.ProgramName).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                TopHost = Top(g, x => x.Session.HostName, x => x.Rows),
                TopProgram = Top(g, x => x.Session.ProgramName, x => x.Rows)
            })
            .ToList();
    }

    private static long Grown(long now, long? before) =>
        before is { } b && now >= b ? now - b : now;

    private static string? Top<T>(IEnumerable<T> items, Func<T, string?> key, Func<T, long> rows) =>
        items.Where(x => !string.IsNullOrEmpty(key(x)))
            .GroupBy(key, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Sum(rows))
            .ThenByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();
}
