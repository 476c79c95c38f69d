/*
 * Reads the registry read-only for footprint checks, turning a missing key, denied access or any
 * other exception into false or an empty result so one bad key never stops a scan. Every method
 * opens its key through Open and disposes it before returning, so no handle outlives a call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Services.Footprints
{
    /// <summary>Production registry adapter; per-call failures -> "absent". I/O: HKLM/HKCU read-only.</summary>
    public sealed class RealFootprintRegistry : IFootprintRegistry
    {
        public bool Is64BitOs { get { return Environment.Is64BitOperatingSystem; } }

        /// <summary>
        /// Any root but "HKLM" means HKEY_CURRENT_USER and any view but "32" means the 64-bit view;
        /// the base key is disposed here, while the returned subkey, or null when absent, is the
        /// caller's to dispose.
        /// </summary>
        private static RegistryKey Open(string root, string key, string view)
        {
            RegistryHive hive = root == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            RegistryView v = view == "32" ? RegistryView.Registry32 : RegistryView.Registry64;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, v))
            { return baseKey.OpenSubKey(key, false); }
        }

        public bool KeyExists(string root, string key, string view)
        {
            try { using (RegistryKey k = Open(root, key, view)) { return k != null; } }
            catch (Exception) { return false; }
        }

        public IEnumerable<string> SubKeyNames(string root, string key, string view)
        {
            // The names are copied into an array before the key is disposed; a missing key gives
            // an empty array.
            try { using (RegistryKey k = Open(root, key, view)) { return k?.GetSubKeyNames() ?? new string[0]; } }
            catch (Exception) { return new string[0]; }
        }

        public IEnumerable<string> ValueNames(string root, string key, string view)
        {
            try { using (RegistryKey k = Open(root, key, view)) { return k?.GetValueNames() ?? new string[0]; } }
            catch (Exception) { return new string[0]; }
        }

        public bool TryGetValue(string root, string key, string name, string view, out object value)
        {
            value = null;
            try
            {
                using (RegistryKey k = Open(root, key, view))
                {
                    // The case-insensitive name check separates an absent value, which returns
                    // false, from one that exists.
                    if (k == null || !k.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase)) return false;
                    // Expandable strings come back with their %VAR% references unexpanded.
                    value = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    return true;
                }
            }
            catch (Exception) { return false; }
        }
    }
}
