/*
 * Tags which kind of progress event an app scan raises.
 */
namespace Services.AppScanner
{
	public enum AppScanProgressEventTpye
	{
		ProgresMessage,
		ScanProgress,
		JunkFileErrors,
		RecentFileErrors,
		RegistryErrors,
		DatabaseErrors
	}
}
