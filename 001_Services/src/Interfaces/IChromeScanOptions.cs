/*
 * Chrome cleaning switches for cache, cookies, download and URL history, and saved passwords. The
 * Vivaldi cache switch also lives here, and RaisePropertyChanged announces changes.
 */
namespace Services.Interfaces
{
	public interface IChromeScanOptions
	{
		//Internet Cache
		bool IsChromeInternetCacheEnabled { get; set; }

		//Cookies
		bool IsChromeTrackingCookiesEnabled { get; set; }

		//History
		bool IsChromeDownloadHistoryEnabled { get; set; }
		bool IsChromeURLHistoryEnabled { get; set; }

		//Vivaldi
		bool IsVivaldiInternetCacheEnabled { get; set; }

		//Form Fill
		bool IsChromeSavedPasswordsEnabled { get; set; }
		
		void RaisePropertyChanged();
	}
}
