/*
 * Lists installed programs by walking the Uninstall registry key in the 64-bit and 32-bit machine
 * views and in the current user hive. Entries without a display name, system components and child
 * updates (ParentKeyName) are skipped, and string values are trimmed, with missing ones read as
 * empty strings. A view or subkey that throws is skipped, so one bad key never stops the listing.
 * Duplicates across views collapse to the first occurrence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Services.SoftwareUpdater
{
    /// <summary>
    /// One Uninstall subkey as read by WindowsInstalledPrograms; every string is trimmed and never
    /// null when filled by that reader.
    /// </summary>
    public sealed class InstalledProgram
    {
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
        public string Publisher { get; set; }
        public string InstallLocation { get; set; }
        public string DisplayIcon { get; set; }
        public string UninstallString { get; set; }
        /// <summary>
        /// For example "HKLM32\\" followed by the subkey name, recording which view the entry came
        /// from.
        /// </summary>
        public string Where { get; set; } // diagnostics: which hive/view/key
    }

    /// <summary>The standard Uninstall registry list, read from the 64-bit and
    /// 32-bit machine views and the current user. SystemComponent/
    /// ParentKeyName entries and empty DisplayNames are excluded, and entries
    /// with the same name, version and install location are listed once.</summary>
    public sealed class WindowsInstalledPrograms : IInstalledPrograms
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public List<InstalledProgram> List()
        {
            var found = new List<InstalledProgram>();
            // The order matters, because the final de-duplication keeps the first entry: the
            // 64-bit machine view wins over the 32-bit view, and both win over the current user.
            var views = new[] { Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM64"),
                                Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM32"),
                                Tuple.Create(RegistryHive.CurrentUser, RegistryView.Default, "HKCU") };
            foreach (var view in views)
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(view.Item1, view.Item2))
                    using (var uninst = baseKey.OpenSubKey(UninstallKey))
                    {
                        // continue inside the using blocks still disposes the opened keys.
                        if (uninst == null) continue;
                        foreach (var subName in uninst.GetSubKeyNames())
                        {
                            try
                            {
                                using (var sub = uninst.OpenSubKey(subName))
                                {
                                    if (sub == null) continue;
                                    var name = (sub.GetValue("DisplayName") as string ?? "").Trim();
                                    if (name.Length == 0) continue;
                                    { var sys = sub.GetValue("SystemComponent"); if (sys is int && (int)sys == 1) continue; }
                                    if (!string.IsNullOrEmpty(sub.GetValue("ParentKeyName") as string)) continue;
                                    found.Add(new InstalledProgram
                                    {
                                        DisplayName = name,
                                        DisplayVersion = (sub.GetValue("DisplayVersion") as string ?? "").Trim(),
                                        Publisher = (sub.GetValue("Publisher") as string ?? "").Trim(),
                                        InstallLocation = (sub.GetValue("InstallLocation") as string ?? "").Trim().Trim('"'),
                                        DisplayIcon = (sub.GetValue("DisplayIcon") as string ?? "").Trim(),
                                        UninstallString = (sub.GetValue("UninstallString") as string ?? "").Trim(),
                                        Where = view.Item3 + @"\" + subName
                                    });
                                }
                            }
                            catch (Exception) { /* one unreadable key never kills the walk */ }
                        }
                    }
                }
                catch (Exception) { /* hive unavailable (no user hive) */ }
            }
            return found.GroupBy(p => p.DisplayName + "\u0001" + p.DisplayVersion + "\u0001" + p.InstallLocation, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }
    }
}
