using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Turns two snapshots of a session's sys.dm_exec_session_wait_stats counters into the waits the
/// session accrued inside the window, by subtracting the earlier sample per wait type.
/// </summary>
public static class SessionWaitCalculator
{
    // Sleep / idle waits a parked connection accrues indefinitely that say nothing about what the
    // user's query waited on. Excluding them keeps the panel to the waits the batch actually hit.
    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "SLEEP_TASK", "BROKER_TASK_STOP", "WAITFOR", "CLR_AUTO_EVENT", "CLR_MANUAL_EVENT",
        "XE_DISPATCHER_WAIT", "XE_TIMER_EVENT", "SQLTRACE_INCREMENTAL_FLUSH_SLEEP",
        "DIRTY_PAGE_POLL", "HADR_FILESTREAM_IOMGR_IOCOMPLETION", "REQUEST_FOR_DEADLOCK_SEARCH",
        "LOGMGR_QUEUE", "CHECKPOINT_QUEUE", "LAZYWRITER_SLEEP", "BROKER_TO_FLUSH",
        "ASYNC_NETWORK_IO", "SLEEP_BPOOL_FLUSH"
    };

    /// <summary>
    /// Subtracts <paramref name="before"/> from <paramref name="after"/> per wait type, keeping the
    /// (after - before) wait accrued over the window. A baseline wait type absent from the earlier
    /// sample counts in full. Wait types whose delta is zero are dropped, idle waits are filtered
    /// out, and the result is ordered by descending wait time. Null <paramref name="after"/>
    /// yields an empty list.
    /// </summary>
    public static IReadOnlyList<SessionWait> Diff(
        IEnumerable<SessionWait>? before,
        IEnumerable<SessionWait>? after)
    {
        if (after == null)
            return Array.Empty<SessionWait>();

        // If the earlier sample lists a wait type twice, the first row wins and the rest are
        // ignored.
        var prior = (before ?? Array.Empty<SessionWait>())
            .GroupBy(w => w.WaitType, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var result = new List<SessionWait>();
        foreach (var current in after)
        {
            if (string.IsNullOrWhiteSpace(current.WaitType) || Ignored.Contains(current.WaitType))
                continue;

            // A miss leaves earlier null, so the later sample counts in full, for example 120 ms
            // with none before gives 120.
            prior.TryGetValue(current.WaitType, out var earlier);

            var timeDelta = current.WaitTimeMs - (earlier?.WaitTimeMs ?? 0L);
            var taskDelta = current.WaitingTasks - (earlier?.WaitingTasks ?? 0L);
            var signalDelta = current.SignalWaitTimeMs - (earlier?.SignalWaitTimeMs ?? 0L);

            // A row is kept if either time or task count went up. Negative deltas, as after a
            // counter reset, are then clamped to zero, for example time 50 -> 30 with tasks 2 -> 5
            // keeps 0 ms and 3 tasks.
            if (timeDelta <= 0 && taskDelta <= 0)
                continue;

            result.Add(new SessionWait
            {
                WaitType = current.WaitType,
                WaitTimeMs = Math.Max(0, timeDelta),
                WaitingTasks = Math.Max(0, taskDelta),
                SignalWaitTimeMs = Math.Max(0, signalDelta)
            });
        }

        // Ordered by time only; rows with equal time keep the order of the later sample.
        return result.OrderByDescending(w => w.WaitTimeMs).ToList();
    }
}
