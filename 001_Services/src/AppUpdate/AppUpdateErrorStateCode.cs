/*
 * Tells whether an app update failed while checking or while downloading.
 */
namespace Services.AppUpdate
{
	public enum AppUpdateErrorStateCode
	{
		CheckFailed,
		DownloadFailed,
	}
}
