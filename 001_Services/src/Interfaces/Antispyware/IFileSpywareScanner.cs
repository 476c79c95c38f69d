/*
 * File spyware scanner: Scan returns detections and can be cancelled by token, while observers
 * receive each FileSpyware and progress statuses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Services.Models;
using Services.Models.Antispyware;

namespace Services.Interfaces.Antispyware
{
    public interface IFileSpywareScanner : IObservable<FileSpyware>, IObservable<FileSpywareScanProgressStatus>
    {
        IEnumerable<FileSpyware> Scan(CancellationToken scanCancellationToken, bool contextMenuScan);
    }
}
