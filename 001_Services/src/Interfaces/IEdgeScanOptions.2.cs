/*
 * Declares the Edge cleaning toggles, one settable boolean per data type, plus
 * RaisePropertyChanged for change notification.
 */
namespace Services.Interfaces
{
    public interface IEdgeScanOptions
    {
        bool IsEdgeInternetCacheEnabled { get; set; }

        bool IsEdgeInternetHistoryEnabled { get; set; }

        bool IsEdgeTrackingCookiesEnabled { get; set; }

        bool IsEdgeDownloadHistoryEnabled { get; set; }

        bool IsEdgeSessionDataEnabled { get; set; }

        void RaisePropertyChanged();
    }
}
