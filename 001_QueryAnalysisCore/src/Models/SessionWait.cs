namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// Wait statistics for one wait type.
    /// </summary>
    public sealed class SessionWait
    {
        public string WaitType { get; init; } = string.Empty;
        public long WaitTimeMs { get; init; }
        public long WaitingTasks { get; init; }
        /// <summary>
        /// Counted inside WaitTimeMs. ResourceWaitMs clamps at 0 if this exceeds the total: 900
        /// total with 150 signal leaves 750 of resource wait.
        /// </summary>
        public long SignalWaitTimeMs { get; init; }

        /// <summary>
        /// <see cref="WaitTimeMs"/> minus <see cref="SignalWaitTimeMs"/>: time spent
        /// actually waiting on a resource, as opposed to waiting for the CPU scheduler to
        /// pick the task back up.
        /// </summary>
        public long ResourceWaitMs => Math.Max(0, WaitTimeMs - SignalWaitTimeMs);
    }
}
