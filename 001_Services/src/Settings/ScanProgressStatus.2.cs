/*
 * Carries scan progress: an error count, a progress value and a UsageStatisticsUtils object, all
 * plain settable properties.
 */
namespace Services.Settings
{
    using Services.Interfaces;

    public class ScanProgressStatus : IProgressStatus
    {
        public uint ErrorCount{get;set;}

        public UsageStatisticsUtils liveStatistics{get;set;}

        public uint ScanProgress{get;set;}

        public ScanProgressStatus()
        {
        }

    }
}
