/*
 * Holds this browser's scan switches. The parameterless constructor turns on cache, history,
 * tracking cookies, download history and session data, and the bool constructor sets those five to
 * one value.
 */
using System.ComponentModel;
using Services.Interfaces;

namespace Services.Settings
{
    public class EdgeScanOptions : IEdgeScanOptions, INotifyPropertyChanged
    {
        public EdgeScanOptions()
        {
            this.IsEdgeInternetCacheEnabled = true;
            this.IsEdgeInternetHistoryEnabled = true;
            this.IsEdgeTrackingCookiesEnabled = true;
            this.IsEdgeDownloadHistoryEnabled = true;
            this.IsEdgeSessionDataEnabled = true;
        }

        public EdgeScanOptions(bool defaultValue)
        {
            this.IsEdgeInternetCacheEnabled = defaultValue;
            this.IsEdgeInternetHistoryEnabled = defaultValue;
            this.IsEdgeTrackingCookiesEnabled = defaultValue;
            this.IsEdgeDownloadHistoryEnabled = defaultValue;
            this.IsEdgeSessionDataEnabled = defaultValue;
        }

        public bool IsEdgeInternetCacheEnabled { get; set; }
        public bool IsEdgeInternetHistoryEnabled { get; set; }
        public bool IsEdgeTrackingCookiesEnabled { get; set; }
        public bool IsEdgeDownloadHistoryEnabled { get; set; }
        public bool IsEdgeSessionDataEnabled { get; set; }
        /// <summary>
        /// Neither constructor sets the service-worker switch, so it starts false either way.
        /// </summary>
        public bool IsEdgeServiceWorkerEnabled { get; set; }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Announces a change to all properties at once through a null name, since the setters
        /// raise nothing.
        /// </summary>
        public void RaisePropertyChanged()
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(null));
        }
    }
}
