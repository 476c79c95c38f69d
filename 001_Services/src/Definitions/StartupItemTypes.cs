/*
 * Kinds of startup entry and browser add-on that the startup scan lists, numbered from
 * StartupRegistryItem at 0.
 */
namespace Services.Definitions
{
	public enum StartupItemTypes
	{
		StartupRegistryItem,
		// Under HKLM/HKCU which is NOT \Wow6432Node (32bit registry path)
		StartupFileItem,
		// Under registry key is a local file, but not in user's startup folder
		IEActiveXItem,
		// Under \Microsoft\Windows\CurrentVersion\\Ext\\Settings
		IEBHOItem,
		/// <summary>
		/// The add-on kinds continue here, running on from IEBHOItem at 3 up to EdgeExtensionItem
		/// at 12.
		/// </summary>
		IEExtensionItem,
		IEToolbarItem,
		ChromeAddonExtensionItem,
		ChromeAddonAppItem,
		ChromeAddonPluginItem,
		FirefoxExtension,
		FirefoxPlugin,
		OperaAddonExtensionItem,
		EdgeExtensionItem
	}
}
