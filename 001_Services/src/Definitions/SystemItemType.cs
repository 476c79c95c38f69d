/*
 * Kinds of system entry a report can hold: startup and Run-key entries, Internet Explorer settings
 * and zones, ini and Winlogon hooks, and shell, protocol, service and network extension points.
 * Values are implicit from zero.
 */
namespace Services.Definitions
{
	public enum SystemItemType
	{
		RegistryStartupItem,
		DummyStartupItem,
		StartupFolderItem,
		IEBHOItem,
		IEExtensionItem,
		IEToolbarItem,
		IEConfigItem,
		StartupItem,
		SystemInIShell,
		WinIniRun,
		WinIniLoad,
		WinLogon,
		REGSystemIni,
		REGWinIni,
		TCPIPParameters,
		/// <summary>
		/// The Run-family variants follow here; counted from RegistryStartupItem at 0,
		/// RegistryRunOnceStartupItem is 15.
		/// </summary>
		RegistryRunOnceStartupItem,
		RegistryRunOnceExStartupItem,
		RegistryRunServicesOnceStartupItem,
		RegistryRunServicesStartupItem,
		RegistryPoliciesRunStartupItem,
		WinLogonUserInitItems,
		ControlIniSetting,
		IERestrictionItems,
		DisabledRegistryTools,
		IEExtraMenuItem,
		OptionsGroupItem,
		DefaultURLPrefix,
		IEWebSetting,
		IETrustedDomain,
		IETrustedZone,
		IEDefaultProtocols,
		ProtocolHandler,
		DownloadedProgramFiles,
		ProtocolFilter,
		IEStyleSheet,
		AppInitDlls,
		WinLogonNotify,
		ShellServiceObject,
		SharedTaskSchedulerObject,
		WindowsService,
		WinsockLSP
	}
}
