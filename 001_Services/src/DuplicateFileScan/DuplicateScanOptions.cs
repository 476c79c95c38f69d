/*
 * Options for a duplicate-file scan.
 */
namespace Services.DuplicateFileScan
{
	public class DuplicateScanOptions
	{
	}
}
