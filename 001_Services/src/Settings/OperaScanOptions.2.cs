/*
 * Holds five on/off flags for Opera scan categories. Saved passwords start off in the
 * parameterless constructor, and the bool constructor sets all five to one value. That flag is
 * stored in the field myVar but acts like the auto-properties. Changes are reported only when
 * RaisePropertyChanged is called.
 */
namespace Services.Settings
{
    using System.ComponentModel;
    using Services.Interfaces;

    public class OperaScanOptions: IOperaScanOptions, INotifyPropertyChanged
    {
        
        public OperaScanOptions()
        {
            IsOperaInternetCacheEnabled = true;
            IsOperaTrackingCookiesEnabled = true;
            IsOperaDownloadHistoryEnabled = true;
            IsOperaURLHistoryEnabled = true;
            IsOperaSavedPasswordsEnabled = false;
        }

        public OperaScanOptions(bool defaultValue)
        {
            IsOperaInternetCacheEnabled = defaultValue;
            IsOperaTrackingCookiesEnabled = defaultValue;
            IsOperaDownloadHistoryEnabled = defaultValue;
            IsOperaURLHistoryEnabled = defaultValue;
            IsOperaSavedPasswordsEnabled = defaultValue;
        }

        public bool IsOperaInternetCacheEnabled { get; set; }

        public bool IsOperaTrackingCookiesEnabled { get; set; }

        public bool IsOperaDownloadHistoryEnabled { get; set; }

        public bool IsOperaURLHistoryEnabled { get; set; }

        /// <summary>
        /// Plain pass-through to myVar, with no change notification.
        /// </summary>
        private bool myVar; public bool IsOperaSavedPasswordsEnabled
        {
            get { return myVar; }
            set { myVar = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged()
        {
            if (PropertyChanged != null)
            {
                // A null property name reports every property as changed in a single event.
                PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
        }
    }
}
