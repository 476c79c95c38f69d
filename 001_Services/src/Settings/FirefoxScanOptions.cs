/*
 * Holds this browser's scan switches. The parameterless constructor turns on cache, tracking
 * cookies, download history and URL history, and the bool constructor sets all five, passwords
 * included, to one value.
 */
using System.ComponentModel;
using Services.Interfaces;

namespace Services.Settings
{
    public class FirefoxScanOptions : IFirefoxScanOptions, INotifyPropertyChanged
    {
        public FirefoxScanOptions()
        {
            this.IsFirefoxInternetCacheEnabled = true;
            this.IsFirefoxTrackingCookiesEnabled = true;
            this.IsFirefoxDownloadHistoryEnabled = true;
            this.IsFirefoxURLHistoryEnabled = true;
            // Saved passwords stay off by default, unlike the other four switches.
            this.IsFirefoxSavedPasswordsEnabled = false;
        }

        public FirefoxScanOptions(bool defaultValue)
        {
            this.IsFirefoxInternetCacheEnabled = defaultValue;
            this.IsFirefoxTrackingCookiesEnabled = defaultValue;
            this.IsFirefoxDownloadHistoryEnabled = defaultValue;
            this.IsFirefoxURLHistoryEnabled = defaultValue;
            this.IsFirefoxSavedPasswordsEnabled = defaultValue;
        }

        public bool IsFirefoxInternetCacheEnabled { get; set; }
        public bool IsFirefoxTrackingCookiesEnabled { get; set; }
        public bool IsFirefoxDownloadHistoryEnabled { get; set; }
        public bool IsFirefoxURLHistoryEnabled { get; set; }
        public bool IsFirefoxSavedPasswordsEnabled { get; set; }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Announces a change to all properties at once through a null name; call it after setting
        /// switches, since the setters raise nothing.
        /// </summary>
        public void RaisePropertyChanged()
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(null));
        }
    }
}
