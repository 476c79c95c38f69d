/*
 * Ends a shred run by holding the per-file error entries together with the total file count.
 */
using System.Collections.Generic;

namespace Services.Models.FileShred
{
    public class FileShredResult
    {
        public IEnumerable<FileShredInfo> Errors { get; set; }

        public ulong TotalFileCount { get; set; }

        public FileShredResult(IEnumerable<FileShredInfo> errors, ulong totalFileCount)
        {
            Errors = errors;
            TotalFileCount = totalFileCount;
        }
    }
}
