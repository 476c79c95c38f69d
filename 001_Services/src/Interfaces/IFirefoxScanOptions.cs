/*
 * Firefox cleaning switches for cache, cookies, download and URL history, and saved passwords,
 * plus RaisePropertyChanged to announce changes.
 */
namespace Services.Interfaces
{
	public interface IFirefoxScanOptions
	{
		//Internet Cache
		bool IsFirefoxInternetCacheEnabled { get; set; }

		//Cookies
		bool IsFirefoxTrackingCookiesEnabled { get; set; }

		//History
		bool IsFirefoxDownloadHistoryEnabled { get; set; }
		bool IsFirefoxURLHistoryEnabled { get; set; }

		//Form Fill
		bool IsFirefoxSavedPasswordsEnabled { get; set; }
		
		void RaisePropertyChanged();
	}
}
