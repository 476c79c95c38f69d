/*
 * Internet Explorer cleaning switches for temporary files, cookies, typed URLs and history, plus a
 * method to announce changes.
 */
namespace Services.Interfaces
{
	public interface IInternetExplorerScanOptions
	{
		//Internet History
		bool IsIETemporaryFilesEnabled { get; set; }

		//Cookies
		bool IsIETrackingCookiesEnabled { get; set; }

		//History
		bool IsIERecentlyTypedURLsEnabled { get; set; }
		bool IsIEHistoryDataEnabled { get; set; }
		
		void RaisePropertyChanged();
	}
}
