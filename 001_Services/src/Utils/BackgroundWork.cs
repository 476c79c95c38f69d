/*
 * Answers whether this is a moment to stay out of the user's way: Do Not Disturb (Focus assist)
 * on, or a camera or microphone in use, as on a call. Do Not Disturb is read from the shell's
 * quiet-hours state through NtQueryWnfStateData, falling back to the notification switches in the
 * registry when that query fails. The camera and microphone are read from the capability consent
 * store, where Windows records when each app started and stopped using them. Both read the
 * current user, so they answer for the user running the app.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Services.Utils
{
    public static class BackgroundWork
    {
        /// <summary>The shell's "quiet hours profile changed" state: 0 off, 1 priority only, 2 alarms only.</summary>
        private const ulong WNF_SHEL_QUIETHOURS_ACTIVE_PROFILE_CHANGED = 0x0D83063EA3BF1C75;

        [DllImport("ntdll.dll")]
        private static extern int NtQueryWnfStateData(ref ulong stateName, IntPtr typeId, IntPtr explicitScope,
            out uint changeStamp, byte[] buffer, ref uint bufferSize);

        private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

        /// <summary>
        /// True when Do Not Disturb / Focus assist holds notifications back, or notifications are
        /// switched off altogether.
        /// </summary>
        public static bool DoNotDisturbOn()
        {
            try
            {
                ulong state = WNF_SHEL_QUIETHOURS_ACTIVE_PROFILE_CHANGED;
                var buffer = new byte[4];
                uint size = (uint)buffer.Length;
                uint stamp;
                // Status 0 with four bytes read is an answer; anything else falls back to the
                // registry below.
                if (NtQueryWnfStateData(ref state, IntPtr.Zero, IntPtr.Zero, out stamp, buffer, ref size) == 0 && size >= 4)
                    return BitConverter.ToInt32(buffer, 0) != 0;
            }
            catch (Exception) { }
            return NotificationsSwitchedOff();
        }

        /// <summary>True when an app is using the camera or the microphone right now.</summary>
        public static bool CameraOrMicrophoneInUse()
        {
            return InUse("webcam") || InUse("microphone");
        }

        /// <summary>The two registry switches that silence every toast.</summary>
        private static bool NotificationsSwitchedOff()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications"))
                    if (k?.GetValue("ToastEnabled") is int t && t == 0) return true;
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings"))
                    if (k?.GetValue("NOC_GLOBAL_SETTING_TOASTS_ENABLED") is int g && g == 0) return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Any app, packaged or not, whose last use of the device has started and not stopped. The
        /// desktop apps sit one level deeper, under NonPackaged.
        /// </summary>
        private static bool InUse(string device)
        {
            try
            {
                using (var store = Registry.CurrentUser.OpenSubKey(ConsentStore + "\\" + device))
                {
                    if (store == null) return false;
                    foreach (var name in store.GetSubKeyNames())
                    {
                        using (var app = store.OpenSubKey(name))
                        {
                            if (app == null) continue;
                            if (string.Equals(name, "NonPackaged", StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (var sub in app.GetSubKeyNames())
                                    using (var k = app.OpenSubKey(sub))
                                        if (Running(k)) return true;
                            }
                            else if (Running(app)) return true;
                        }
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>A start time recorded and the stop time still 0.</summary>
        private static bool Running(RegistryKey k)
        {
            if (k == null) return false;
            var start = k.GetValue("LastUsedTimeStart");
            var stop = k.GetValue("LastUsedTimeStop");
            return start is long s && s > 0 && stop is long e && e == 0;
        }
    }
}
