/*
 * Holds five switches for cleaning recent documents, other Explorer MRU lists, the thumbnail cache
 * and the desktop and Start menu shortcuts. All five are on by default, or set to the one value
 * passed in. Unlike the browser option classes, it has no change notification.
 */
using Services.Interfaces;

namespace Services.Settings
{
    public class WindowsExplorerScanOptions : IWindowsExplorerScanOptions
    {
        public WindowsExplorerScanOptions()
        {
            this.IsRecentDocumentsEnabled = true;
            this.IsOtherExplorerMRUsEnabled = true;
            this.IsThumbnailCacheEnabled = true;
            this.IsDesktopShortcutsEnabled = true;
            this.IsStartMenuShortcutsEnabled = true;
        }

        public WindowsExplorerScanOptions(bool defaultValue)
        {
            this.IsRecentDocumentsEnabled = defaultValue;
            this.IsOtherExplorerMRUsEnabled = defaultValue;
            this.IsThumbnailCacheEnabled = defaultValue;
            this.IsDesktopShortcutsEnabled = defaultValue;
            this.IsStartMenuShortcutsEnabled = defaultValue;
        }

        public bool IsRecentDocumentsEnabled { get; set; }
        public bool IsOtherExplorerMRUsEnabled { get; set; }
        public bool IsThumbnailCacheEnabled { get; set; }
        public bool IsDesktopShortcutsEnabled { get; set; }
        public bool IsStartMenuShortcutsEnabled { get; set; }
    }
}
