/*
 * Declares the uninstaller. It lists desktop apps, Metro apps and services, and loads icons. It
 * scans an app's leftover files and registry entries, uninstalls apps and cleans leftovers, and
 * controls two background services. UninstallApps is asynchronous and cancellable, takes its
 * logger and settings from the caller, and reports through UninstallAppsProgressUpdated.
 */
using Services.Model.Uninstaller;
using Services.Models;
using Services.Models.AdvancedTools.HardwareMonitor;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

using Operation = Services.Uninstaller.Operation;
using UninstallOperationType = Services.Uninstaller.UninstallOperationType;

namespace Services.Interfaces.Uninstaller
{
    public interface IUninstallerService
    {
        List<InstalledAppModel> GetInstalledApps();

        List<InstalledAppModel> GetInstalledMetroApps();

        ImageSource GetApplicationIcon(string iconPath);

        List<FileFix> ScanUninstalledApp(InstalledAppModel app);

        List<string> ScanAppRegistryLeftovers(
            InstalledAppModel installedAppModel,
            string userKey,
            bool useUsersKey,
            bool clsidDefaultOnly);

        /// <summary>
        /// confirmFunc lets the implementation ask the caller for a yes or no answer while the run
        /// is underway.
        /// </summary>
        Task UninstallApps(
            List<InstalledAppModel> appsToUninstall,
            Operation operation,
            UninstallOperationType uninstallOperationType,
            CancellationToken cancellationToken,
            ILog logger,
            IApplicationSettings applicationSettings,
            Func<bool> confirmFunc);

        /// <summary>
        /// Leftovers come as one string together with the app name and version, not as a list.
        /// </summary>
        Task CleanUninstallAppLeftovers(string appName, string appVersion, string leftovers, ILog logger, IApplicationSettings applicationSettings, CancellationToken cancellationToken);

        /// <summary>
        /// The uninstaller service has start, stop and a running check, while the smart scan
        /// service has only start and stop.
        /// </summary>
        void StartUninstallerService();

        void StopUninstallerService();

        bool IsUninstallerServiceRunning();

        void StartSmartScanService();

        void StopSmartScanService();

        void SetAppExiles(InstalledAppModel app);

        List<WindowsService> GetInstalledServices();

        event EventHandler<UninstallAppsProgressUpdatedEventArgs> UninstallAppsProgressUpdated;
    }
}
