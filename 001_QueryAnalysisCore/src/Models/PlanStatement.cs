/*
 * Describes one statement of a plan: its text and position, runtime and memory figures, compile
 * details and the statistics it used. The Has members turn the nullable fields into flags, and
 * HasCompileInfo gathers the compile-related ones into a single flag.
 */
using System.Collections.Generic;

namespace QueryAnalysis.Core.Models
{
    public class PlanStatement
    {
        public int StatementIndex { get; set; }
        public string StatementText { get; set; } = string.Empty;

        public long? ElapsedMs { get; set; }
        public long? CpuMs { get; set; }
        public PlanMemoryGrant? MemoryGrant { get; set; }

        public bool HasElapsed => ElapsedMs.HasValue;
        /// <summary>
        /// CPU time alone does not count; only an elapsed time or a memory grant does.
        /// </summary>
        public bool HasResources => HasElapsed || MemoryGrant != null;

        public double EstimatedCost { get; set; }
        public string? OptimizationLevel { get; set; }
        public string? EarlyAbortReason { get; set; }
        /// <summary>
        /// Only these two exact, case-sensitive strings count; any other reason, or null, gives
        /// false.
        /// </summary>
        public bool EndedOptimizationEarly =>
            EarlyAbortReason is "TimeOut" or "MemoryLimitExceeded";

        public string? CardinalityEstimationModel { get; set; }
        public string? NonParallelPlanReason { get; set; }

        public long? CompileTimeMs { get; set; }
        public long? CompileCpuMs { get; set; }
        public long? CompileMemoryKb { get; set; }
        public string? PlanGuideName { get; set; }
        public string? QueryStoreHintText { get; set; }
        public PlanSetOptions? SetOptions { get; set; }

        public bool HasNonParallelReason => !string.IsNullOrEmpty(NonParallelPlanReason);
        /// <summary>
        /// A null SetOptions makes the comparison false, and each read rebuilds the difference
        /// list.
        /// </summary>
        public bool HasSetOptionDifferences => SetOptions?.DifferencesFromSsms.Count > 0;
        public bool HasPlanGuide => !string.IsNullOrEmpty(PlanGuideName);
        public bool HasQueryStoreHint => !string.IsNullOrEmpty(QueryStoreHintText);
        /// <summary>
        /// CompileCpuMs and CompileMemoryKb do not affect this flag.
        /// </summary>
        public bool HasCompileInfo =>
            OptimizationLevel != null || CardinalityEstimationModel != null || CompileTimeMs.HasValue ||
            EndedOptimizationEarly || HasNonParallelReason || HasSetOptionDifferences || HasPlanGuide ||
            HasQueryStoreHint;

        /// <summary>
        /// Starts as an empty list, so it is never null unless a caller assigns null.
        /// </summary>
        public List<PlanStatisticsUsage> StatisticsUsed { get; set; } = new List<PlanStatisticsUsage>();
    }
}
