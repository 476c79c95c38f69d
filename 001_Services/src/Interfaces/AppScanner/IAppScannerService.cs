/*
 * Application scanning: GetApplicationsToScan lists candidate apps, ScanApplications scans a
 * chosen list asynchronously under a cancellation token, and progress arrives through
 * AppScanProgressUpdated.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.AppScanner;
using Services.Models.AppCleaner;

namespace Services.Interfaces.AppScanner
{
    public interface IAppScannerService
    {
        event EventHandler<AppScanProgressEventArgs> AppScanProgressUpdated;

        List<AppInfo> GetApplicationsToScan();

        Task ScanApplications(List<AppInfo> appsToScan, CancellationToken scanCancellationToken);
    }
}
