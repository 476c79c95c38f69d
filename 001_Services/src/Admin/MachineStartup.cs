/*
 * The service's side of switching machine-wide startup entries on and off for a user who isn't an
 * administrator. Set writes the Explorer StartupApproved flag of an entry in HKLM's Run key (or its
 * 32-bit copy), the way Task Manager does; SetTaskEnabled switches a scheduled task. Both return
 * null when done and the reason otherwise, and both refuse anything they weren't made for.
 */
using System;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace Services.Admin
{
    public static class MachineStartup
    {
        private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string Run32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        private const string Approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        /// <summary>
        /// Turns the entry named entry of the machine's Run key runKey on or off (option "on" or
        /// "off"). runKey is the full key, HKEY_LOCAL_MACHINE\... or HKLM\...; only the Run key
        /// and its WOW6432Node copy are accepted, and only an entry that is in it. The flag goes
        /// to StartupApproved\Run or \Run32: 12 bytes, 02 for on, 03 followed by the time it was
        /// turned off for off.
        /// </summary>
        public static string Set(string runKey, string entry, string option)
        {
            if (option != "on" && option != "off") return "bad option";
            if (string.IsNullOrEmpty(entry)) return "no startup entry named";
            var run = MachineRunKey(runKey);
            if (run == null) return "not the machine's Run key";
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var key = hklm.OpenSubKey(run, false))
                    {
                        if (key == null || Array.IndexOf(key.GetValueNames(), entry) < 0) return "no such startup entry";
                    }
                    var approved = Approved + (run == Run32 ? "Run32" : "Run");
                    using (var key = hklm.CreateSubKey(approved))
                    {
                        key.SetValue(entry, Flag(option == "on", DateTime.UtcNow), RegistryValueKind.Binary);
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// Enables or disables the scheduled task at path (e.g. \Vendor\Updater), option "on" or
        /// "off". Windows' own tasks under \Microsoft\Windows\ are refused. The state is read back
        /// to make sure the scheduler kept it.
        /// </summary>
        public static string SetTaskEnabled(string path, string option)
        {
            if (option != "on" && option != "off") return "bad option";
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("\\") || path.Contains("..")) return "bad task path";
            if (path.StartsWith(@"\Microsoft\Windows\", StringComparison.OrdinalIgnoreCase)) return "a task of Windows itself";
            var on = option == "on";
            try
            {
                using (var ts = new TaskService())
                using (var task = ts.GetTask(path))
                {
                    if (task == null) return "no such task";
                    task.Enabled = on;
                }
                using (var ts = new TaskService())
                using (var task = ts.GetTask(path))
                {
                    return task != null && task.Enabled == on ? null : "the task scheduler didn't keep the change";
                }
            }
            catch (Exception e)
            {
                return e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// The Run key below HKLM that runKey names, or null for anything else. The hive may be
        /// written long or short, in any case, with or without a trailing backslash.
        /// </summary>
        private static string MachineRunKey(string runKey)
        {
            var k = (runKey ?? "").Trim().TrimEnd('\\');
            string below;
            if (k.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase)) below = k.Substring(19);
            else if (k.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase)) below = k.Substring(5);
            else return null;
            if (string.Equals(below, Run, StringComparison.OrdinalIgnoreCase)) return Run;
            if (string.Equals(below, Run32, StringComparison.OrdinalIgnoreCase)) return Run32;
            return null;
        }

        /// <summary>
        /// The StartupApproved value: the first four bytes 02 (on) or 03 (off), then the time it
        /// was turned off as a FILETIME, zero for on.
        /// </summary>
        internal static byte[] Flag(bool on, DateTime utcNow)
        {
            var value = new byte[12];
            value[0] = on ? (byte)0x02 : (byte)0x03;
            if (!on) Array.Copy(BitConverter.GetBytes(utcNow.ToFileTimeUtc()), 0, value, 4, 8);
            return value;
        }
    }
}
