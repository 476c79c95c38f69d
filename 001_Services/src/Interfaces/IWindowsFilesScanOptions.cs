/*
 * Independent switches that select which Windows file categories a scan covers, from the Recycle
 * Bin and temporary files to logs and application caches.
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

        bool IsApplicationCacheEnabled { get; set; }
    }
}
