/*
 * Snapshot of file-scan progress: counts, the current file and category, and the total size
 * converted to megabytes.
 */
using System;

namespace Services.Models
{
    public class FileScanProgressStatus
    {
        public uint ScannedFilesCount { get; private set; }
        public string CurrentFile { get; private set; }
        public uint ErrorsCount { get; private set; }
        public double TotalFileSize { get; private set; }
        public string CurrentlyScannedCategory { get; private set; }

        public FileScanProgressStatus(string currentCategory, uint errors, uint scannedFiles, string currentFile, ulong totalFileSize)
        {
            ScannedFilesCount = scannedFiles;
            CurrentFile = currentFile;
            // Converts bytes to megabytes rounded to two places; for example, 5,242,880 gives 5.0
            // and 1,572,864 gives 1.5.
            TotalFileSize = Math.Round(totalFileSize / 1024.0 / 1024.0, 2);
            ErrorsCount = errors;
            CurrentlyScannedCategory = currentCategory;
        }
    }
}
