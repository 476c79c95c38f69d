/*
 * Holds the current AppUpdateState so that parts of the app can share it.
 */
using Services.AppUpdate;

namespace Services.Interfaces
{
	public interface IAppUpdateStateService
	{
		AppUpdateState State { get; set; }
	}
}
