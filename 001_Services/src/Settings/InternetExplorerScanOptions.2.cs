/*
 * Holds four on/off flags for Internet Explorer scan categories. Both constructors set all four
 * flags alike: on by default, or to the given value. Setters raise no event, so callers use
 * RaisePropertyChanged after changing flags.
 */
namespace Services.Settings
{
    using Services.Interfaces;
    using System.ComponentModel;

    public class InternetExplorerScanOptions : IInternetExplorerScanOptions, INotifyPropertyChanged
    {
        public InternetExplorerScanOptions()
        {
            IsIETemporaryFilesEnabled = true;
            IsIETrackingCookiesEnabled = true;
            IsIERecentlyTypedURLsEnabled = true;
            IsIEHistoryDataEnabled = true;
        }

        public InternetExplorerScanOptions(bool defaultValue)
        {
            IsIETemporaryFilesEnabled = defaultValue;
            IsIETrackingCookiesEnabled = defaultValue;
            IsIERecentlyTypedURLsEnabled = defaultValue;
            IsIEHistoryDataEnabled = defaultValue;
        }


        public bool IsIETemporaryFilesEnabled { get; set; }

        public bool IsIETrackingCookiesEnabled { get; set; }

        public bool IsIERecentlyTypedURLsEnabled { get; set; }

        public bool IsIEHistoryDataEnabled { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged()
        {
            if (PropertyChanged != null)
            {
                // A null property name signals that all properties changed, so listeners re-read
                // all four flags.
                PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
        }

    }
}
