/*
 * Stages of the app update flow, from Start through to download failure.
 */
namespace Services.Interfaces
{
	public enum AppUpdateStateCode
	{
		Start,
		CheckingForNewVersion,
		CheckingFailed,
		UpdateAvailable,
		Downloading,
		DownloadingFailed,
	}
}
