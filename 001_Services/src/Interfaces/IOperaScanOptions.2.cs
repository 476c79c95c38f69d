namespace Services.Interfaces
{
    /// <summary>
    /// Opera cleanup toggles, one per data kind.
    /// </summary>
    public interface IOperaScanOptions
    {
        bool IsOperaInternetCacheEnabled { get; set; }

        bool IsOperaTrackingCookiesEnabled { get; set; }

        bool IsOperaDownloadHistoryEnabled { get; set; }

        bool IsOperaURLHistoryEnabled { get; set; }

        bool IsOperaSavedPasswordsEnabled { get; set; }

        /// <summary>
        /// Raises change notification for the whole options set.
        /// </summary>
        void RaisePropertyChanged();
    }
}
