/*
 * Declares a two-stage duplicate file workflow. Scan walks the given paths under the chosen
 * options, and Clean acts on a list of FindDataInfo items. Both stages are asynchronous and
 * cancellable, and each stage has its own progress event.
 */
using Services.DuplicateFileScan;
using Services.Utilss;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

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
