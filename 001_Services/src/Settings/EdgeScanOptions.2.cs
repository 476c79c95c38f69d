/*
 * Holds five on/off flags for Edge scan categories. Unlike the Chrome, Firefox and Opera options,
 * the parameterless constructor turns on all five, and the bool constructor sets them all to one
 * value. Setters raise no event, so callers change flags and then call RaisePropertyChanged.
 */
namespace Services.Settings
{
    using Services.Interfaces;
    using System.ComponentModel;

    public class EdgeScanOptions : IEdgeScanOptions, INotifyPropertyChanged
    {
        public EdgeScanOptions()
        {
            IsEdgeInternetCacheEnabled = true;
            IsEdgeInternetHistoryEnabled = true;
            IsEdgeTrackingCookiesEnabled = true;
            IsEdgeDownloadHistoryEnabled = true;
            IsEdgeSessionDataEnabled = true;
        }

        public EdgeScanOptions(bool defaultValue)
        {
            IsEdgeInternetCacheEnabled = defaultValue;
            IsEdgeInternetHistoryEnabled = defaultValue;
            IsEdgeTrackingCookiesEnabled = defaultValue;
            IsEdgeDownloadHistoryEnabled = defaultValue;
            IsEdgeSessionDataEnabled = defaultValue;
        }

        public bool IsEdgeInternetCacheEnabled { get; set; }

        public bool IsEdgeInternetHistoryEnabled { get; set; }

        public bool IsEdgeTrackingCookiesEnabled { get; set; }

        public bool IsEdgeDownloadHistoryEnabled { get; set; }

        public bool IsEdgeSessionDataEnabled { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged()
        {
            if (PropertyChanged != null)
            {
                // A null property name tells listeners that every property may have changed, so a
                // single call covers all five flags.
                PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
        }
    }
}
