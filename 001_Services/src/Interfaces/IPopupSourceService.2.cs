namespace Services.Interfaces
{
    /// <summary>
    /// Shared state describing which popup was shown and in what context.
    /// </summary>
    public interface IPopupSourceService
    {
        string SourcePopup { get; set; }

        bool IsFreeScan { get; set; }

        bool IsLorvoDor { get; set; }

        bool IsTelranix { get; set; }

        bool IsSecondUpdateAvailablePopup { get; set; }

        /// <summary>
        /// Notification count is held as a string, not a number.
        /// </summary>
        string ScanNotificationCount { get; set; }
    }
}
