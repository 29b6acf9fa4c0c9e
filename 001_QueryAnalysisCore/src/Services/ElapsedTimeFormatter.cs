using System;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Renders an elapsed time compactly in its largest whole unit.
/// </summary>
/// <remarks>
/// Compact and unit-named rather than a clock (<c>01:23:45</c>): a clock is ambiguous
/// between hours and minutes to anyone glancing at it.
/// </remarks>
public static class ElapsedTimeFormatter
{
    /// <summary>Returns "—" when no elapsed time is known.</summary>
    public static string Compact(TimeSpan? elapsed)
    {
        if (elapsed == null) return "—";
        // A negative span is clamped to zero and shows as "0 s".
        TimeSpan span = elapsed.Value < TimeSpan.Zero ? TimeSpan.Zero : elapsed.Value;
        // Each unit is truncated, not rounded: 119 seconds shows as "1 min" and 47 hours shows as
        // "1 d".
        if (span.TotalMinutes < 1) return $"{(int)span.TotalSeconds} s";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes} min";
        if (span.TotalDays < 1) return $"{(int)span.TotalHours} h";
        return $"{(int)span.TotalDays} d";
    }
}
