/*
 * Program uninstalling: lists desktop and Metro apps, uninstalls, repairs or modifies them, scans
 * for file and registry leftovers and cleans them, controls two background services, and reports
 * progress on an event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Services.Models.Uninstaller;
using Services.Models;
using Services.Models.AdvancedTools.HardwareMonitor;
using Services.Uninstaller;

namespace Services.Interfaces.Uninstaller
{
    public interface IUninstallerService
    {
        List<InstalledAppModel> GetInstalledApps();

        List<InstalledAppModel> GetInstalledMetroApps();

        ImageSource GetApplicationIcon(string iconPath);

        List<FileFix> ScanUninstalledApp(InstalledAppModel app);

        /// <summary>
        /// Returns leftover registry entries as strings; userKey, useUsersKey and clsidDefaultOnly
        /// come from the caller and shape where the search runs.
        /// </summary>
        List<string> ScanAppRegistryLeftovers(InstalledAppModel installedAppModel, string userKey, bool useUsersKey, bool clsidDefaultOnly);

        /// <summary>
        /// Operation picks uninstall, repair or modify; confirmFunc is a caller-supplied bool
        /// callback, and the logger and settings are passed in rather than held by the service.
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
        /// Takes the leftovers as a single string together with the app name and version.
        /// </summary>
        Task CleanUninstallAppLeftovers(string appName, string appVersion, string leftovers, ILog logger, IApplicationSettings applicationSettings, CancellationToken cancellationToken);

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
