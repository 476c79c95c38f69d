/*
 * Simple file scanner: Scan applies the given rules asynchronously under a cancellation token and
 * reports progress through SimpleFileScanProgressUpdated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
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
