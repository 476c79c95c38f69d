/*
 * How much of a deleted file can still be recovered.
 */
namespace Services.FileRecovery
{
	public enum RecoveryChance
	{
		Excellent,
		Partial,
		Overwritten
	}
}
