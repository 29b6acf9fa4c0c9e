/*
 * Maps a SQL Server wait type name to one WaitCategory for the heatmap, and holds a set of
 * background wait names that callers can filter out. Classify upper-cases the name once and tries
 * its switch arms from top to bottom, so the first arm that matches decides the category. A null
 * or empty name, or any name no arm matches, falls through to Other. IdleWaitTypes matches whole
 * names only, with no prefix or substring tests, and ignores case.
 */
using SqlServerHealthMonitor.Models;

namespace SqlServerHealthMonitor.Services;

/// <summary>Sorts a wait type into the dashboard's heatmap categories.</summary>
public static class WaitCategoryClassifier
{
    /// <summary>
    /// Arms mix prefix, substring and exact tests on the upper-cased name, so input case never
    /// matters: "sos_scheduler_yield" becomes Cpu, and null becomes "" and ends in Other. Because
    /// the first match wins, a name that fits two arms goes to the earlier one. For example, a name
    /// containing both NETWORK and MEMORY lands in Network. "ASYNC_IO_COMPLETION" is IO through the
    /// substring test, and "RESOURCE_SEMAPHORE_QUERY_COMPILE" is Memory through the prefix test.
    /// </summary>
    public static WaitCategory Classify(string? waitType) => (waitType ?? string.Empty).ToUpperInvariant() switch
    {
        var wt when wt.StartsWith("LCK_") => WaitCategory.Locks,
        var wt when wt.StartsWith("PAGEIOLATCH") || wt.Contains("IO_COMPLETION") || wt == "WRITELOG" || wt.StartsWith("BACKUPIO") => WaitCategory.IO,
        var wt when wt.StartsWith("PAGELATCH") || wt.StartsWith("LATCH_") => WaitCategory.Latches,
        var wt when wt.StartsWith("CXPACKET") || wt.StartsWith("CXCONSUMER") || wt.StartsWith("CXSYNC") || wt.StartsWith("EXCHANGE") => WaitCategory.Parallelism,
        var wt when wt.Contains("NETWORK") => WaitCategory.Network,
        var wt when wt.StartsWith("RESOURCE_SEMAPHORE") || wt.Contains("MEMORY") || wt.StartsWith("CMEMTHREAD") => WaitCategory.Memory,
        "SOS_SCHEDULER_YIELD" or "THREADPOOL" or "CPU" => WaitCategory.Cpu,
        _ => WaitCategory.Other
    };
}

/// <summary>Background and idle wait types that say nothing about the workload.</summary>
public static class IdleWaitTypes
{
    /// <summary>
    /// StringComparer.OrdinalIgnoreCase makes Contains true for any casing of a listed name. There
    /// are no wildcard entries, so a wait must be listed in full to count as idle.
    /// </summary>
    public static readonly HashSet<string> All = new(StringComparer.OrdinalIgnoreCase)
    {
        "BROKER_EVENTHANDLER", "BROKER_RECEIVE_WAITFOR", "BROKER_TASK_STOP", "BROKER_TO_FLUSH", "BROKER_TRANSMITTER",
        "CHECKPOINT_QUEUE", "CHKPT", "CLR_AUTO_EVENT", "CLR_MANUAL_EVENT", "CLR_SEMAPHORE", "DIRTY_PAGE_POLL",
        "DISPATCHER_QUEUE_SEMAPHORE", "FT_IFTS_SCHEDULER_IDLE_WAIT", "FT_IFTSHC_MUTEX", "HADR_FILESTREAM_IOMGR_IOCOMPLETION",
        "HADR_WORK_QUEUE", "KSOURCE_WAKEUP", "LAZYWRITER_SLEEP", "LOGMGR_QUEUE", "ONDEMAND_TASK_QUEUE",
        "PREEMPTIVE_XE_GETTARGETSTATE", "PWAIT_ALL_COMPONENTS_INITIALIZED", "QDS_ASYNC_QUEUE",
        "QDS_CLEANUP_STALE_QUERIES_TASK_MAIN_LOOP_SLEEP", "QDS_PERSIST_TASK_MAIN_LOOP_SLEEP", "REQUEST_FOR_DEADLOCK_SEARCH",
        "RESOURCE_QUEUE", "SERVER_IDLE_CHECK", "SLEEP_BPOOL_FLUSH", "SLEEP_DBSTARTUP", "SLEEP_DCOMSTARTUP",
        "SLEEP_MASTERDBREADY", "SLEEP_MASTERMDREADY", "SLEEP_MASTERUPGRADED", "SLEEP_MSDBSTARTUP", "SLEEP_SYSTEMTASK",
        "SLEEP_TASK", "SLEEP_TEMPDBSTARTUP", "SNI_HTTP_ACCEPT", "SP_SERVER_DIAGNOSTICS_SLEEP", "SQLTRACE_BUFFER_FLUSH",
        "SQLTRACE_INCREMENTAL_FLUSH_SLEEP", "SQLTRACE_WAIT_ENTRIES", "WAIT_FOR_RESULTS", "WAITFOR", "WAITFOR_TASKSHUTDOWN",
        "WAIT_XTP_CKPT_CLOSE", "WAIT_XTP_HOST_WAIT", "WAIT_XTP_OFFLINE_CKPT_NEW_LOG", "XE_DISPATCHER_JOIN",
        "XE_DISPATCHER_WAIT", "XE_LIVE_TARGET_TVF", "XE_TIMER_EVENT",
    };
}
