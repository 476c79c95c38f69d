/*
 * Scans files against the given rules and settings and returns FileFix results. It is observable
 * for several progress types and for found fixes, and TotalFilesScanned counts the files seen.
 */
using Services.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Interfaces
{
	public interface IFileScanner : IScanner, IDisposable, IObservable<FileScanProgressStatus>, IObservable<ProgressBarScanProgress>, IObservable<LiveStatisticsScanProgressStatus>, IErrorSource, IObservable<IEnumerable<IFix>>
	{
		Task<List<FileFix>> Scan(IScannerSettings scannerSettings, ICollection<FileScanRule> rules, CancellationToken cancellationToken);

		uint TotalFilesScanned { get; }
	}
}
