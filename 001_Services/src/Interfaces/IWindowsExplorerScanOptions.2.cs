/*
 * Declares the Windows Explorer cleaning toggles; unlike the browser options, it has no notify
 * method.
 */
namespace Services.Interfaces
{
    public interface IWindowsExplorerScanOptions
    {
        bool IsRecentDocumentsEnabled { get; set; }

        bool IsOtherExplorerMRUsEnabled { get; set; }

        bool IsThumbnailCacheEnabled { get; set; }

        bool IsDesktopShortcutsEnabled { get; set; }

        bool IsStartMenuShortcutsEnabled { get; set; }
    }
}
