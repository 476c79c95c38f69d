/*
 * A plain settable holder for a scan's error count, progress value and live usage statistics.
 */
using System;
using Services.Interfaces;

namespace Services.Settings
{
    public class ScanProgressStatus : IProgressStatus
    {
        public UInt32 ErrorCount { get; set; }

        public UsageStatisticsUtils liveStatistics { get; set; }
        public UInt32 ScanProgress { get; set; }
    }
}
