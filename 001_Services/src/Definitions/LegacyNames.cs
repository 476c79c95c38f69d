/*
 * The names the product was shipped under before, and the move of their registry keys to the
 * current one. FolderNames are the install folder names that older versions used. MigrateHive
 * copies each legacy key found under a hive (or under several views of it) into Software\SpyZooka,
 * where the settings live now, and deletes the old key; it returns the legacy key paths it moved.
 * MachineNeedsMigration tells whether HKEY_LOCAL_MACHINE still holds one, so the machine-wide move
 * can be handed to the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Services.Settings;

namespace Services.Definitions
{
    public static class LegacyNames
    {
        /// <summary>Where the settings live now, under each hive.</summary>
        private const string CurrentKey = @"Software\SpyZooka";

        /// <summary>Keys older versions kept their settings in, under each hive.</summary>
        private static readonly string[] LegacyKeys = { @"Software\Belvarex" };

        /// <summary>Install folder names older versions used.</summary>
        public static readonly string[] FolderNames = { "Belvarex", "FennoLin", "SpyZooka" };

        /// <summary>
        /// Moves the legacy keys under this hive into the current key and returns the paths of the
        /// keys moved (as @"Software\Belvarex"); empty when there were none. Values already in the
        /// current key are overwritten by the legacy ones, as a first start after an upgrade
        /// expects.
        /// </summary>
        public static List<string> MigrateHive(RegistryKey hive)
        {
            return MigrateHive(hive, new[] { hive });
        }

        /// <summary>
        /// Same, with the legacy keys looked for in each of the given views of the hive (the 64-bit
        /// and the 32-bit one) and all copied into the current key of the first argument. A path
        /// moved from two views is listed once.
        /// </summary>
        public static List<string> MigrateHive(RegistryKey target, RegistryKey[] sources)
        {
            var moved = new List<string>();
            if (target == null) return moved;
            foreach (var source in (sources ?? new RegistryKey[0]).Where(s => s != null))
            {
                foreach (var legacy in LegacyKeys)
                {
                    using (var old = source.OpenSubKey(legacy, false))
                    {
                        if (old == null) continue;
                        // The destination is created first, so CopyTo merges into an existing key
                        // or a new one alike. A copy that throws leaves the old key in place.
                        using (var current = target.CreateSubKey(CurrentKey))
                            old.CopyTo(current);
                    }
                    source.DeleteSubKeyTree(legacy, false);
                    if (!moved.Contains(legacy, StringComparer.OrdinalIgnoreCase)) moved.Add(legacy);
                }
            }
            return moved;
        }

        /// <summary>
        /// True when HKEY_LOCAL_MACHINE, in either view, still holds a legacy key. Reading needs no
        /// elevation; the move itself does.
        /// </summary>
        public static bool MachineNeedsMigration()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    foreach (var legacy in LegacyKeys)
                        using (var k = hklm.OpenSubKey(legacy, false))
                            if (k != null) return true;
            }
            return false;
        }
    }
}
