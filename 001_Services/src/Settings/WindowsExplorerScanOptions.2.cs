/*
 * Holds five on/off flags for Windows Explorer cleanup categories, which are all on by default or
 * all set to one value by the bool constructor. Unlike the browser option classes, it does not
 * implement INotifyPropertyChanged, so changing a flag sends no notification.
 */
namespace Services.Settings
{
    using Services.Interfaces;


    public class WindowsExplorerScanOptions : IWindowsExplorerScanOptions{
	
	  public WindowsExplorerScanOptions()
      {
          IsRecentDocumentsEnabled = true;
          IsOtherExplorerMRUsEnabled = true;
          IsThumbnailCacheEnabled = true;
          IsDesktopShortcutsEnabled = true;
          IsStartMenuShortcutsEnabled = true;
      }

      public WindowsExplorerScanOptions(bool defaultValue)
      {
          IsRecentDocumentsEnabled = defaultValue;
          IsOtherExplorerMRUsEnabled = defaultValue;
          IsThumbnailCacheEnabled = defaultValue;
          IsDesktopShortcutsEnabled = defaultValue;
          IsStartMenuShortcutsEnabled = defaultValue;
      }

      public bool IsRecentDocumentsEnabled { get; set; }

      public bool IsOtherExplorerMRUsEnabled { get; set; }

      public bool IsThumbnailCacheEnabled { get; set; }

      public bool IsDesktopShortcutsEnabled { get; set; }

      public bool IsStartMenuShortcutsEnabled { get; set; }

      
    }
}
