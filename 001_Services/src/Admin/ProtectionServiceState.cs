/*
 * States the protection service can be reported in; Running is zero.
 */
namespace Services.Admin
{
	public enum ProtectionServiceState
	{
		Running,
		Starting,
		Stopped,
		Disabled,
		Missing,
		Broken,
		Unknown
	}
}
