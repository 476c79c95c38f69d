/*
 * Brave cleaning switches for cache, cookies, download and URL history, and saved passwords, plus
 * RaisePropertyChanged to announce changes.
 */
namespace Services.Interfaces
{
	public interface IBraveScanOptions
	{
		//Internet Cache
		bool IsBraveInternetCacheEnabled { get; set; }

		//Cookies
		bool IsBraveTrackingCookiesEnabled { get; set; }

		//History
		bool IsBraveDownloadHistoryEnabled { get; set; }
		bool IsBraveURLHistoryEnabled { get; set; }

		//Form Fill
		bool IsBraveSavedPasswordsEnabled { get; set; }
		
		void RaisePropertyChanged();
	}
}
