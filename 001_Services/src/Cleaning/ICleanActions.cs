/*
 * System-level side actions a cleaning run can call; the bool-returning ones report success.
 */
namespace Services.Cleaning
{
	public interface ICleanActions
	{
		bool ClipboardHasData();
		bool EmptyClipboard();
		bool FlushDns();
		bool ResetNetworkUsage(string sruFolder);
		void EnvironmentChanged();
	}
}
