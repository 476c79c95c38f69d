/*
 * Registry scanning contract: Scan checks the supplied rules under the given settings and returns
 * the fixes it found, while observers receive progress, live statistics and batches of fixes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces
{
    public interface IRegistryScanner : IScanner, IDisposable, IObservable<RegistryScanProgressStatus>, IObservable<ProgressBarScanProgress>, IObservable<LiveStatisticsScanProgressStatus>, IErrorSource, IObservable<IEnumerable<IFix>>
    {
        Task<List<RegistryFix>> Scan(IScannerSettings scannerSettings, ICollection<RegistryScanRule> rules, CancellationToken cancellationToken);
    }
}
