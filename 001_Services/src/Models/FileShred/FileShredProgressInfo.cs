/*
 * Reports shredding progress for one file: its path, its index within the run, the run's total
 * file count, and its status, all fixed at construction.
 */
namespace Services.Models.FileShred
{
    public class FileShredProgressInfo
    {
        public string CurrentFile { get; private set; }

        public ulong ShredFileIndex { get; private set; }
        public ulong TotalShredFileCount { get; private set; }

        public FileShredStatus Status { get; private set; }

        public FileShredProgressInfo(string currentFile, ulong shredFileIndex, ulong totalFileCount,
            FileShredStatus status)
        {
            CurrentFile = currentFile;
            Status = status;
            ShredFileIndex = shredFileIndex;
            TotalShredFileCount = totalFileCount;
        }
    }
}
