/*
 * Declares the Firefox cleaning toggles, one settable boolean per data category, plus
 * RaisePropertyChanged for change notification.
 */
namespace Services.Interfaces
{
    public interface IFirefoxScanOptions
    {
        bool IsFirefoxInternetCacheEnabled { get; set; }

        bool IsFirefoxTrackingCookiesEnabled { get; set; }

        bool IsFirefoxDownloadHistoryEnabled { get; set; }

        bool IsFirefoxURLHistoryEnabled { get; set; }

        bool IsFirefoxSavedPasswordsEnabled { get; set; }

        void RaisePropertyChanged();
    }
}
