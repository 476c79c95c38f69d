/*
 * The UninstallerService lists the installed programs (the Uninstall keys of HKLM and HKCU, both
 * registry views, and the Metro app packages of the user) and the machine's services, runs their
 * uninstall, repair or modify command lines, and finds the files and registry keys a removed
 * program left behind: its install folder and folders named after it in the shared data folders,
 * each kept only when LeftoverSafety allows it, and the keys named after it or pointing into its
 * folder. It switches the uninstaller service and the smart scan task on and off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.Uninstaller;
using Microsoft.Win32;
using Services.Models.Uninstaller;
using Services.Models;
using Services.Models.AdvancedTools.HardwareMonitor;

namespace Services.Uninstaller
{
    public class UninstallerService : IUninstallerService
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private const string MetroPackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
        private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";

        /// <summary>The name the uninstaller service (SydeFen) is installed under.</summary>
        public const string UninstallerServiceName = "FennoLinUninstaller";

        /// <summary>The scheduled task that runs the smart scan (AdminPolicy.Tasks).</summary>
        public const string SmartScanTaskPath = @"\SpyZooka Smart Scan";

        /// <summary>How long an uninstaller may run before its app counts as timed out.</summary>
        public static TimeSpan UninstallTimeout = TimeSpan.FromMinutes(30);

        public event EventHandler<UninstallAppsProgressUpdatedEventArgs> UninstallAppsProgressUpdated;

        private readonly ILog _logger;

        public UninstallerService()
        {
        }

        public UninstallerService(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Programs with a display name in the Uninstall keys of HKLM and HKCU, 64- and 32-bit
        /// views; system components and updates of other programs are left out, and a key seen in
        /// both views counts once.
        /// </summary>
        public List<InstalledAppModel> GetInstalledApps()
        {
            var apps = new List<InstalledAppModel>();
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (var uninstall = baseKey.OpenSubKey(UninstallKey, false))
                        {
                            if (uninstall == null) continue;
                            foreach (var keyName in uninstall.GetSubKeyNames())
                            {
                                using (var appKey = uninstall.OpenSubKey(keyName, false))
                                {
                                    var app = ReadApp(appKey, hive, keyName);
                                    if (app != null && !apps.Contains(app)) apps.Add(app);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.Trace($"[GetInstalledApps] {hive} {view}: {ex.Message}");
                    }
                }
            }
            return apps;
        }

        private static InstalledAppModel ReadApp(RegistryKey appKey, RegistryHive hive, string keyName)
        {
            var name = (appKey?.GetValue("DisplayName") as string)?.Trim();
            if (string.IsNullOrEmpty(name)) return null;
            if (appKey.GetValue("SystemComponent")?.ToString() == "1" || appKey.GetValue("ParentKeyName") != null) return null;

            ulong sizeKb = 0;
            ulong.TryParse(appKey.GetValue("EstimatedSize")?.ToString(), out sizeKb);
            return new InstalledAppModel
            {
                Name = name,
                Version = appKey.GetValue("DisplayVersion") as string,
                Publisher = appKey.GetValue("Publisher") as string,
                Size = sizeKb * 1024,
                InstallLocation = appKey.GetValue("InstallLocation") as string,
                UninstallInfo = SplitCommand(appKey.GetValue("UninstallString") as string),
                IconPath = appKey.GetValue("DisplayIcon") as string,
                RegistryHive = hive,
                RegistryKeyName = keyName
            };
        }

        /// <summary>
        /// The machine's Win32 services as registered with the service control manager (the
        /// Services key), named by their display name.
        /// </summary>
        public List<WindowsService> GetInstalledServices()
        {
            var services = new List<WindowsService>();
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var servicesKey = hklm.OpenSubKey(ServicesKey, false))
            {
                if (servicesKey == null) return services;
                foreach (var serviceName in servicesKey.GetSubKeyNames())
                {
                    using (var service = servicesKey.OpenSubKey(serviceName, false))
                    {
                        int type;
                        // Own-process (0x10) and shared-process (0x20) services; drivers are not services.
                        if (service == null || !int.TryParse(service.GetValue("Type")?.ToString(), out type) || (type & 0x30) == 0) continue;
                        services.Add(new WindowsService { Name = (service.GetValue("DisplayName") as string) ?? serviceName });
                    }
                }
            }
            return services;
        }

        /// <summary>
        /// The files the program left behind, one FileFix a file: those in its install folder and
        /// in folders named after it under the shared data folders. A folder is used only when
        /// LeftoverSafety accepts it (not a shared or system folder, not another program's) and,
        /// for a name match, when the name is specific enough.
        /// </summary>
        public List<FileFix> ScanUninstalledApp(InstalledAppModel app)
        {
            var leftovers = new List<FileFix>();
            if (app == null) return leftovers;

            var otherDirs = GetInstalledApps()
                .Where(a => !a.Equals(app) && !string.IsNullOrWhiteSpace(a.InstallLocation))
                .Select(a => a.InstallLocation)
                .ToList();

            var folders = new List<string>();
            if (!string.IsNullOrWhiteSpace(app.InstallLocation) && LeftoverSafety.InstallDirOk(app.InstallLocation, otherDirs))
            {
                folders.Add(app.InstallLocation.Trim().Trim('"'));
            }

            if (LeftoverSafety.SpecificName(app.Name))
            {
                foreach (var root in new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                })
                {
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                    foreach (var folder in LeftoverSafety.NamedFoldersShallow(root, app.Name.Trim()))
                    {
                        if (LeftoverSafety.InstallDirOk(folder, otherDirs)) folders.Add(folder);
                    }
                }
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders.Where(Directory.Exists))
            {
                IEnumerable<string> files;
                try
                {
                    files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList();
                }
                catch (Exception ex)
                {
                    _logger?.Trace($"[ScanUninstalledApp] {folder}: {ex.Message}");
                    continue;
                }
                foreach (var file in files)
                {
                    if (!seen.Add(file)) continue;
                    ulong length = 0;
                    try { length = (ulong)new FileInfo(file).Length; } catch (Exception) { }
                    leftovers.Add(new FileFix(ErrorTypes.FileApplication, file, Path.GetDirectoryName(file), app.Name, "", 1, length));
                }
            }
            return leftovers;
        }
    
        /// <summary>
        /// The service's clean of a program removed for everyone: the leftovers outside the user
        /// profiles are deleted. Answers "files|bytes" of what went.
        /// </summary>
        public string CleanMachineLeftovers(InstalledAppModel app, ILog logger)
        {
            var repair = new FileErrorRepairUtils(logger, null, null);
            uint files = 0;
            ulong bytes = 0;
            foreach (var leftover in ScanUninstalledApp(app).Where(f => Admin.LeftoversViaService.IsMachineFile(f.FileName)))
            {
                if (repair.genericDeleteFile(ToErrorItem(leftover), false, ShredType.Simple) == 1 && !File.Exists(leftover.FileName))
                {
                    files++;
                    bytes += leftover.nFileSize;
                }
            }
            logger?.Info($"[CleanMachineLeftovers] {app?.Name}: {files} files, {bytes} bytes");
            return files + "|" + bytes;
        }

        /// <summary>
        /// The leftover as the cleaners take it: one file of an uninstalled program, which the
        /// 24-hour age rule does not keep.
        /// </summary>
        private static FileErrorItem ToErrorItem(FileFix leftover)
        {
            return new FileErrorItem
            {
                ErrorId = (int)leftover.ErrorType,
                Issue = "Application Files",
                FileName = leftover.FileName,
                FolderName = leftover.FolderName,
                Description = leftover.ErrDescription,
                Files = leftover.nFilesNumber.ToString(),
                TotalSize = leftover.nFileSize,
                FileCount = (int)leftover.nFilesNumber,
                UninstallLeftover = true,
                ShouldFix = true
            };
        }

        /// <summary>
        /// Splits a command line into the program and its arguments: a quoted program ends at its
        /// closing quote; an unquoted one is the whole line when that is a file, else it ends
        /// after the first ".exe" that a space or the end follows, else at the first space.
        /// "MsiExec.exe /X{GUID}" gives MsiExec.exe and /X{GUID}; C:\Program Files\App\unins.exe /S
        /// gives C:\Program Files\App\unins.exe and /S. Null for a blank line.
        /// </summary>
        public static UninstallInfo SplitCommand(string commandLine)
        {
            var line = commandLine?.Trim();
            if (string.IsNullOrEmpty(line)) return null;

            int end;
            if (line[0] == '"')
            {
                end = line.IndexOf('"', 1);
                if (end < 0) return new UninstallInfo { UninstallExePath = line.Trim('"'), UninstallParams = "" };
                return new UninstallInfo { UninstallExePath = line.Substring(1, end - 1), UninstallParams = line.Substring(end + 1).Trim() };
            }
            if (File.Exists(line)) return new UninstallInfo { UninstallExePath = line, UninstallParams = "" };

            end = 0;
            while ((end = line.IndexOf(".exe", end, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                end += 4;
                if (end == line.Length || line[end] == ' ') break;
            }
            if (end < 0) end = line.IndexOf(' ');
            if (end < 0) end = line.Length;
            return new UninstallInfo { UninstallExePath = line.Substring(0, end), UninstallParams = line.Substring(end).Trim() };
        }

        /// <summary>
        /// The user's Metro (Store) apps from the package repository of the AppModel, each with
        /// its package folder, the version of its full package name and the size of its folder.
        /// A name that is a resource reference ("@{...}") gives way to the package's own name.
        /// They uninstall through PowerShell's Remove-AppxPackage.
        /// </summary>
        public List<InstalledAppModel> GetInstalledMetroApps()
        {
            var apps = new List<InstalledAppModel>();
            using (var packages = Registry.CurrentUser.OpenSubKey(MetroPackagesKey, false))
            {
                if (packages == null) return apps;
                foreach (var fullName in packages.GetSubKeyNames())
                {
                    using (var package = packages.OpenSubKey(fullName, false))
                    {
                        var folder = package?.GetValue("PackageRootFolder") as string;
                        if (string.IsNullOrEmpty(folder)) continue;
                        var parts = fullName.Split('_');
                        var name = (package.GetValue("DisplayName") as string)?.Trim();
                        if (string.IsNullOrEmpty(name) || name.StartsWith("@")) name = parts[0];

                        ulong size = 0;
                        try
                        {
                            if (Directory.Exists(folder))
                                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) size += (ulong)new FileInfo(file).Length;
                        }
                        catch (Exception ex)
                        {
                            _logger?.Trace($"[GetInstalledMetroApps] {folder}: {ex.Message}");
                        }

                        apps.Add(new InstalledAppModel
                        {
                            Name = name,
                            Version = parts.Length > 1 ? parts[1] : null,
                            Size = size,
                            InstallLocation = folder,
                            UninstallInfo = new UninstallInfo
                            {
                                UninstallExePath = "powershell.exe",
                                UninstallParams = "-NoProfile -NonInteractive -Command Remove-AppxPackage -Package '" + fullName + "'"
                            },
                            RegistryHive = RegistryHive.CurrentUser,
                            RegistryKeyName = fullName,
                            IsMetroApp = true
                        });
                    }
                }
            }
            return apps;
        }

        /// <summary>
        /// The icon of a program from its DisplayIcon value ("C:\App\app.exe,0", quoted or not):
        /// an image file as it is, else the icon of the file. Null when there is none.
        /// </summary>
        public ImageSource GetApplicationIcon(string iconPath)
        {
            var file = iconPath?.Trim();
            if (string.IsNullOrEmpty(file)) return null;
            int comma = file.LastIndexOf(',');
            if (comma > 0 && int.TryParse(file.Substring(comma + 1).Trim(), out _)) file = file.Substring(0, comma);
            file = file.Trim().Trim('"');
            if (!File.Exists(file)) return null;
            try
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext == ".ico" || ext == ".png" || ext == ".bmp" || ext == ".jpg" || ext == ".jpeg")
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(file);
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
                using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(file))
                {
                    if (icon == null) return null;
                    var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                    return source;
                }
            }
            catch (Exception ex)
            {
                _logger?.Trace($"[GetApplicationIcon] {iconPath}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Keeps the program files (.exe) of the app's install folder on the app, for matching
        /// its App Paths entries and its running processes.
        /// </summary>
        public void SetAppExiles(InstalledAppModel app)
        {
            if (app == null) return;
            app.Exiles = new List<string>();
            var dir = app.InstallLocation?.Trim().Trim('"');
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            try
            {
                app.Exiles.AddRange(Directory.EnumerateFiles(dir, "*.exe", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                _logger?.Trace($"[SetAppExiles] {dir}: {ex.Message}");
            }
        }

        /// <summary>
        /// Registry keys the program left, as full paths (HKEY_LOCAL_MACHINE\...): keys named
        /// exactly after it under the machine's and the user's Software key (also below its
        /// publisher's key), its App Paths entries (an exe of its install folder under the name
        /// of that exe) and the COM classes named after it or, unless clsidDefaultOnly, served
        /// from its install folder. The user's keys are those of HKEY_CURRENT_USER, or of
        /// HKEY_USERS\userKey when useUsersKey is set. A name that is not specific enough
        /// (LeftoverSafety.SpecificName) matches nothing by name, and a folder that
        /// LeftoverSafety.InstallDirOk refuses matches nothing by folder.
        /// </summary>
        public List<string> ScanAppRegistryLeftovers(InstalledAppModel installedAppModel, string userKey, bool useUsersKey, bool clsidDefaultOnly)
        {
            var found = new List<string>();
            if (installedAppModel == null) return found;
            var name = installedAppModel.Name?.Trim();
            bool byName = LeftoverSafety.SpecificName(name);

            string dir = null;
            var otherDirs = GetInstalledApps()
                .Where(a => !a.Equals(installedAppModel) && !string.IsNullOrWhiteSpace(a.InstallLocation))
                .Select(a => a.InstallLocation)
                .ToList();
            if (!string.IsNullOrWhiteSpace(installedAppModel.InstallLocation) && LeftoverSafety.InstallDirOk(installedAppModel.InstallLocation, otherDirs))
                dir = installedAppModel.InstallLocation.Trim().Trim('"').TrimEnd('\\');
            Func<string, bool> inDir = path =>
            {
                var p = path?.Trim().Trim('"');
                return dir != null && !string.IsNullOrEmpty(p)
                    && (p.Equals(dir, StringComparison.OrdinalIgnoreCase) || p.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase));
            };

            var softwareRoots = new List<Tuple<RegistryHive, string, string>>
            {
                Tuple.Create(RegistryHive.LocalMachine, "HKEY_LOCAL_MACHINE", "SOFTWARE"),
                Tuple.Create(RegistryHive.LocalMachine, "HKEY_LOCAL_MACHINE", @"SOFTWARE\WOW6432Node"),
                useUsersKey && !string.IsNullOrEmpty(userKey)
                    ? Tuple.Create(RegistryHive.Users, "HKEY_USERS", userKey + @"\Software")
                    : Tuple.Create(RegistryHive.CurrentUser, "HKEY_CURRENT_USER", "Software"),
            };

            foreach (var root in softwareRoots)
            {
                using (var baseKey = RegistryKey.OpenBaseKey(root.Item1, RegistryView.Registry64))
                {
                    if (byName)
                    {
                        var parents = new List<string> { root.Item3 };
                        var publisher = installedAppModel.Publisher?.Trim();
                        if (!string.IsNullOrEmpty(publisher)) parents.Add(root.Item3 + "\\" + publisher);
                        foreach (var parent in parents)
                        {
                            using (var key = baseKey.OpenSubKey(parent, false))
                            {
                                if (key == null) continue;
                                foreach (var sub in key.GetSubKeyNames().Where(k => LeftoverSafety.KeyNameMatches(k, name)))
                                    found.Add(root.Item2 + "\\" + parent + "\\" + sub);
                            }
                        }
                    }

                    if (root.Item1 == RegistryHive.LocalMachine && root.Item3 == "SOFTWARE")
                    {
                        using (var appPaths = baseKey.OpenSubKey(AppPathsKey, false))
                        {
                            foreach (var entry in appPaths?.GetSubKeyNames() ?? new string[0])
                            {
                                using (var key = appPaths.OpenSubKey(entry, false))
                                {
                                    var exe = key?.GetValue("") as string;
                                    if (inDir(exe) && LeftoverSafety.ExeNameMatches(entry, exe.Trim().Trim('"')))
                                        found.Add(root.Item2 + "\\" + AppPathsKey + "\\" + entry);
                                }
                            }
                        }
                    }

                    var classes = root.Item3 + @"\Classes\CLSID";
                    using (var clsids = baseKey.OpenSubKey(classes, false))
                    {
                        foreach (var clsid in clsids?.GetSubKeyNames() ?? new string[0])
                        {
                            using (var key = clsids.OpenSubKey(clsid, false))
                            {
                                if (key == null) continue;
                                bool match = byName && LeftoverSafety.KeyNameMatches(key.GetValue("") as string, name);
                                if (!match && !clsidDefaultOnly)
                                {
                                    foreach (var server in new[] { "InprocServer32", "LocalServer32" })
                                    {
                                        using (var serverKey = key.OpenSubKey(server, false))
                                        {
                                            if (inDir(serverKey?.GetValue("") as string)) match = true;
                                        }
                                    }
                                }
                                if (match) found.Add(root.Item2 + "\\" + classes + "\\" + clsid);
                            }
                        }
                    }
                }
            }
            return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The command line that runs the operation on the app: for a Windows Installer program
        /// (WindowsInstaller 1, key named by its product code) msiexec /x, /fa or /i with that
        /// code; otherwise its UninstallString to uninstall and its ModifyPath to modify or, unless
        /// NoRepair is set, to repair. A Metro app can only be uninstalled. Null when the
        /// program has no such command.
        /// </summary>
        public UninstallInfo GetOperationCommand(InstalledAppModel app, Operation operation)
        {
            if (app == null) return null;
            if (app.IsMetroApp) return operation == Operation.Uninstall ? app.UninstallInfo : null;

            using (var baseKey = RegistryKey.OpenBaseKey(app.RegistryHive, RegistryView.Registry64))
            {
                RegistryKey key = null;
                foreach (var uninstall in new[] { UninstallKey, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    key = baseKey.OpenSubKey(uninstall + "\\" + app.RegistryKeyName, false);
                    if (key != null) break;
                }
                if (key == null) return operation == Operation.Uninstall ? app.UninstallInfo : null;
                using (key)
                {
                    Guid productCode;
                    if (key.GetValue("WindowsInstaller")?.ToString() == "1" && Guid.TryParse(app.RegistryKeyName, out productCode))
                    {
                        var option = operation == Operation.Uninstall ? "/x" : operation == Operation.Repair ? "/fa" : "/i";
                        return new UninstallInfo { UninstallExePath = "msiexec.exe", UninstallParams = option + " " + app.RegistryKeyName };
                    }
                    switch (operation)
                    {
                        case Operation.Uninstall:
                            return SplitCommand(key.GetValue("UninstallString") as string);
                        case Operation.Repair:
                            if (key.GetValue("NoRepair")?.ToString() == "1") return null;
                            return SplitCommand(key.GetValue("ModifyPath") as string);
                        default:
                            if (key.GetValue("NoModify")?.ToString() == "1") return null;
                            return SplitCommand(key.GetValue("ModifyPath") as string);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the operation on each app in turn and reports each step on
        /// UninstallAppsProgressUpdated. An uninstaller that ends with 0, 1641 or 3010 (restart
        /// needed) has done its work; one that runs longer than UninstallTimeout is left running.
        /// After a full uninstall the app's file and registry leftovers are scanned and, when
        /// there are any and confirmFunc agrees, deleted the way the settings say.
        /// </summary>
        public Task UninstallApps(
            List<InstalledAppModel> appsToUninstall,
            Operation operation,
            UninstallOperationType uninstallOperationType,
            CancellationToken cancellationToken,
            ILog logger,
            IApplicationSettings applicationSettings,
            Func<bool> confirmFunc)
        {
            var log = logger ?? _logger;
            var apps = (appsToUninstall ?? new List<InstalledAppModel>()).Where(a => a != null).ToList();
            return Task.Run(() =>
            {
                for (int i = 0; i < apps.Count && !cancellationToken.IsCancellationRequested; i++)
                {
                    var app = apps[i];
                    var status = Run(app, operation, i, apps.Count, cancellationToken, log);
                    if (status == UninstallAppStatus.Uninstalled && operation == Operation.Uninstall && uninstallOperationType == UninstallOperationType.FullUninstall)
                    {
                        Report(app, UninstallAppStatus.Scanning, i, apps.Count, null, null);
                        var files = ScanUninstalledApp(app);
                        var keys = ScanAppRegistryLeftovers(app, null, false, false);
                        if ((files.Count > 0 || keys.Count > 0) && confirmFunc != null && confirmFunc())
                        {
                            Report(app, UninstallAppStatus.Cleaning, i, apps.Count, files, keys);
                            var repair = new FileErrorRepairUtils(log, applicationSettings, null);
                            foreach (var file in files)
                            {
                                if (cancellationToken.IsCancellationRequested) break;
                                repair.genericDeleteFile(ToErrorItem(file), false, applicationSettings?.FileDeleteOption ?? ShredType.Simple);
                            }
                            var registry = new RegistryRepairUtils(log);
                            foreach (var key in keys) registry.DeleteRegistryKey(key);
                        }
                        status = UninstallAppStatus.Uninstalled;
                    }
                    Report(app, status, i + 1, apps.Count, null, null);
                }
            });
        }

        private UninstallAppStatus Run(InstalledAppModel app, Operation operation, int done, int total, CancellationToken cancellationToken, ILog log)
        {
            var command = GetOperationCommand(app, operation);
            if (string.IsNullOrWhiteSpace(command?.UninstallExePath))
            {
                log?.Info($"[UninstallApps] {app.Name}: no {operation} command");
                return UninstallAppStatus.Failed;
            }
            Report(app, UninstallAppStatus.Uninstalling, done, total, null, null);
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(command.UninstallExePath, command.UninstallParams ?? "") { UseShellExecute = true }))
                {
                    if (process == null) return UninstallAppStatus.Failed;
                    var deadline = DateTime.UtcNow + UninstallTimeout;
                    while (!process.WaitForExit(500))
                    {
                        if (cancellationToken.IsCancellationRequested) return UninstallAppStatus.NotStarted;
                        if (DateTime.UtcNow > deadline) return UninstallAppStatus.UninstallTimeout;
                    }
                    int code = process.ExitCode;
                    log?.Info($"[UninstallApps] {app.Name}: {operation} ended with {code}");
                    return code == 0 || code == 1641 || code == 3010 ? UninstallAppStatus.Uninstalled : UninstallAppStatus.Failed;
                }
            }
            catch (Exception ex)
            {
                log?.Error($"[UninstallApps] {app.Name}: {ex.Message}");
                return UninstallAppStatus.Failed;
            }
        }

        private void Report(InstalledAppModel app, UninstallAppStatus status, int done, int total, List<FileFix> files, List<string> keys)
        {
            UninstallAppsProgressUpdated?.Invoke(this, new UninstallAppsProgressUpdatedEventArgs
            {
                App = app,
                Status = status,
                Done = done,
                Total = total,
                FileLeftovers = files,
                RegistryLeftovers = keys
            });
        }

        /// <summary>
        /// Deletes the leftovers that the uninstall popup handed on: Base64 of the UTF-8 JSON list
        /// of FileErrorItem, each file deleted the way the settings say. Progress goes out as the
        /// Cleaning of an app of that name and version, then Uninstalled.
        /// </summary>
        public Task CleanUninstallAppLeftovers(string appName, string appVersion, string leftovers, ILog logger, IApplicationSettings applicationSettings, CancellationToken cancellationToken)
        {
            var log = logger ?? _logger;
            return Task.Run(() =>
            {
                var items = JsonConvert.DeserializeObject<List<FileErrorItem>>(Encoding.UTF8.GetString(Convert.FromBase64String(leftovers ?? ""))) ?? new List<FileErrorItem>();
                var app = new InstalledAppModel { Name = appName, Version = appVersion };
                Report(app, UninstallAppStatus.Cleaning, 0, 1, null, null);
                var repair = new FileErrorRepairUtils(log, applicationSettings, null);
                foreach (var item in items.Where(x => x != null && x.ShouldFix))
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    item.UninstallLeftover = true;
                    repair.genericDeleteFile(item, false, applicationSettings?.FileDeleteOption ?? ShredType.Simple);
                }
                log?.Info($"[CleanUninstallAppLeftovers] {appName} {appVersion}: {items.Count} items");
                Report(app, UninstallAppStatus.Uninstalled, 1, 1, null, null);
            });
        }

        public void StartUninstallerService()
        {
            using (var service = new ServiceController(UninstallerServiceName))
            {
                if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending) return;
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        public void StopUninstallerService()
        {
            using (var service = new ServiceController(UninstallerServiceName))
            {
                if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.StopPending) return;
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>False also when the service is not installed or cannot be asked.</summary>
        public bool IsUninstallerServiceRunning()
        {
            try
            {
                using (var service = new ServiceController(UninstallerServiceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                _logger?.Trace($"[IsUninstallerServiceRunning] {ex.Message}");
                return false;
            }
        }

        public void StartSmartScanService()
        {
            SetSmartScan(true);
        }

        public void StopSmartScanService()
        {
            SetSmartScan(false);
        }

        private void SetSmartScan(bool on)
        {
            var why = Admin.MachineStartup.SetTaskEnabled(SmartScanTaskPath, on ? "on" : "off");
            if (why != null) _logger?.Error($"[SmartScan] {(on ? "start" : "stop")}: {why}");
        }
    }
}
