/*
 * Declares the Windows files cleaning toggles, one settable boolean per category, with no change
 * notification method.
 */
namespace Services.Interfaces
{
    public interface IWindowsFilesScanOptions
    {
        bool IsRecycleBinEnabled { get; set; }

        bool IsTemporaryFilesEnabled { get; set; }

        bool IsClipboardEnabled { get; set; }

        bool IsMemoryDumpFilesEnabled { get; set; }

        bool IsCheckDiskFilesEnabled { get; set; }

        bool IsWindowsLogFilesEnabled { get; set; }
    }
}
