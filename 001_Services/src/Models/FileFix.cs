using Services.Definitions;
using Services.Interfaces;

namespace Services.Models
{
    /// <summary>
    /// Fix that removes files: one file, or the files of a folder that match FileName as a
    /// pattern, with their number and total size as found by the scan.
    /// </summary>
    public class FileFix : IFix
    {
        public FixTypes FixType => FixTypes.File;

        public readonly ErrorTypes ErrorType;
        public readonly string FileName;
        public readonly string FolderName;
        public readonly string ErrDescription;
        public readonly string ErrValue;
        public readonly ulong nFilesNumber;
        public readonly ulong nFileSize;
        public readonly bool IncludeSubFolders;

        public FileFix(ErrorTypes errorType, string fileName, string folderName, string errDescription, string errValue, ulong filesNumber, ulong fileSize, bool includeSubFolders = false)
        {
            ErrorType = errorType;
            FileName = fileName;
            FolderName = folderName;
            ErrDescription = errDescription;
            ErrValue = errValue;
            nFilesNumber = filesNumber;
            nFileSize = fileSize;
            IncludeSubFolders = includeSubFolders;
        }
    }
}
