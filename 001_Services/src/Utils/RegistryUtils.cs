/*
 * Registry values of the product that are read from more than one process: the install folder and
 * install time under HKEY_LOCAL_MACHINE, the user's settings under HKEY_CURRENT_USER\Software\SpyZooka
 * (the key ApplicationSettings keeps, which the service reads for each user through HKEY_USERS), the
 * ignore list, the shared logger, and the Explorer right-click menus under HKEY_CLASSES_ROOT. Flags
 * are stored as the strings "1" and "0", as ApplicationSettings stores them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Microsoft.Win32;
using Services.Infrastructure;
using Services.Interfaces;

namespace Services.Utils
{
    public static class RegistryUtils
    {
        /// <summary>The per-user settings key (below HKEY_CURRENT_USER), and its machine-wide twin below HKEY_LOCAL_MACHINE.</summary>
        private const string SettingsKey = @"Software\SpyZooka";

        /// <summary>The subkey of SettingsKey holding one value per ignored item.</summary>
        private const string IgnoreKeys = "IgnoreKeys";

        /// <summary>
        /// The main program the right-click menus start, installed beside Services.dll
        /// (Constants.FennoLinAppFileName).
        /// </summary>
        private const string AppFileName = "FennoLin.exe";

        /// <summary>The Recycle Bin's shell key, which gets the shredder entry too.</summary>
        private const string RecycleBinShell = @"CLSID\{645FF040-5081-101B-9F08-00AA002F954E}\shell";

        private static readonly object LoggerGate = new object();
        private static ILog _logger;

        /// <summary>
        /// The install folder: InstallPath under HKEY_LOCAL_MACHINE\SOFTWARE\FennoLin (64-bit view),
        /// readable by the service and by every user. Null when it is not set.
        /// </summary>
        public static string GetFennoLinInstallPath()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(@"SOFTWARE\FennoLin", false))
            {
                return key?.GetValue("InstallPath") as string;
            }
        }

        // ------------------------------------------------------------------ settings

        /// <summary>
        /// A flag from the user's settings: "1" (or a DWORD 1, or "true") is true, "0" (or 0, or
        /// "false") is false, and anything else, a missing value included, gives defaultValue.
        /// With writeDefault a missing value is stored as the default, so the service and the
        /// other programs see the same answer.
        /// </summary>
        public static bool GetRegistrySettingValue(string name, bool defaultValue, bool writeDefault = false)
        {
            object raw;
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey, false))
            {
                raw = key?.GetValue(name);
            }
            if (raw == null)
            {
                if (writeDefault) SetRegistrySettingValue(name, defaultValue);
                return defaultValue;
            }
            var text = Convert.ToString(raw, CultureInfo.InvariantCulture).Trim();
            if (text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (text == "0" || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) return false;
            return defaultValue;
        }

        /// <summary>Stores a flag in the user's settings as "1" or "0".</summary>
        public static void SetRegistrySettingValue(string name, bool value)
        {
            SetRegistrySettingValue(name, value ? "1" : "0");
        }

        /// <summary>Stores a string in the user's settings; the key is made when missing.</summary>
        public static void SetRegistrySettingValue(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.SetValue(name, value ?? "", RegistryValueKind.String);
            }
        }

        /// <summary>
        /// A value of the settings key, the user's (currentUser) or the machine's, as T: a value
        /// already of that type as it is, anything else converted; default(T) when it is missing or
        /// can't be converted.
        /// </summary>
        public static T GetRegistryKeyValue<T>(string name, bool currentUser)
        {
            using (var key = (currentUser ? Registry.CurrentUser : Registry.LocalMachine).OpenSubKey(SettingsKey, false))
            {
                var raw = key?.GetValue(name);
                if (raw == null) return default(T);
                if (raw is T) return (T)raw;
                try { return (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { return default(T); }
            }
        }

        /// <summary>
        /// The items the user told the scans to ignore: the data of each value under the IgnoreKeys
        /// subkey of the settings key (the user's, or with currentUser false the machine's), as
        /// ApplicationSettings saves them. Never null; empty when there are none.
        /// </summary>
        public static string[] GetIgnoredFilesSettings(bool currentUser)
        {
            var items = new List<string>();
            using (var key = (currentUser ? Registry.CurrentUser : Registry.LocalMachine).OpenSubKey(SettingsKey + "\\" + IgnoreKeys, false))
            {
                if (key == null) return items.ToArray();
                foreach (var name in key.GetValueNames())
                {
                    // The key's own default value is not an item.
                    if (name.Length == 0) continue;
                    var data = key.GetValue(name) as string;
                    if (!string.IsNullOrEmpty(data)) items.Add(data);
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// When this copy was installed: InstallTime (.NET ticks) under
        /// HKEY_LOCAL_MACHINE\Software\DraleRel, 64-bit view first. Throws when no install time
        /// is recorded, as for a copy that wasn't installed.
        /// </summary>
        public static DateTime GetAppInstallDate()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = hklm.OpenSubKey(@"Software\DraleRel", false))
                {
                    long ticks;
                    var text = key?.GetValue("InstallTime")?.ToString();
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks)
                        && ticks > 0 && ticks < DateTime.MaxValue.Ticks)
                        return new DateTime(ticks);
                }
            }
            throw new InvalidOperationException("no install time recorded");
        }

        /// <summary>
        /// The program's logger: the ILog of the container the bootstrapper built, or, before there
        /// is one (or in a process without one), a shared NLog logger whose reports follow the
        /// user's IsLogReportsEnabled setting.
        /// </summary>
        public static ILog GetLogger()
        {
            try
            {
                var fromContainer = ServiceLocator.Current.GetInstance<IContainer>().Resolve<ILog>();
                if (fromContainer != null) return fromContainer;
            }
            catch (Exception) { }
            lock (LoggerGate)
            {
                if (_logger == null)
                {
                    var logger = new LoggerNLog();
                    try { logger.IsLogReportsEnabled = GetRegistrySettingValue("IsLogReportsEnabled", false); } catch (Exception) { }
                    _logger = logger;
                }
                return _logger;
            }
        }

        // ------------------------------------------------------------------ right-click menus

        /// <summary>"Scan with SpyZooka" on files and folders.</summary>
        public static void CreateSpywareContextMenu()
        {
            var app = AppPath();
            AddMenu(@"Directory\shell", "SpyZooka Spyware", "Scan with SpyZooka", app, "/scan \"%1\"");
            AddMenu(@"*\shell", "SpyZooka Spyware", "Scan with SpyZooka", app, "/scan \"%1\"");
        }

        /// <summary>Removes the scan entry; with legacy also the one of the old brand.</summary>
        public static void RemoveSpywareContextMenu(bool legacy = false)
        {
            RemoveMenu(@"Directory\shell", "SpyZooka Spyware");
            RemoveMenu(@"*\shell", "SpyZooka Spyware");
            if (!legacy) return;
            RemoveMenu(@"Directory\shell", "Belvarex Spyware");
            RemoveMenu(@"*\shell", "Belvarex Spyware");
        }

        /// <summary>"Uninstall with SpyZooka" on files (a program or its shortcut).</summary>
        public static void CreateUninstallContextMenu()
        {
            AddMenu(@"*\shell", "SpyZooka Uninstall", "Uninstall with SpyZooka", AppPath(), "/uninstall \"%1\"");
        }

        /// <summary>Removes the uninstall entry; with legacy also those of the old brands.</summary>
        public static void RemoveUninstallContextMenu(bool legacy = false)
        {
            RemoveMenu(@"*\shell", "SpyZooka Uninstall");
            if (!legacy) return;
            RemoveMenu(@"*\shell", "Belvarex Uninstall");
            RemoveMenu(@"*\shell", "SpeedZooka Uninstall");
        }

        /// <summary>"Shred with SpyZooka" on files, folders and the Recycle Bin.</summary>
        public static void CreateShredderContextMenu()
        {
            var app = AppPath();
            AddMenu(@"Directory\shell", "SpyZooka Shredder", "Shred with SpyZooka", app, "/shred \"%1\"");
            AddMenu(@"*\shell", "SpyZooka Shredder", "Shred with SpyZooka", app, "/shred \"%1\"");
            // The Recycle Bin has no path of its own to pass.
            AddMenu(RecycleBinShell, "SpyZooka Shredder", "Shred with SpyZooka", app, "/shred --recyclebin");
        }

        /// <summary>Removes the shredder entries; with legacy also those of the old brands.</summary>
        public static void RemoveShredderContextMenu(bool legacy = false)
        {
            foreach (var tree in new[] { @"Directory\shell", @"*\shell", RecycleBinShell })
            {
                RemoveMenu(tree, "SpyZooka Shredder");
                if (!legacy) continue;
                RemoveMenu(tree, "Belvarex Shredder");
                RemoveMenu(tree, "SpeedZooka Shredder");
            }
        }

        /// <summary>
        /// The main program: in the install folder when one is recorded, otherwise beside
        /// Services.dll.
        /// </summary>
        private static string AppPath()
        {
            string folder = null;
            try { folder = GetFennoLinInstallPath(); } catch (Exception) { }
            return string.IsNullOrEmpty(folder)
                ? FileUtils.GetPathOfFileInSameDirectory(AppFileName)
                : System.IO.Path.Combine(folder, AppFileName);
        }

        /// <summary>
        /// Writes HKEY_CLASSES_ROOT\tree\name (64-bit view, as ContextMenus reads it): the text
        /// shown, the program's icon, and the command "program" arguments. Needs administrator
        /// rights; throws without them.
        /// </summary>
        private static void AddMenu(string tree, string name, string text, string app, string arguments)
        {
            using (var hkcr = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
            using (var key = hkcr.CreateSubKey(tree + "\\" + name))
            using (var command = key.CreateSubKey("command"))
            {
                key.SetValue("", text, RegistryValueKind.String);
                key.SetValue("Icon", app, RegistryValueKind.String);
                command.SetValue("", "\"" + app + "\" " + arguments, RegistryValueKind.String);
            }
        }

        /// <summary>Deletes HKEY_CLASSES_ROOT\tree\name with its command; a missing entry is fine.</summary>
        private static void RemoveMenu(string tree, string name)
        {
            using (var hkcr = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
            {
                hkcr.DeleteSubKeyTree(tree + "\\" + name, false);
            }
        }
    }
}
