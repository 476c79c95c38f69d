/*
 * Pairs a file path with the FileShredStatus reported for it, both fixed at construction.
 */
namespace Services.Models.FileShred
{
    public class FileShredInfo
    {
        public string Filepath { get; private set; }
        public FileShredStatus Status { get; private set; }

        public FileShredInfo(string filePath, FileShredStatus error)
        {
            Filepath = filePath;
            Status = error;
        }
    }
}
