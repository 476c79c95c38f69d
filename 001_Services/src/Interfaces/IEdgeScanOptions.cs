/*
 * Edge cleaning switches for cache, history, cookies, downloads, session data and service worker
 * storage, plus RaisePropertyChanged to announce changes.
 */
namespace Services.Interfaces
{
	public interface IEdgeScanOptions
	{
		//Internet Cache
		bool IsEdgeInternetCacheEnabled { get; set; }
		
		//Internet History
		bool IsEdgeInternetHistoryEnabled { get; set; }

		//Cookies
		bool IsEdgeTrackingCookiesEnabled { get; set; }
		
		//Downloads
		bool IsEdgeDownloadHistoryEnabled { get; set; }
		
		//Session Data
		bool IsEdgeSessionDataEnabled { get; set; }
		
		//ServiceWorker
		bool IsEdgeServiceWorkerEnabled { get; set; }
		
		void RaisePropertyChanged();
	}
}
