/*
 * Common progress fields: error count, live statistics and scan progress.
 */
namespace Services.Interfaces
{
	public interface IProgressStatus
	{
		uint ErrorCount { get; set; }
		UsageStatisticsUtils liveStatistics { get; set; }
		uint ScanProgress { get; set; }
	}
}
