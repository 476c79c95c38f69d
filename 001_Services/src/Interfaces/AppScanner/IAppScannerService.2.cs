/*
 * Declares an app scanner: GetApplicationsToScan supplies the apps, and ScanApplications processes
 * them asynchronously and can be cancelled, with progress reported through AppScanProgressUpdated.
 */
using System;
using Services.AppScanner;
using Services.Models.AppCleaner;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Interfaces.AppScanner
{
    public interface IAppScannerService
    {
        event EventHandler<AppScanProgressEventArgs> AppScanProgressUpdated;

        List<AppInfo> GetApplicationsToScan();

        Task ScanApplications(List<AppInfo> appsToScan, CancellationToken scanCancellationToken);
    }
}
