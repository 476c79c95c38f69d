/*
 * Holds this browser's scan switches. The parameterless constructor turns on cache, tracking
 * cookies, download history and URL history and leaves saved passwords off, while the bool
 * constructor sets all five to one value.
 */
using System.ComponentModel;
using Services.Interfaces;

namespace Services.Settings
{
    public class OperaScanOptions : IOperaScanOptions, INotifyPropertyChanged
    {
        public OperaScanOptions()
        {
            this.IsOperaInternetCacheEnabled = true;
            this.IsOperaTrackingCookiesEnabled = true;
            this.IsOperaDownloadHistoryEnabled = true;
            this.IsOperaURLHistoryEnabled = true;
            this.IsOperaSavedPasswordsEnabled = false;
        }

        public OperaScanOptions(bool defaultValue)
        {
            this.IsOperaInternetCacheEnabled = defaultValue;
            this.IsOperaTrackingCookiesEnabled = defaultValue;
            this.IsOperaDownloadHistoryEnabled = defaultValue;
            this.IsOperaURLHistoryEnabled = defaultValue;
            this.IsOperaSavedPasswordsEnabled = defaultValue;
        }

        public bool IsOperaInternetCacheEnabled { get; set; }
        public bool IsOperaTrackingCookiesEnabled { get; set; }
        public bool IsOperaDownloadHistoryEnabled { get; set; }
        public bool IsOperaURLHistoryEnabled { get; set; }

        /// <summary>
        /// Backing field for the saved-passwords switch; the property below reads and writes it
        /// with no other logic, like the auto-properties above.
        /// </summary>
        bool myVar;

        public bool IsOperaSavedPasswordsEnabled
        {
            get { return myVar; }
            set { myVar = value; }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Announces a change to all properties through a null name; the setters, including the
        /// saved-passwords one, raise nothing.
        /// </summary>
        public void RaisePropertyChanged()
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(null));
        }    
    }
}
