/*
 * Risk status given to a startup item; Safe is zero, so an unset status reads as Safe.
 */
namespace Services.Definitions
{
	public enum StartupItemStatus
	{
		Safe,
		// Do not "clean"
		Unwanted,
		// Marked for cleaning (deletion)
		Unknown // Can not determine risk based on hash lookup (not matching definition though)
	}
}
