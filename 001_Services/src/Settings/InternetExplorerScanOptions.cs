/*
 * Holds four scan switches for this browser: temporary files, tracking cookies, typed URLs and
 * history. All four are on by default, or all set to the one value passed to the bool constructor.
 */
using System.ComponentModel;
using Services.Interfaces;

namespace Services.Settings
{
    public class InternetExplorerScanOptions : IInternetExplorerScanOptions, INotifyPropertyChanged
    {
        public InternetExplorerScanOptions()
        {
            this.IsIETemporaryFilesEnabled = true;
            this.IsIETrackingCookiesEnabled = true;
            this.IsIERecentlyTypedURLsEnabled = true;
            this.IsIEHistoryDataEnabled = true;
        }

        public InternetExplorerScanOptions(bool defaultValue)
        {
            this.IsIETemporaryFilesEnabled = defaultValue;
            this.IsIETrackingCookiesEnabled = defaultValue;
            this.IsIERecentlyTypedURLsEnabled = defaultValue;
            this.IsIEHistoryDataEnabled = defaultValue;
        }

        public bool IsIETemporaryFilesEnabled { get; set; }
        public bool IsIETrackingCookiesEnabled { get; set; }
        public bool IsIERecentlyTypedURLsEnabled { get; set; }
        public bool IsIEHistoryDataEnabled { get; set; }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Announces a change to all properties through a null name, as the setters raise nothing.
        /// </summary>
        public void RaisePropertyChanged()
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(null));
        }        
    }
}
