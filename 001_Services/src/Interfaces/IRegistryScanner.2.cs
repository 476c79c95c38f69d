/*
 * Declares a registry scanner that mirrors the file scanner. It applies registry rules under
 * scanner settings and returns RegistryFix items, and it feeds three progress streams and fix
 * batches to observers.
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
