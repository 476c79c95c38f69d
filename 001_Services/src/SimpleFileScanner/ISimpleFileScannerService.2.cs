/*
 * Declares a rule-driven simple file scan that runs asynchronously, can be cancelled, and reports
 * through SimpleFileScanProgressUpdated.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Services.SimpleFileScanner
{
    public interface ISimpleFileScannerService
    {
        event EventHandler<SimpleFileScanProgressEventArgs> SimpleFileScanProgressUpdated;

        Task Scan(List<SimpleFileScanRule> scanRules, CancellationToken scanCancellationToken);
    }
}
