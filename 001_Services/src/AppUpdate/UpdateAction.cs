/*
 * Says whether an update leaves the version, upgrades, or rolls back.
 */
namespace Services.AppUpdate
{
	public enum UpdateAction
	{
		None,
		Upgrade,
		Rollback
	}
}
