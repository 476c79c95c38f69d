/*
 * Reads the Windows startup entries that the advanced system report lists: the values of one Run-
 * style registry key, and the files of one Startup folder, each as a StartupItem. A registry item
 * keeps the key path as Path, the value name as Name and the command line as File; a folder item
 * keeps the folder as Path, the file name as Name and the full file path as File, so a repair can
 * delete the value (Path, Name) or the file (Path\Name); IsEnabled is the entry's StartupApproved
 * state. Quick() opens a scope in which the calling thread reads at the lowest scheduling
 * priority, so a background report does not slow the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;

namespace Services
{
    public class WindwsStartupOptimizerUtils
    {
        private readonly ILog _logger;

        public WindwsStartupOptimizerUtils(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Lowers the calling thread's priority until the returned scope is disposed; the priority
        /// it had is put back then.
        /// </summary>
        public static IDisposable Quick()
        {
            return new PriorityScope(Thread.CurrentThread);
        }

        private sealed class PriorityScope : IDisposable
        {
            private readonly Thread _thread;
            private readonly ThreadPriority _old;

            public PriorityScope(Thread thread)
            {
                _thread = thread;
                _old = thread.Priority;
                thread.Priority = ThreadPriority.Lowest;
            }

            public void Dispose()
            {
                _thread.Priority = _old;
            }
        }

        /// <summary>
        /// One item per value of the key at regPath (a full path, hive name included). A missing key
        /// gives an empty list; a value that can't be read is left out.
        /// </summary>
        public List<StartupItem> getRegistryStartupItems(string regPath)
        {
            var items = new List<StartupItem>();
            try
            {
                using (RegistryKey key = new RegistryRepairUtils(_logger).OpenSubKeyByString(regPath, false))
                {
                    if (key == null) return items;
                    foreach (string name in key.GetValueNames())
                    {
                        try
                        {
                            string command = Convert.ToString(key.GetValue(name)) ?? "";
                            items.Add(MakeItem("Registry", name, command, regPath,
                                Services.TrustRating.TrustRatingService.ExtractFilePath(command), StartupItemTypes.StartupRegistryItem));
                        }
                        catch (Exception e)
                        {
                            _logger?.Trace("[getRegistryStartupItems] value=" + name + " exception=" + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger?.Error("[getRegistryStartupItems] path=" + regPath + " exception=" + e.Message);
            }
            return items;
        }

        /// <summary>
        /// One item per file in the folder (not its subfolders). The folder's own desktop.ini is
        /// Explorer's, not a program, and is left out. A missing folder gives an empty list.
        /// </summary>
        public List<StartupItem> getFileStartupItems(string folder)
        {
            var items = new List<StartupItem>();
            try
            {
                if (!Directory.Exists(folder)) return items;
                foreach (string file in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileName(file);
                    if (string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    items.Add(MakeItem("Startup Folder", name, file, folder, file, StartupItemTypes.StartupFileItem));
                }
            }
            catch (Exception e)
            {
                _logger?.Error("[getFileStartupItems] folder=" + folder + " exception=" + e.Message);
            }
            return items;
        }

        /// <summary>
        /// Version, publisher, details and MD5 come from the file the entry starts, when it exists.
        /// </summary>
        private StartupItem MakeItem(string itemType, string name, string file, string path, string target, StartupItemTypes type)
        {
            var ie = new StartupOptimizerIEUtils(_logger);
            string version = "N/A", publisher = "N/A";
            if (!string.IsNullOrEmpty(target) && File.Exists(target))
            {
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(target);
                version = info.FileVersion ?? "N/A";
                publisher = info.CompanyName ?? "N/A";
            }
            var item = new StartupItem(true, itemType, name, version, publisher, file, path,
                ie.getfileInformation(target), type, ie.getFileMD5Hash(target));
            item.IsEnabled = Services.StartupManager.StartupSwitches.IsApproved(item);
            return item;
        }
    }
}
