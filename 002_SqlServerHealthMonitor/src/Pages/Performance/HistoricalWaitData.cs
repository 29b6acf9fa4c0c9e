/*
 * Pairs a timestamp with one top wait time value, with mutable properties.
 */
using System;

namespace SqlServerHealthMonitor.Pages.Performance
{
    public class HistoricalWaitData
    {
        public DateTime Timestamp { get; set; }
        public double TopWaitTimeMs { get; set; }
    }
}
