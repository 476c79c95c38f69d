/*
 * Declares a file scanner. It applies file rules under scanner settings and returns the FileFix
 * list. Observers can follow three progress streams and batches of fixes, and TotalFilesScanned
 * exposes an unsigned file count.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces
{
    public interface IFileScanner : IScanner, IDisposable, IObservable<FileScanProgressStatus>, IObservable<ProgressBarScanProgress>, IObservable<LiveStatisticsScanProgressStatus>, IErrorSource, IObservable<IEnumerable<IFix>>
    {
        Task<List<FileFix>> Scan(IScannerSettings scannerSettings, ICollection<FileScanRule> rules, CancellationToken cancellationToken);

        uint TotalFilesScanned { get; }
    }
}
