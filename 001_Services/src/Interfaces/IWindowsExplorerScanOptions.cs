/*
 * Independent on/off switches that choose which Explorer traces a scan covers, from
 * recent-document lists to shortcut folders.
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
