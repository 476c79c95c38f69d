/*
 * Holds five on/off flags for Firefox scan categories. The parameterless constructor enables all
 * of them except saved passwords, while the bool constructor gives all five the same value. The
 * auto-properties raise nothing when set, so callers set flags first and then call
 * RaisePropertyChanged once.
 */
namespace Services.Settings
{
    using Services.Interfaces;    
    using System.ComponentModel;

    public class FirefoxScanOptions: IFirefoxScanOptions, INotifyPropertyChanged
    {
        public FirefoxScanOptions()
        {
            IsFirefoxInternetCacheEnabled = true;
            IsFirefoxTrackingCookiesEnabled = true;
            IsFirefoxDownloadHistoryEnabled = true;
            IsFirefoxURLHistoryEnabled = true;
            IsFirefoxSavedPasswordsEnabled = false;
        }

        public FirefoxScanOptions(bool defaultValue)
        {
            IsFirefoxInternetCacheEnabled = defaultValue;
            IsFirefoxTrackingCookiesEnabled = defaultValue;
            IsFirefoxDownloadHistoryEnabled = defaultValue;
            IsFirefoxURLHistoryEnabled = defaultValue;
            IsFirefoxSavedPasswordsEnabled = defaultValue;
        }

        public bool IsFirefoxInternetCacheEnabled { get; set; }

        public bool IsFirefoxTrackingCookiesEnabled { get; set; }

        public bool IsFirefoxDownloadHistoryEnabled { get; set; } 
    
        public bool IsFirefoxURLHistoryEnabled { get; set; }

        public bool IsFirefoxSavedPasswordsEnabled { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged()
        {
            if (PropertyChanged != null)
            {
                // Passing a null property name reports a change to every property, which makes
                // bound views refresh all flags together.
                PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
        }
    }
}
