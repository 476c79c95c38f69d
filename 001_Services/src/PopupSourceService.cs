// ReSharper disable once CheckNamespace

using Services.Interfaces;

namespace Services
{
    /// <summary>
    /// Holds state only, with no logic. Each property stays null or false until a caller assigns
    /// it.
    /// </summary>
    public class PopupSourceService : IPopupSourceService
    {
        public string SourcePopup {get;set;}
        public bool IsFreeScan {get;set;}
        public bool IsIronSource { get; set; }
        public bool IsLorvoDor { get; set; }
        public bool IsTelranix {get;set;}
        public bool IsSecondUpdateAvailablePopup { get; set; }
        /// <summary>
        /// This is a string rather than a number, so readers must parse it themselves.
        /// </summary>
        public string ScanNotificationCount { get; set;}
}
}
