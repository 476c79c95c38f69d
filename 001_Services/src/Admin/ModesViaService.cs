/*
 * The service's side of the Game, Battery and Focus modes: the two machine-wide changes a mode
 * makes, which need the service's rights. HandleService stops or starts one of a short list of
 * Windows background services ("ModeService"). HandleHold sets or removes one of the Windows Update
 * values that hold automatic restarts while a mode is on ("ModeHoldValue") and answers with the
 * value as it was, so the mode can put it back. Anything outside the lists is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Services.Admin
{
    /// <summary>
    /// Mode changes that only the service may make, limited to what a mode needs.
    /// </summary>
    public static class ModesViaService
    {
        /// <summary>The background services a mode may stop for a while: indexing, prefetch, telemetry and updates.</summary>
        private static readonly HashSet<string> AllowedServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "WSearch", "SysMain", "DiagTrack", "dmwappushservice", "MapsBroker", "wuauserv", "BITS", "DoSvc",
        };

        /// <summary>
        /// The values that hold automatic restarts, by key under HKEY_LOCAL_MACHINE, with the
        /// highest value each may take.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, int>> Holds = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase)
        {
            { @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "NoAutoRebootWithLoggedOnUsers", 1 } } },
            { @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "ActiveHoursStart", 23 }, { "ActiveHoursEnd", 23 } } },
        };

        /// <summary>How long a stop or start is waited for.</summary>
        public static TimeSpan Wait = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Stops ("stop") or starts ("start") one of the listed services and waits for it. The
        /// message says what happened: "stopped", "started", or "already" when it was in that
        /// state.
        /// </summary>
        public static AdminResponse HandleService(string name, string option)
        {
            if (string.IsNullOrWhiteSpace(name) || !AllowedServices.Contains(name.Trim())) return AdminResponse.Denied("not a service a mode may change");
            if (option != "stop" && option != "start") return AdminResponse.Denied("bad option");
            using (var sc = new ServiceController(name.Trim()))
            {
                ServiceControllerStatus status;
                try { status = sc.Status; }
                catch (InvalidOperationException) { return AdminResponse.Denied("no such service on this PC"); }
                var want = option == "stop" ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
                if (status == want) return AdminResponse.Success("already");
                if (option == "stop")
                {
                    if (!sc.CanStop) return AdminResponse.Failed("the service can't be stopped now");
                    sc.Stop();
                }
                else
                {
                    // A disabled service stays disabled: starting it is refused by Windows and
                    // reported as failed.
                    sc.Start();
                }
                try { sc.WaitForStatus(want, Wait); }
                catch (System.ServiceProcess.TimeoutException) { }
                sc.Refresh();
                return sc.Status == want
                    ? AdminResponse.Success(option == "stop" ? "stopped" : "started")
                    : AdminResponse.Failed("still " + sc.Status);
            }
        }

        /// <summary>
        /// Sets (value = a whole number) or removes (value null or empty) one listed restart-hold
        /// value under HKEY_LOCAL_MACHINE, in the 64-bit view. The message is the value as it was
        /// before, as text, or "" when it wasn't there.
        /// </summary>
        public static AdminResponse HandleHold(string key, string name, string value)
        {
            Dictionary<string, int> names;
            var k = (key ?? "").Trim().Trim('\\');
            if (!Holds.TryGetValue(k, out names)) return AdminResponse.Denied("not a key a mode may change");
            int max;
            if (string.IsNullOrEmpty(name) || !names.TryGetValue(name, out max)) return AdminResponse.Denied("not a value a mode may change");
            int number = 0;
            bool remove = string.IsNullOrEmpty(value);
            if (!remove && (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 0 || number > max))
                return AdminResponse.Denied("bad value");
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var rk = remove ? hklm.OpenSubKey(k, true) : hklm.CreateSubKey(k))
            {
                var before = rk?.GetValue(name);
                var was = before == null ? "" : Convert.ToString(before, CultureInfo.InvariantCulture);
                if (rk == null) return AdminResponse.Success(was);
                if (remove) rk.DeleteValue(name, false);
                else rk.SetValue(name, number, RegistryValueKind.DWord);
                return AdminResponse.Success(was);
            }
        }
    }
}
