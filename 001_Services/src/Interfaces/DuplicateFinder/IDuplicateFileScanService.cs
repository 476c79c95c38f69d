/*
 * Duplicate file finder: Scan searches the given paths under DuplicateScanOptions and Clean
 * removes the chosen FindDataInfo entries; both are cancellable, and each phase reports progress
 * through its own event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.DuplicateFileScan;
using Services.Utilss;

namespace Services.Interfaces.DuplicateFinder
{
    public interface IDuplicateFileScanService
    {
        Task Scan(List<string> scanPaths, DuplicateScanOptions options, CancellationToken cancellationToken);

        Task Clean(List<FindDataInfo> errors, CancellationToken cancellationToken);

        event EventHandler<DuplicateFileScanProgessEventArgs> DuplicateFileScanProgressUpdated;

        event EventHandler<DuplicateFileCleanProgessEventArgs> DuplicateFileCleanProgressUpdated;
    }
}
