/*
 * Registry values of the product that are read from more than one process.
 */
using System;
using Microsoft.Win32;

namespace Services.Utils
{
    public static class RegistryUtils
    {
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
    }
}
