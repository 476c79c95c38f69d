/*
 * The UninstallerService lists the installed programs (the Uninstall keys of HKLM and HKCU, both
 * registry views) and the machine's services, and finds the files a removed program left behind:
 * its install folder and folders named after it in the shared data folders, each kept only when
 * LeftoverSafety allows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Services.Definitions;
using Services.Interfaces;
using Microsoft.Win32;
using Services.Models.Uninstaller;
using Services.Models;
using Services.Models.AdvancedTools.HardwareMonitor;

namespace Services.Uninstaller
{
    public class UninstallerService
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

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
                UninstallInfo = new UninstallInfo { UninstallExePath = appKey.GetValue("UninstallString") as string },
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
                var item = new FileErrorItem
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
                if (repair.genericDeleteFile(item, false, ShredType.Simple) == 1 && !File.Exists(leftover.FileName))
                {
                    files++;
                    bytes += leftover.nFileSize;
                }
            }
            logger?.Info($"[CleanMachineLeftovers] {app?.Name}: {files} files, {bytes} bytes");
            return files + "|" + bytes;
        }
    }
}
