/*
 * Declares the progress data shared by scans: an error count, live statistics and a progress
 * value.
 */
using Services.Models;

namespace Services.Interfaces
{
    public interface IProgressStatus
    {
        uint ErrorCount { get; set; }

        UsageStatisticsUtils liveStatistics { get; set; }

        uint ScanProgress { get; set; }
    }
}
