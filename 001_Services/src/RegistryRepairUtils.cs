/*
 * Registry access by full path ("HKEY_LOCAL_MACHINE\SOFTWARE\X", or the short HKLM\, HKCU\, HKCR\,
 * HKU\ and HKCC\ forms): opening a key, and deleting a key tree or one value for the repairs. Keys
 * are opened in the 64-bit view, so a 32-bit process sees the same keys as 64-bit tools and reaches
 * the 32-bit copies only through an explicit Wow6432Node in the path.
 */
using System;
using Microsoft.Win32;
using Services.Interfaces;

namespace Services
{
    public class RegistryRepairUtils
    {
        private readonly ILog _logger;

        public RegistryRepairUtils(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Splits a full path into its hive and the path below it. False for an unknown hive.
        /// Leading and trailing backslashes are ignored; the subkey is empty for a bare hive.
        /// </summary>
        private static bool Split(string fullRegistryPath, out RegistryHive hive, out string subKey)
        {
            hive = RegistryHive.LocalMachine;
            subKey = null;
            if (string.IsNullOrWhiteSpace(fullRegistryPath)) return false;
            var path = fullRegistryPath.Trim().Trim('\\');
            var slash = path.IndexOf('\\');
            var root = slash < 0 ? path : path.Substring(0, slash);
            subKey = slash < 0 ? "" : path.Substring(slash + 1);
            switch (root.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": case "HKLM": hive = RegistryHive.LocalMachine; return true;
                case "HKEY_CURRENT_USER": case "HKCU": hive = RegistryHive.CurrentUser; return true;
                case "HKEY_CLASSES_ROOT": case "HKCR": hive = RegistryHive.ClassesRoot; return true;
                case "HKEY_USERS": case "HKU": hive = RegistryHive.Users; return true;
                case "HKEY_CURRENT_CONFIG": case "HKCC": hive = RegistryHive.CurrentConfig; return true;
                default: return false;
            }
        }

        /// <summary>
        /// The key at the full path, opened for writing when writable is set; the caller disposes
        /// it. Null when the hive is unknown, the key is missing or access is refused. A missing
        /// key is not created.
        /// </summary>
        public RegistryKey OpenSubKeyByString(string fullRegistryPath, bool writable)
        {
            try
            {
                RegistryHive hive;
                string subKey;
                if (!Split(fullRegistryPath, out hive, out subKey)) return null;
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    // A bare hive opens a new handle on the hive itself, so disposing the base key
                    // does not close what is returned.
                    return baseKey.OpenSubKey(subKey, writable);
                }
            }
            catch (Exception e)
            {
                _logger?.Error("[OpenSubKeyByString] path=" + fullRegistryPath + " exception=" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Deletes the key at the full path with all its subkeys. True when the key is not there
        /// afterwards (a key that was already gone counts as done); false for a hive itself, an
        /// unknown hive or a refused delete.
        /// </summary>
        public bool DeleteRegistryKey(string fullRegistryPath)
        {
            try
            {
                RegistryHive hive;
                string subKey;
                // A hive is never deleted, and a path without a subkey names one.
                if (!Split(fullRegistryPath, out hive, out subKey) || subKey.Length == 0) return false;
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    baseKey.DeleteSubKeyTree(subKey, false);
                    using (var left = baseKey.OpenSubKey(subKey, false))
                    {
                        return left == null;
                    }
                }
            }
            catch (Exception e)
            {
                _logger?.Error("[DeleteRegistryKey] path=" + fullRegistryPath + " exception=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes one value of the key at the full path. True when the value is not there
        /// afterwards, including when the key or the value was already gone; false when the
        /// delete is refused or the hive is unknown.
        /// </summary>
        public bool DeleteRegistryValue(string fullRegistryPath, string valueName)
        {
            try
            {
                RegistryHive hive;
                string subKey;
                if (!Split(fullRegistryPath, out hive, out subKey)) return false;
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(subKey, true))
                {
                    // Null only for a missing key: a key we may not write throws instead, and
                    // that ends in false below.
                    if (key == null) return true;
                    key.DeleteValue(valueName ?? "", false);
                    return Array.IndexOf(key.GetValueNames(), valueName ?? "") < 0;
                }
            }
            catch (Exception e)
            {
                _logger?.Error("[DeleteRegistryValue] path=" + fullRegistryPath + " value=" + valueName + " exception=" + e.Message);
                return false;
            }
        }
    }
}
