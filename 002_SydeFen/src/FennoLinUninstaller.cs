/*
 * Runs as a Windows service that starts crash reporting, an admin host and four protection hosts,
 * then keeps a background thread watching installed applications and services. The worker sleeps
 * 15 seconds before each pass, records usage, and calls HandleNewServices, which compares the
 * current service list with the remembered one and may launch EvlaNex.exe in the user's session; a
 * launch adds a three-minute pause. It then compares the current app list with installedApps. For
 * an app that has gone and is not blacklisted, it scans for leftovers and then either deletes them
 * (registered, MonitoringAction "1") or writes them to a "leftovers" file and opens EvlaNex.exe
 * with --appuninstalled. Settings come from the console user's registry hive through
 * GetFennoLinSetting, which is read again on every use.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Services;
using Services.Admin;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Models;
using Services.Models.AdvancedTools.HardwareMonitor;
using Services.Models.Uninstaller;
using Services.Uninstaller;
using Services.Utils;
using SharpRaven.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace SydeFen
{
    /// <summary>
    /// Windows service whose OnStart wires up the hosts and the worker thread, and whose OnStop
    /// aborts the worker and disposes the hosts. The fields below are shared between OnStart, the
    /// worker loop and HandleNewServices.
    /// </summary>
    class FennoLinUninstaller : ServiceBase
    {
        /// <summary>
        /// Substrings matched against a removed app's lowercased name; entries are already lower
        /// case. Any match keeps that app out of uninstalledApps, so it gets no scan and no popup.
        /// For example, "Mozilla Firefox" lowercases to "mozilla firefox", which contains
        /// "firefox". A blacklisted app stays in installedApps and is checked again on every pass.
        /// </summary>
        List<String> blackListAppNames = new List<string>
        {
            "chrome", 
            "firefox",
            "opera", 
            "edge", 
            "thunderbird",
            "security update",
            "microsoft",
        };

        /// <summary>
        /// Background thread running the monitoring loop; created in OnStart and aborted in OnStop.
        /// </summary>
        Thread worker = null;
        /// <summary>The protection hosts that run inside this service; started in OnStart, disposed in OnStop.</summary>
        internal List<IDisposable> protectionHosts = new List<IDisposable>();
        /// <summary>
        /// Stays null if the AdminServiceHost constructor throws; OnStart and OnStop both check for
        /// null before using it.
        /// </summary>
        internal AdminServiceHost adminHost = null;
        /// <summary>
        /// Created in OnStart and used by the worker for the app list, the service list and the
        /// leftover scans.
        /// </summary>
        UninstallerService uninstallerService = null;
        /// <summary>
        /// Baseline app list from the first GetInstalledApps call. The worker adds newly seen apps
        /// and removes at most one reported uninstall per pass. Membership tests use the model's
        /// own equality through List.Contains.
        /// </summary>
        List<InstalledAppModel> installedApps = null;
        /// <summary>
        /// Remembered service list. Null or empty means HandleNewServices has not yet taken a
        /// baseline, so its next call only records the list and reports nothing new.
        /// </summary>
        List<WindowsService> installedServices = null;
        /// <summary>
        /// Builds a new logger on every access and reads IsLogReportsEnabled from the user's
        /// settings each time, so a change to that setting applies from the next log call.
        /// </summary>
        private ILog Logger
        {
            get
            {
                try
                {
                    // Level 4 is the default; only the value "1" switches to level 0, and a
                    // missing setting (null) keeps 4.
                    int logLevel = 4;
                    string isLogReportsEnabled = GetFennoLinSetting("IsLogReportsEnabled");
                    if (isLogReportsEnabled == "1")
                    {
                        logLevel = 0;
                    }

                    // The log file sits under the install path at logs\FennoLin.Uninstaller.log.
                    return new LoggerNLog
                    (
                        Path.Combine(Services.Utils.RegistryUtils.GetFennoLinInstallPath(), "logs", "FennoLin.Uninstaller.log"),
                        logLevel,
                        false,
                        true
                    );
                }
                catch (Exception)
                {
                }
                // Reached when reading the setting, the install path or creating the logger
                // throws, so such a failure does not reach the code that asked for Logger.
                return new LoggerNoLog();
            }
        }

        public FennoLinUninstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Crash reporting is set up before the guarded steps whose catch blocks report to it. Each
        /// later step has its own try, so one failure does not stop the rest, and the worker thread
        /// is started last.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Runs outside any try, so an exception here escapes OnStart.
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();

            // The same DSN feeds both the crash reporter and telemetry.
            string crashDsn = Constants.CrashReportDsn("https://YOUR_SENTRY_KEY@sentry.io/YOUR_PROJECT_ID");
            CrashReporter.Init(crashDsn);
            Telemetry.Init(crashDsn, "SydeFen");
            Services.PcHealth.PerfSampler.Start();
            // Compacted registry hives are put back through the compactor; after a restart its
            // leftover copies are removed once the swap is done.
            Services.Rescue.RescueCenter.Hives = new Services.Tuneup.CompactRescueHives();
            // Both cleanup calls share one try, so if CleanUpAfterRestart throws, RemoveOldRunOnce
            // is skipped for this start.
            try { Services.Tuneup.RegistryCompactor.Real().CleanUpAfterRestart(); Services.Tuneup.RegistryCompactor.RemoveOldRunOnce(); }
            catch (Exception ex) { CrashReporter.ReportIgnoreSettings(ex, ErrorLevel.Warning); }
            // The machine-level admin part: request pipe, protection files, six-hourly checks.
            try { adminHost = new AdminServiceHost(Services.Utils.RegistryUtils.GetFennoLinInstallPath(), s => Logger.Info(s)); adminHost.Start(); }
            catch (Exception ex) { CrashReporter.ReportIgnoreSettings(ex, ErrorLevel.Warning); }
            //Init uninstaller service
            try
            {
                // If either call throws, installedApps stays null.
                uninstallerService = new UninstallerService();
                installedApps = uninstallerService.GetInstalledApps();
            }
            catch (Exception ex)
            {
                // Tags the exception with a key marking where it came from; the empty value
                // carries no data.
                ex.Data.Add("Initializing Service", "");
                CrashReporter.ReportIgnoreSettings(ex, ErrorLevel.Warning);
            }

            // Spyware blocker, ransomware shield, secrets guard and network monitor: each checks
            // the licence itself on every pass, so Pro-only parts stay off without one.
            try
            {
                // A delegate rather than a value, so every host re-evaluates the licence on each
                // call and sees a change without a service restart. Any error while checking
                // counts as not Pro.
                Func<bool> isPro = () => { try { return new SubscriptionUtils().getRegistrationStatus("", false) == RegistrationResponseTypes.VALID_CODE; } catch (Exception) { return false; } };
                // Also deferred, so the install path is read again each time a host asks for the
                // app path.
                Func<string> appPath = () => Path.Combine(Services.Utils.RegistryUtils.GetFennoLinInstallPath(), Constants.FennoLinAppFileName);
                // One logger is taken here and shared by all four hosts, so they keep the log
                // level read at start instead of re-reading the setting.
                ILog hostLog = Logger;
                var blocker = new Services.Blocker.BlockerHost(isPro, appPath, hostLog);
                var ransomware = new Services.Ransomware.RansomwareHost(isPro, appPath, hostLog);
                var secrets = new Services.SecretsGuard.SecretsGuardHost(isPro, appPath, hostLog);
                var netmon = new Services.NetworkMonitor.NetMonHost(isPro, appPath, hostLog);
                // Hosts are added to protectionHosts before any is started, so OnStop disposes all
                // four even if one Start below throws.
                protectionHosts.AddRange(new IDisposable[] { blocker, ransomware, secrets, netmon });
                // Started in this order within one try. If one throws, the later hosts are not
                // started and the licence and feature wiring below is skipped.
                blocker.Start(); ransomware.Start(); secrets.Start(); netmon.Start();
                // The admin pipe's licence re-check and Pro-feature requests go to the hosts that own them.
                if (adminHost != null) adminHost.Handler.RecheckLicense = blocker.RequestCheck;
                ProFeaturesViaService.Register(ProFeaturesViaService.NetMon, netmon.Handle);
                ProFeaturesViaService.Register(ProFeaturesViaService.Secrets, secrets.Handle);
            }
            catch (Exception ex) { CrashReporter.ReportIgnoreSettings(ex, ErrorLevel.Warning); }

            // The loop has no exit condition; OnStop ends it by aborting the thread. Each pass is
            // wrapped in one try, so an exception ends only that pass.
            worker = new Thread(() =>
            {
                // Created once for the thread and reused for every deletion in every pass.
                FileErrorRepairUtils fileErrorRepairUtils = new FileErrorRepairUtils(new LoggerNLog(), null, null);
                SubscriptionUtils subscriptionUtils = new SubscriptionUtils();

                while (true)
                {
                    // The wait comes first, so the first pass runs about 15 seconds after start.
                    Thread.Sleep(15000);//15 seconds

                    try
                    {
                        Logger.Debug($"[SERVICE LOOP]");
                        // The usage log that the "last used" figures read; a failed write skips one pass of it only.
                        try { if (FeatureFlags.IsOn(Services.Usage.UsageLog.Feature)) Services.Usage.UsageLog.Record(Services.Usage.LastUsedSources.RunningPaths(), DateTime.UtcNow, null); }
                        catch (Exception ex) { Logger.Error("[UsageLog] " + ex.Message); }
                        //--------------- HANDLE NEW SERVICES
                        if (HandleNewServices())
                        {
                            // A launched service popup delays the app check of this same pass by
                            // three minutes.
                            Logger.Debug($"[HandleNewServices] > Service Found. Waiting 3 minutes");
                            Thread.Sleep(180000);//3 minutes
                        }
                        //--------------- END: HANDLE NEW SERVICES

                        //--------------- HANDLE UNISTALLED APPLICATION
                        List<InstalledAppModel> currentApps = uninstallerService.GetInstalledApps();
                        // Apps seen now but not before join the baseline, so a later removal of a
                        // new install is noticed.
                        foreach (InstalledAppModel currentApp in currentApps)
                        {
                            if (!installedApps.Contains(currentApp))
                            {
                                installedApps.Add(currentApp);
                                Logger.Debug($"[Uninstall Monitor] > New Application Found > {currentApp.Name}");
                            }
                        }

                        // An app counts as uninstalled when it is in installedApps, missing from
                        // the current list, and its name contains no blacklist entry.
                        List<InstalledAppModel> uninstalledApps = new List<InstalledAppModel>();
                        foreach (InstalledAppModel installedApp in installedApps)
                        {
                            if (!currentApps.Contains(installedApp))
                            {
                                var isblackListed = false;
                                // The loop does not break on a match; one match is enough to set
                                // isblackListed.
                                foreach(var blackListAppName in blackListAppNames) {
                                    if (installedApp.Name.ToLower().Contains(blackListAppName)) {
                                        isblackListed = true;
                                    };
                                }
                                if (!isblackListed) {
                                    uninstalledApps.Add(installedApp);
                                    Logger.Debug($"[Uninstall Monitor] > Application Found Uninstalled > {installedApp.Name}");
                                }
                            }
                        }

                        // Only the first uninstalled app is acted on per pass; the others stay in
                        // installedApps and are still missing next pass. Example: two apps removed
                        // together means the first is handled now and the second about 15 seconds
                        // later at the earliest.
                        if (uninstalledApps.Count > 0)
                        {
                            Logger.Debug($"[Uninstall Monitor] > Applications Uninstalled > {String.Join(",", uninstalledApps)}");
                            // With an empty or missing install path, nothing below runs, including
                            // the removal from installedApps. The app therefore stays tracked and
                            // is retried next pass.
                            string zkwcInstalPath = Services.Utils.RegistryUtils.GetFennoLinInstallPath();
                            
                            if (!String.IsNullOrEmpty(zkwcInstalPath))
                            {
                                // The popup is suppressed while either the updater or the FennoLin
                                // app itself is running.
                                var shouldShow = ShouldShowPopup();
                                // Compared with Process.ProcessName, which carries no .exe
                                // extension, using an exact, case-sensitive match.
                                var isUpdaterRunning = isProcessActive("EvlaNex");
                                var isProcessRunning = isProcessActive("FennoLin");
                                Logger.Debug($"[Uninstall Monitor] > Show Rules > ShouldShow: {shouldShow}; FennoLin Running: {isProcessRunning}; Updater Running: {isUpdaterRunning}");

                                // When the popup is blocked, the app is still removed from
                                // installedApps below, so no leftover scan or popup happens for it
                                // later.
                                if (shouldShow && !isUpdaterRunning && !isProcessRunning)
                                {
                                    // appUninstalled and the argument passed to ScanUninstalledApp
                                    // are the same first element.
                                    InstalledAppModel appUninstalled = uninstalledApps.FirstOrDefault();
                                    Logger.Debug($"[Uninstall Monitor] > Start Leftovers Scan > Application: {appUninstalled.Name}");
                                    List<FileFix> leftovers = uninstallerService.ScanUninstalledApp(uninstalledApps.FirstOrDefault());
                                    Logger.Debug($"[Uninstall Monitor] > Leftovers Scan Results > Leftovers: {leftovers.Count}");
                                    
                                    // Registration is checked only after the scan. Registered
                                    // users with MonitoringAction "1" get silent deletion;
                                    // everyone else gets the popup, and only when leftovers exist.
                                    var isRegistered = subscriptionUtils.getRegistrationStatus("", false) == RegistrationResponseTypes.VALID_CODE;
                                    var monitoringAction = GetFennoLinSetting("MonitoringAction");
                                    if (isRegistered && monitoringAction == "1") 
                                    {
                                        Logger.Debug($"[Uninstall Monitor] > Start Deleting Leftovers");
                                        // Each file is deleted in its own try, so one failure is
                                        // reported and the remaining files are still processed.
                                        foreach (var fileFix in leftovers)
                                        {
                                            try
                                            {
                                                // This setting is read per file, so a change applies
                                                // mid-run. A missing setting keeps RecycleBin. A value
                                                // that does not parse leaves foValue at 0 and yields
                                                // (ShredType)0.
                                                ShredType fileDeleteType = ShredType.RecycleBin;
                                                var fileDeleteOption = GetFennoLinSetting("FileDeleteOption");
                                                if (fileDeleteOption != null)
                                                {
                                                    int foValue = 0;
                                                    int.TryParse(fileDeleteOption, out foValue);
                                                    fileDeleteType = (ShredType)foValue;
                                                }
                                                // Maps the scan result into a FileErrorItem with
                                                // ShouldFix set; the popup data below uses the same
                                                // mapping.
                                                fileErrorRepairUtils.genericDeleteFile(new FileErrorItem
                                                {
                                                    ErrorId = (int)fileFix.ErrorType,
                                                    Issue = "Application Files",
                                                    FileName = fileFix.FileName,
                                                    FolderName = fileFix.FolderName,
                                                    Description = fileFix.ErrDescription,
                                                    Files = fileFix.nFilesNumber.ToString(),
                                                    TotalSize = fileFix.nFileSize,
                                                    FileCount = (int)fileFix.nFilesNumber,
                                                    IncludeSubFolders = fileFix.IncludeSubFolders,
                                                    ShouldFix = true
                                                }, false, fileDeleteType);
                                            }
                                            catch (Exception ex)
                                            {
                                                // Adds the method and file name to the exception
                                                // data before reporting.
                                                ex.Data.Add("METHOD", "UninstallApps");
                                                ex.Data.Add("FILE", fileFix.FileName);
                                                CrashReporter.Report(ex, ErrorLevel.Warning);
                                            }
                                        }
                                        Logger.Debug($"[Uninstall Monitor] > Stop Deleting Leftovers");
                                    }
                                    else if (leftovers.Count == 0)
                                    {
                                        Logger.Debug($"[Uninstall Monitor] > No Leftovers. Move on");
                                    }
                                    else
                                    {
                                        // Payload for the popup, serialized with Json.NET: app
                                        // name, size, version and the leftover items.
                                        string leftoverModelJson = JsonConvert.SerializeObject(new
                                        {
                                            Name = appUninstalled.Name,
                                            Size = appUninstalled.Size,
                                            Version = appUninstalled.Version,
                                            FilesLeft = leftovers.Select(fileFix=> new FileErrorItem
                                                {
                                                    ErrorId = (int)fileFix.ErrorType,
                                                    Issue = "Application Files",
                                                    FileName = fileFix.FileName,
                                                    FolderName = fileFix.FolderName,
                                                    Description = fileFix.ErrDescription,
                                                    Files = fileFix.nFilesNumber.ToString(),
                                                    TotalSize = fileFix.nFileSize,
                                                    FileCount = (int)fileFix.nFilesNumber,
                                                    IncludeSubFolders = fileFix.IncludeSubFolders,
                                                    ShouldFix = true
                                                }
                                            )
                                        });
                                        // Stored as Base64 of the UTF-8 JSON bytes, not as plain
                                        // JSON text.
                                        byte[] leftoverModelJsonBytes = Encoding.UTF8.GetBytes(leftoverModelJson);
                                        Logger.Debug($"[Uninstall Monitor] >  Leftover Data: {leftoverModelJson}");


                                        // The file has a fixed name in the install folder, so each
                                        // new uninstall replaces the previous data.
                                        string leftoverDataPath = Path.Combine(zkwcInstalPath, "leftovers");
                                        if (File.Exists(leftoverDataPath))
                                        {
                                            File.Delete(leftoverDataPath);
                                            Logger.Debug($"[Uninstall Monitor] >  Leftover File Created: {leftoverDataPath}");
                                        }
                                        File.WriteAllText(leftoverDataPath, Convert.ToBase64String(leftoverModelJsonBytes));
                                        Logger.Debug($"[Uninstall Monitor] >  Leftover File Created: {leftoverDataPath}");


                                        Logger.Debug($"[Uninstall Monitor] > Opening Popup");
                                        // Launches EvlaNex.exe in the current user's session with
                                        // --appuninstalled; the command line repeats the exe path
                                        // as its first token.
                                        ProcessExtensions.StartProcessAsCurrentUser
                                        (
                                            Path.Combine(zkwcInstalPath, "EvlaNex.exe"),
                                            Path.Combine(zkwcInstalPath, "EvlaNex.exe") + $" --appuninstalled",
                                            null,
                                            true
                                        );
                                        Logger.Debug($"[Uninstall Monitor] > Popup Opened");
                                    }
                                }

                                // Runs whether the popup was shown, blocked or replaced by
                                // deletion, so the same removal is not handled again on later
                                // passes.
                                installedApps.Remove(uninstalledApps.FirstOrDefault());
                                Logger.Debug($"[Uninstall Monitor] > Application Removed from Installed > {uninstalledApps.FirstOrDefault().Name}");
                            }
                            else
                            {
                                Logger.Debug($"[Uninstall Monitor] > Unable to get FennoLin Installed Path");
                            }
                        }
                        //--------------- END: HANDLE UNISTALLED APPLICATION
                    }
                    catch (Exception e) { }
                }
            });

            try
            {
                // If Start throws, the exception is reported and OnStart still returns normally,
                // leaving the service running without its loop.
                worker.Start();
            }
            catch (Exception ex)
            {
                ex.Data.Add("Service Start", "");
                CrashReporter.ReportIgnoreSettings(ex, ErrorLevel.Warning);
            }
        }

        protected override void OnStop()
        {
            // Abort ends the loop wherever it is, including mid-sleep or in the middle of deleting
            // leftovers.
            worker.Abort();
            // Each host is disposed in its own try so one failure does not stop the others; the
            // admin host is disposed after them.
            foreach (var host in protectionHosts) { try { host.Dispose(); } catch (Exception) { } }
            adminHost?.Dispose();
        }

        /// <summary>
        /// Walks every running process and returns true at the first exact, case-sensitive
        /// ProcessName match. An error while listing processes yields false.
        /// </summary>
        public bool isProcessActive(string processName)
        {
            var runnning = false;
            try
            {
                List<Process> runningPrcoesses = new List<Process>(Process.GetProcesses());
                foreach (var runningPrcoess in runningPrcoesses)
                {
                    if (runningPrcoess.ProcessName == processName)
                    {
                        runnning = true;
                        break;
                    }
                }
            }
            catch (Exception e) { }
            return runnning;
        }

        /// <summary>
        /// Checks every hive under HKEY_USERS, not only the console user's. A missing or empty
        /// value is ignored, and any other value besides "1" makes the result false. Example: hives
        /// holding "1", nothing and "0" give false; if no hive holds the value, the result stays
        /// true.
        /// </summary>
        public bool ShouldShowPopup()
        {
            bool result = true;
            using (RegistryKey registry = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                string[] userSIDs = registry.GetSubKeyNames();
                foreach (string userSID in userSIDs)
                {
                    using (RegistryKey zkwcSettings = registry.OpenSubKey($@"{userSID}\Software\SpyZooka", false))
                    {
                        if (zkwcSettings != null)
                        {
                            string zkwc = zkwcSettings.GetValue("IsUninsatllAppPopupEnabled") as string;
                            if (!String.IsNullOrEmpty(zkwc))
                            {
                                result &= zkwc == "1";
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the settings key (Software\SpyZooka) of the console user. It matches each hive's
        /// Volatile Environment USERDOMAIN\USERNAME against the WMI user name.
        /// </summary>
        public string GetCurrentLoggedUserFennoLinRegistry()
        {
            // If this is null, for example because the WMI query failed, no hive can match and
            // only the fallback below can supply a path.
            string currentLoggedInUser = GetCurrentlyLoggedUser();
            string zkwcRegistryPath = null;

            using (RegistryKey registry = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                string[] userSIDs = registry.GetSubKeyNames();
                foreach (string userSID in userSIDs)
                {
                    using (RegistryKey volatileEnvironment = registry.OpenSubKey($@"{userSID}\Volatile Environment", false))
                    {
                        if (volatileEnvironment != null)
                        {
                            var userDomain = volatileEnvironment.GetValue("USERDOMAIN") as string;
                            var userName = volatileEnvironment.GetValue("USERNAME") as string;
                            if (!string.IsNullOrEmpty(userDomain) && !string.IsNullOrEmpty(userName))
                            {
                                if (userDomain + "\\" + userName == currentLoggedInUser)
                                {
                                    using (RegistryKey zkwcSettings = registry.OpenSubKey($@"{userSID}\Software\SpyZooka", false))
                                    {
                                        if (zkwcSettings != null)
                                        {
                                            // Key names begin with "HKEY_USERS\", which is 11
                                            // characters. Stripping it gives a path that
                                            // GetFennoLinSetting can open under the Users hive.
                                            return zkwcSettings.Name.Substring(11, zkwcSettings.Name.Length - 11);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Fallback when no hive matches: the last hive in enumeration order that has
                    // a settings key.
                    using (RegistryKey zkwcSettings = registry.OpenSubKey($@"{userSID}\Software\SpyZooka", false))
                    {
                        if (zkwcSettings != null)
                        {
                            // Substring(11) yields the same kind of path as the two-argument form
                            // above.
                            zkwcRegistryPath = zkwcSettings.Name.Substring(11);
                        }
                    }
                }
            }
            // Null when no hive has the settings key.
            return zkwcRegistryPath;
        }

        /// <summary>
        /// Resolves the hive again on each call, so every setting read repeats the WMI query and
        /// the hive scan. Returns null for a missing key, a missing value, or a value that is not a
        /// string, such as a DWORD.
        /// </summary>
        public string GetFennoLinSetting(string settingName)
        {
            string zkwcRegistryPath = GetCurrentLoggedUserFennoLinRegistry();
            if (zkwcRegistryPath != null)
            {
                using (RegistryKey registry = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
                {
                    using (RegistryKey zkwcSettings = registry.OpenSubKey(zkwcRegistryPath, false))
                    {
                        if (zkwcSettings != null)
                        {
                            string settingValue = zkwcSettings.GetValue(settingName) as string;
                            if (settingValue != null) {
                                return settingValue;
                            }
                        }
                    }
                }
            }
            return null;
        }

        public string GetCurrentlyLoggedUser()
        {
            try
            {
                // Takes UserName from the first Win32_ComputerSystem instance; any failure,
                // including an empty result, returns null.
                System.Management.ManagementObjectSearcher wmiSearch = new System.Management.ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                return (string)wmiSearch.Get().Cast<System.Management.ManagementBaseObject>().First()["UserName"];
            }
            catch (Exception e) { return null; }
        }

        /// <summary>
        /// Returns true only when EvlaNex.exe was launched for new services, which makes the worker
        /// wait three minutes. The first call with a non-empty list only records a baseline and
        /// returns false.
        /// </summary>
        public bool HandleNewServices()
        {
            try
            {
                var newServices = new List<WindowsService>();
                var currentSerivces = uninstallerService.GetInstalledServices();
                if (currentSerivces != null && currentSerivces.Count > 0)
                {
                    // A null or empty baseline is replaced wholesale by the current list, so no
                    // service counts as new on that call.
                    if (installedServices == null || (installedServices != null && installedServices.Count == 0))
                    {
                        installedServices = currentSerivces; //Initialize Services without inserting new items to newServices List
                        Logger.Debug($"[HandleNewServices] > InstalledServices Initialized > {string.Join(", ", installedServices.Select(s => s.Name))}");
                    }
                    else
                    {
                        Logger.Debug($"[HandleNewServices] > CurrentSerivces Initialized > {string.Join(", ", currentSerivces.Select(s => s.Name))}");

                        //Remove Old Services
                        foreach (var svc in installedServices.ToList())
                        {
                            if (!currentSerivces.Any(s => s.Name == svc.Name))
                            {
                                installedServices.Remove(svc);
                                Logger.Debug($"[HandleNewServices] > Service Removed from  > InstalledServices{svc.Name}");
                            }
                        }

                        //Add new Services
                        foreach (var svc in currentSerivces)
                        {
                            // Matching is by Name only. A new service joins the baseline at once,
                            // so it is reported as new once, whether or not a popup is shown.
                            if (!installedServices.Any(s => s.Name == svc.Name))
                            {
                                newServices.Add(svc);
                                installedServices.Add(svc);
                                Logger.Debug($"[HandleNewServices] > Service Added to InstalledServices and NewServices > {svc.Name}");
                            }
                        }


                        var popupEnabled = GetFennoLinSetting("NewServicePopupEnabled");
                        Logger.Debug($"[HandleNewServices] > Pre Show > PopupEnabled: {popupEnabled}");
                        Logger.Debug($"[HandleNewServices] > Pre Show > NewServices: {string.Join(", ", newServices.Select(s => s.Name))}");
                        // Entries with a null or empty Name are dropped here, after they have
                        // already joined the baseline.
                        newServices = newServices.Where(s => !String.IsNullOrEmpty(s.Name)).ToList();
                        if (newServices.Count > 0 && popupEnabled == "1") //If any new services found..
                        {
                            string zkwcInstalPath = Services.Utils.RegistryUtils.GetFennoLinInstallPath();
                            // If the install path is missing or EvlaNex or FennoLin is running,
                            // nothing is shown and false is returned. The services stay in the
                            // baseline and are not offered later.
                            if (!String.IsNullOrEmpty(zkwcInstalPath) && !isProcessActive("EvlaNex") && !isProcessActive("FennoLin"))
                            {
                                // Caps the list at five. Example: eight new services leave the
                                // first five, and the other three are not shown later because all
                                // eight are already in the baseline.
                                if (newServices.Count > 5)
                                {
                                    newServices = newServices.Take(5).ToList(); //Take only first 5 services
                                }

                                var finalServices = new List<WindowsService>();
                                foreach (var service in newServices)
                                {
                                    // GetPerUserServices re-reads the registry for each candidate;
                                    // its entries are DisplayName values and are compared with
                                    // service.Name.
                                    if (!GetPerUserServices().ToList().Contains(service.Name))
                                    {
                                        finalServices.Add(service);
                                    }
                                }

                                // If every candidate is filtered out, false is returned and no
                                // three-minute wait follows.
                                if (finalServices.Count == 0)
                                {
                                    return false;
                                }
                                Logger.Debug($"[HandleNewServices] > Show Data > FinalServices: {string.Join(", ", finalServices.Select(s => s.Name))}");

                                // The service list travels on the command line after --services,
                                // as Base64 of the UTF-8 JSON.
                                string serviceInfoListJson = JsonConvert.SerializeObject(finalServices);
                                byte[] serviceInfoListJsonBytes = Encoding.UTF8.GetBytes(serviceInfoListJson);
                                ProcessExtensions.StartProcessAsCurrentUser
                                (
                                    Path.Combine(zkwcInstalPath, "EvlaNex.exe"),
                                    Path.Combine(zkwcInstalPath, "EvlaNex.exe") + $" --serviceinstalled --services {Convert.ToBase64String(serviceInfoListJsonBytes)}",
                                    null,
                                    true
                                );
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Lazily yields the DisplayName of each key under HKLM\SYSTEM\CurrentControlSet\Services
        /// whose Type value, as text, is exactly "224". Keys lacking Type or DisplayName are
        /// skipped, and the registry keys stay open until enumeration ends.
        /// </summary>
        IEnumerable<string> GetPerUserServices()
        {
            using (RegistryKey registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey servicesKey = registry.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false))
                {
                    string[] serviceNames = servicesKey.GetSubKeyNames();
                    foreach (string serviceName in serviceNames)
                    {
                        using (RegistryKey service = servicesKey.OpenSubKey(serviceName, false))
                        {
                            object type = service.GetValue("Type");
                            object displayName = service.GetValue("DisplayName");
                            if (type != null && displayName != null && type.ToString() == "224")
                            {
                                yield return displayName.ToString();
                            }
                        }
                    }
                }
            }
        }

        #region Service Entrance Code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "FennoLinUninstaller";
        }
        #endregion
    }
}
