/*
 * Holds five on/off flags for Chrome scan categories. The parameterless constructor turns on all
 * of them except saved passwords, and the bool constructor sets all five to the given value.
 * Setting a flag raises no event, so callers change flags and then call RaisePropertyChanged to
 * report every property at once.
 */
namespace Services.Settings
{
    using Services.Interfaces;
    using System.ComponentModel;

    public class ChromeScanOptions: IChromeScanOptions, INotifyPropertyChanged
    {
        public ChromeScanOptions()
        {
            IsChromeInternetCacheEnabled = true;
            IsChromeTrackingCookiesEnabled = true;
            IsChromeDownloadHistoryEnabled = true;
            IsChromeURLHistoryEnabled = true;
            IsChromeSavedPasswordsEnabled = false;
        }

        public ChromeScanOptions(bool defaultValue)
        {
            IsChromeInternetCacheEnabled = defaultValue;
            IsChromeTrackingCookiesEnabled = defaultValue;
            IsChromeDownloadHistoryEnabled = defaultValue;
            IsChromeURLHistoryEnabled = defaultValue;
            IsChromeSavedPasswordsEnabled = defaultValue;
        }

        public bool IsChromeInternetCacheEnabled { get; set; }

        public bool IsChromeTrackingCookiesEnabled { get; set; }

        public bool IsChromeDownloadHistoryEnabled { get; set; }

        public bool IsChromeURLHistoryEnabled { get; set; }

        public bool IsChromeSavedPasswordsEnabled { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged()
        {
            if(PropertyChanged!=null)
            {
                // Under INotifyPropertyChanged a null property name means all properties changed,
                // so bound views re-read every flag.
                PropertyChanged(this,new PropertyChangedEventArgs(null));
            }
        }
    }
}
