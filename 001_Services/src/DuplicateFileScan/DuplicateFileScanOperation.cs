/*
 * Stages that a duplicate-file scan reports in order, ending with Completed.
 */
namespace Services.DuplicateFileScan
{
	public enum DuplicateFileScanOperation
	{
		AnalyzingFolders,
		AnalyzingFiles,
		ScanningFiles,
		Completed
	}
}
