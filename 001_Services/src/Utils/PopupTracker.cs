/*
 * Tracks the popups this install shows under one id per machine. InstallId reads that id from
 * InstallId under HKEY_LOCAL_MACHINE\SOFTWARE\SpyZooka (64-bit view), where every process on the
 * machine, the service and each user's app alike, finds the same value. When there is none yet, a
 * process that may write there (the service, or an elevated app) creates it; any other process
 * answers null until then. The id is cached once read.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Services.Utils
{
    public static class PopupTracker
    {
        private const string MachineKey = @"SOFTWARE\SpyZooka";
        private const string ValueName = "InstallId";

        /// <summary>What counts as an id: 8 to 64 letters, digits or dashes.</summary>
        private static readonly Regex IdRx = new Regex("^[A-Za-z0-9-]{8,64}$", RegexOptions.CultureInvariant);

        private static readonly object _gate = new object();
        private static string _id;

        /// <summary>
        /// This machine's install id, or null when there is none and this process can't create
        /// it. Never throws.
        /// </summary>
        public static string InstallId()
        {
            lock (_gate)
            {
                if (_id != null) return _id;
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (var key = hklm.OpenSubKey(MachineKey, false))
                        {
                            var stored = (key?.GetValue(ValueName) as string ?? "").Trim();
                            if (IdRx.IsMatch(stored)) return _id = stored;
                        }
                        // None yet, or a broken one: a new id, written where everyone reads it. A
                        // process without write rights throws here and gets null.
                        using (var key = hklm.CreateSubKey(MachineKey))
                        {
                            var fresh = Guid.NewGuid().ToString("N");
                            key.SetValue(ValueName, fresh, RegistryValueKind.String);
                            return _id = fresh;
                        }
                    }
                }
                catch (Exception) { return null; }
            }
        }
    }
}
