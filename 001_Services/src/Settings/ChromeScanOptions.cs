/*
 * Holds this browser's scan switches, with two ways to set them. The parameterless constructor
 * turns on cache, tracking cookies, download history, URL history and the extra cache switch, but
 * leaves saved passwords off. The bool constructor sets all six to one value.
 */
using System.ComponentModel;
using Services.Interfaces;

namespace Services.Settings
{
    public class ChromeScanOptions : IChromeScanOptions, INotifyPropertyChanged
    {
        public ChromeScanOptions()
        {                 
            this.IsChromeInternetCacheEnabled = true;
            this.IsChromeTrackingCookiesEnabled = true;
            this.IsChromeDownloadHistoryEnabled = true;
            this.IsChromeURLHistoryEnabled = true;
            // Saved passwords stay off by default, unlike every other switch here.
            this.IsChromeSavedPasswordsEnabled = false;

            this.IsVivaldiInternetCacheEnabled = true;
        }

        public ChromeScanOptions(bool defaultValue)
        {          
            this.IsChromeInternetCacheEnabled = defaultValue;
            this.IsChromeTrackingCookiesEnabled = defaultValue;
            this.IsChromeDownloadHistoryEnabled = defaultValue;
            this.IsChromeURLHistoryEnabled = defaultValue;
            this.IsChromeSavedPasswordsEnabled = defaultValue;

            this.IsVivaldiInternetCacheEnabled = defaultValue;
        }

        public bool IsChromeInternetCacheEnabled { get; set; }
        public bool IsChromeTrackingCookiesEnabled { get; set; }
        public bool IsChromeDownloadHistoryEnabled { get; set; }
        public bool IsChromeURLHistoryEnabled { get; set; }
        public bool IsChromeSavedPasswordsEnabled { get; set; }
        public bool IsVivaldiInternetCacheEnabled { get; set; }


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
