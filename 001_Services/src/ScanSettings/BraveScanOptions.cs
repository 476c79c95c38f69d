/*
 * Holds this browser's scan switches. The constructor turns on cache, tracking cookies, download
 * history and URL history and leaves saved passwords off.
 */
using System.ComponentModel;
using Services.Interfaces;

namespace Services.ScanSettings
{
    public class BraveScanOptions : IBraveScanOptions, INotifyPropertyChanged
    {
        public BraveScanOptions()
        {
            this.IsBraveInternetCacheEnabled = true;
            this.IsBraveTrackingCookiesEnabled = true;
            this.IsBraveDownloadHistoryEnabled = true;
            this.IsBraveURLHistoryEnabled = true;
            // Saved passwords stay off by default, unlike every other switch here.
            this.IsBraveSavedPasswordsEnabled = false;
        }

        public bool IsBraveInternetCacheEnabled { get; set; }
        public bool IsBraveTrackingCookiesEnabled { get; set; }
        public bool IsBraveDownloadHistoryEnabled { get; set; }
        public bool IsBraveURLHistoryEnabled { get; set; }
        public bool IsBraveSavedPasswordsEnabled { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with a null name, which tells bindings that every property may
        /// have changed. The setters raise nothing themselves, so this has to be called after
        /// switches change.
        /// </summary>
        public void RaisePropertyChanged()
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(null));
        }
    }
}
