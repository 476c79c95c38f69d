/*
 * Holds the on/off switches that pick which Windows file areas a scan covers: the recycle bin,
 * temporary files, the clipboard, memory dumps, check-disk files and Windows logs.
 */
using Services.Interfaces;

namespace Services.Settings
{
    public class WindowsFilesScanSections : IWindowsFilesScanOptions
    {
        /// <summary>
        /// The default constructor turns every area on.
        /// </summary>
        public WindowsFilesScanSections()
        {
            IsRecycleBinEnabled = true;
            IsTemporaryFilesEnabled = true;
            IsClipboardEnabled = true;
            IsMemoryDumpFilesEnabled = true;
            IsCheckDiskFilesEnabled = true;
            IsWindowsLogFilesEnabled = true;
        }

        /// <summary>
        /// Sets all six switches to the one given value, so false gives a scan with every area
        /// turned off.
        /// </summary>
        public WindowsFilesScanSections(bool defaultValue)
        {
            IsRecycleBinEnabled = defaultValue;
            IsTemporaryFilesEnabled = defaultValue;
            IsClipboardEnabled = defaultValue;
            IsMemoryDumpFilesEnabled = defaultValue;
            IsCheckDiskFilesEnabled = defaultValue;
            IsWindowsLogFilesEnabled = defaultValue;
        }

        #region IWindowsFilesScanSection

        public bool IsRecycleBinEnabled { get; set; }
        public bool IsTemporaryFilesEnabled { get; set; }
        public bool IsClipboardEnabled { get; set; }
        public bool IsMemoryDumpFilesEnabled { get; set; }
        public bool IsCheckDiskFilesEnabled { get; set; }
        public bool IsWindowsLogFilesEnabled { get; set; }

        #endregion
    }
}
