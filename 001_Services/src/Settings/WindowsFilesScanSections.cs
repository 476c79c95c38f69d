/*
 * Holds the on/off switches for the Windows file categories a cleanup covers, exposed through
 * IWindowsFilesScanOptions; each switch is independent.
 */
using Services.Interfaces;

namespace Services.Settings
{
    /// <summary>
    /// Which Windows file categories a scan covers.
    /// </summary>
    public class WindowsFilesScanSections : IWindowsFilesScanOptions
    {
        /// <summary>
        /// Standard set: every category on except application cache.
        /// </summary>
        public WindowsFilesScanSections()
        {
            IsRecycleBinEnabled = true;
            IsTemporaryFilesEnabled = true;
            IsClipboardEnabled = true;
            IsMemoryDumpFilesEnabled = true;
            IsCheckDiskFilesEnabled = true;
            IsWindowsLogFilesEnabled = true;
            IsApplicationCacheEnabled = false;
        }

        /// <summary>
        /// Sets all seven switches, application cache included, to one value; for example, false
        /// gives a set with every category off, which callers can then switch on one by one.
        /// </summary>
        public WindowsFilesScanSections(bool defaultValue)
        {
            IsRecycleBinEnabled = defaultValue;
            IsTemporaryFilesEnabled = defaultValue;
            IsClipboardEnabled = defaultValue;
            IsMemoryDumpFilesEnabled = defaultValue;
            IsCheckDiskFilesEnabled = defaultValue;
            IsWindowsLogFilesEnabled = defaultValue;
            IsApplicationCacheEnabled = defaultValue;
        }

        public bool IsRecycleBinEnabled { get; set; }
        public bool IsTemporaryFilesEnabled { get; set; }
        public bool IsClipboardEnabled { get; set; }
        public bool IsMemoryDumpFilesEnabled { get; set; }
        public bool IsCheckDiskFilesEnabled { get; set; }
        public bool IsWindowsLogFilesEnabled { get; set; }
        public bool IsApplicationCacheEnabled { get; set; }
    }
}
