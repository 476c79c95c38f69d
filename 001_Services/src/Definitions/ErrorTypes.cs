/*
 * One flat list of every problem kind the scans report, covering registry faults, shortcuts,
 * Windows junk, per-browser privacy items, spyware and application files.
 */
namespace Services.Definitions
{
	public enum ErrorTypes
	{
		/// <summary>
		/// Members take implicit values from zero in order, so NonExistentTypeLib is 0 and
		/// CustomFile is 71. Inserting or reordering members shifts every later number.
		/// </summary>
		NonExistentTypeLib,
		InvalidTypeLib,
		InvalidProgId,
		InvalidInterface,
		InvalidInprocServer,
		InvalidLocalServer,
		InvalidProxyStubClsid,
		InvalidAppID,
		InvalidDllSurrogate,
		InvalidFontReference,
		InvalidUninstallString,
		InvalidDllReference,
		InvalidAppPath,
		InvalidSoundReference,
		InvalidHelpFileReference,
		InvalidStartupReference,
		InvalidFileReference,
		InvalidShortcut,
		EmptyKey,
		DesktopShortcuts,
		StartMenuShortcuts,
		InvalidFileExtension,
		RecycleBinFiles,
		WindowsTemporaryFiles,
		ClipboardFiles,
		WindowsMemoryDumpFiles,
		CheckDiskFiles,
		WindowsLogFiles,
		RecentDocuments,
		OtherExplorerMRUs,
		ThumbnailCache,
		IETemporaryFiles,
		IETrackingCookies,
		IERecentlyTypedURLs,
		IEHistory,
		FirefoxInternetCache,
		FirefoxDBTrackingCookies,
		FirefoxFileTrackingCookies,
		FirefoxDownloadHistory,
		FirefoxURLHistory,
		FirefoxSavedPasswords,
		ChromeInternetCache,
		ChromeTrackingCookies,
		ChromeDBTrackingCookies,
		ChromeDownloadHistory,
		ChromeDBURLHistory,
		ChromeFileURLHistory,
		ChromeSavedPasswords,
		OperaInternetCache,
		OperaDBTrackingCookies,
		OperaTrackingCookies,
		OperaDownloadHistory,
		OperaDBURLHistory,
		OperaFileURLHistory,
		OperaSavedPasswords,
		EdgeInternetCache,
		EdgeInternetHistory,
		EdgeTrackingCookies,
		EdgeDownloadHistory,
		EdgeSessionData,
		BraveInternetCache,
		BraveTrackingCookies,
		BraveDBTrackingCookies,
		BraveDownloadHistory,
		BraveDBURLHistory,
		BraveFileURLHistory,
		BraveSavedPasswords,
		GenericActiveXCOMError,
		FileSpyware,
		FileApplication,
		RecentFileApplication,
		CustomFile,

		/// <summary>
		/// These four come after CustomFile and take 72 to 75, which leaves the numbers of all
		/// earlier members unchanged.
		/// </summary>
		VivaldiInternetCache,
		ApplicationCache,
		EdgeServiceWorkerStorage,
		EdgeDBTrackingCookies
	}
}
