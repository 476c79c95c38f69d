/*
 * Reports one spyware-scan step: the file path, whether it failed, and a progress value that,
 * unlike the other two, stays settable.
 */
namespace Services.Models
{
    public class FileSpywareScanProgressStatus
    {
        public FileSpywareScanProgressStatus(string filePath, bool isError, float progress)
        {
            FilePath = filePath;
            IsError = isError;
            ScanProgress = progress;
        }

        public string FilePath { get; private set; }
        public bool IsError { get; private set; }
        public float ScanProgress { get; set; }
    }
}
