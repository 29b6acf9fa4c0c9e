namespace QueryAnalysis.Core.Models
{
    /// <summary>
    /// Represents an actively executing query on the SQL Server
    /// </summary>
    public class ActiveQueryInfo
    {
        public int SessionId { get; set; }
        public int RequestId { get; set; }
        /// <summary>
        /// ElapsedMs is carried separately, so the UI need not subtract StartTime from a clock on
        /// another machine.
        /// </summary>
        public DateTime StartTime { get; set; }
        public long ElapsedMs { get; set; }
        public long CpuMs { get; set; }
        public long LogicalReads { get; set; }
        public long PhysicalReads { get; set; }
        public long Writes { get; set; }
        /// <summary>
        /// Nullable, so "no blocker" can be held as null rather than as a session id.
        /// </summary>
        public int? BlockingSessionId { get; set; }
        public long WaitTimeMs { get; set; }
        public string WaitType { get; set; } = string.Empty;
        public string LastWaitType { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;
        public string LoginName { get; set; } = string.Empty;
        public string HostName { get; set; } = string.Empty;
        public string ProgramName { get; set; } = string.Empty;
        public string StatementText { get; set; } = string.Empty;

        /// <summary>
        /// Query and plan hashes of the running statement.
        /// </summary>
        public string? QueryHash { get; set; }
        public string? QueryPlanHash { get; set; }

        // Memory grant details
        public long GrantedMemoryKb { get; set; }
        /// <summary>
        /// Same unit as GrantedMemoryKb, so the two compare directly.
        /// </summary>
        public long RequestedMemoryKb { get; set; }
        
        // Transaction info
        public int OpenTransactionCount { get; set; }
        
        // For operations with known progress (CHECKDB, backups, etc.)
        public double PercentComplete { get; set; }
        /// <summary>
        /// Nullable because only operations with known progress report one; PercentComplete stays 0
        /// for the rest.
        /// </summary>
        public DateTime? EstimatedCompletionTime { get; set; }
    }
}
