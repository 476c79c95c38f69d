using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Services.Models.Uninstaller
{
    /// <summary>
    /// A program from an Uninstall key. Two entries are the same program when they come from the
    /// same key (hive and key name) under the same name, so a program keeps its identity across
    /// passes while its size or version text changes.
    /// </summary>
    public class InstalledAppModel
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Publisher { get; set; }
        public ulong Size { get; set; }
        public string InstallLocation { get; set; }
        public UninstallInfo UninstallInfo { get; set; }
        public RegistryHive RegistryHive { get; set; }
        public string RegistryKeyName { get; set; }
        public bool IsMetroApp { get; set; }
        /// <summary>The DisplayIcon value: an icon, image or program file, with ",index" or not.</summary>
        public string IconPath { get; set; }
        /// <summary>The program files (.exe) of the install folder, once SetAppExiles has run.</summary>
        public List<string> Exiles { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as InstalledAppModel;
            return other != null
                && RegistryHive == other.RegistryHive
                && string.Equals(RegistryKeyName, other.RegistryKeyName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(RegistryKeyName ?? "") ^ (int)RegistryHive;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
