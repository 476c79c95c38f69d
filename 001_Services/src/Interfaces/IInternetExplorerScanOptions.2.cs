/*
 * Declares the Internet Explorer cleaning toggles, one settable boolean per data category, plus
 * RaisePropertyChanged for notification.
 */
namespace Services.Interfaces
{
    public interface IInternetExplorerScanOptions
    {
        bool IsIETemporaryFilesEnabled { get; set; }

        bool IsIETrackingCookiesEnabled { get; set; }

        bool IsIERecentlyTypedURLsEnabled { get; set; }

        bool IsIEHistoryDataEnabled { get; set; }

        void RaisePropertyChanged();
    }
}
