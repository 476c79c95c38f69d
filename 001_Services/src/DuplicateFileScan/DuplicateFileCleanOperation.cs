/*
 * Stages reported while duplicate files are removed, ending with Completed.
 */
namespace Services.DuplicateFileScan
{
	public enum DuplicateFileCleanOperation
	{
		Deleting,
		Deleted,
		Completed
	}
}
