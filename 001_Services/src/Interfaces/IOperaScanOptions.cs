/*
 * Opera cleaning switches for cache, cookies, download and URL history, and saved passwords, plus
 * RaisePropertyChanged to announce changes.
 */
namespace Services.Interfaces
{
	public interface IOperaScanOptions
	{
		//Internet Cache
		bool IsOperaInternetCacheEnabled { get; set; }

		//Cookies
		bool IsOperaTrackingCookiesEnabled { get; set; }

		//History
		bool IsOperaDownloadHistoryEnabled { get; set; }
		bool IsOperaURLHistoryEnabled { get; set; }

		//Form Fill
		bool IsOperaSavedPasswordsEnabled { get; set; }
		
		void RaisePropertyChanged();
	}
}
