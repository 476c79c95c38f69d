/*
 * Game, Battery and Focus modes as the rest of the program sees them. What a mode changed is saved
 * as a ModeState in the user's mode-state.json, so it can be undone even after a crash or a
 * restart. ActiveMode reads the mode that is on from that file, and PopupsSilenced is true while
 * it is Game or Focus. RestoreLeftovers puts everything a saved state records back: the slept
 * processes, the power plan, the stopped services and restart holds (through the service when this
 * process isn't elevated), the brightness and the notification switch; then it clears the state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Admin;
using Services.BackgroundApps;

namespace Services.Modes
{
    /// <summary>
    /// The performance modes. The state file is per user: each user's modes are their own.
    /// </summary>
    public class ModesService
    {
        /// <summary>Where the state of the mode that is on is kept.</summary>
        public static string StateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "mode-state.json");

        [DllImport("powrprof.dll")]
        private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, ref Guid schemeGuid);

        private static readonly object _gate = new object();
        /// <summary>
        /// The mode read at the last stamp; -1 never equals a computed stamp, so the first read
        /// loads the file.
        /// </summary>
        private static long _stamp = -1;
        private static string _loadedFrom;
        private static Mode _active = Mode.None;

        /// <summary>The mode that is on now; None when none is, or the state can't be read.</summary>
        public static Mode ActiveMode
        {
            get
            {
                var path = StateFile;
                long stamp = 0;
                try
                {
                    var f = new FileInfo(path);
                    stamp = f.Exists ? (f.LastWriteTimeUtc.Ticks ^ f.Length) : 0;
                }
                catch (Exception) { }
                lock (_gate)
                {
                    if (stamp == _stamp && path == _loadedFrom) return _active;
                    var s = stamp == 0 ? null : Load(path);
                    _active = s?.Active ?? Mode.None;
                    _stamp = stamp;
                    _loadedFrom = path;
                    return _active;
                }
            }
        }

        /// <summary>True while a mode that keeps popups away is on: Game or Focus.</summary>
        public static bool PopupsSilenced
        {
            get
            {
                var m = ActiveMode;
                return m == Mode.Game || m == Mode.Focus;
            }
        }

        public ModesService()
        {
        }

        /// <summary>
        /// Undoes whatever a saved mode state still records, then clears it. Each change is put
        /// back on its own, so one that fails doesn't keep the others from being undone; nothing
        /// throws.
        /// </summary>
        public void RestoreLeftovers()
        {
            var s = Load(StateFile);
            if (s == null) return;

            // Slept processes: woken only when the pid still belongs to the same program.
            Try(() =>
            {
                var slept = (s.Slept ?? new List<SleptProcess>()).ToList();
                // Older states kept bare pids: those are woken only while still at idle priority.
                if (slept.Count == 0 && s.SleptPids != null)
                    slept.AddRange(s.SleptPids.Select(p => new SleptProcess { Pid = p }));
                if (slept.Count > 0) new BackgroundAppsService().WakeForMode(slept);
            });

            Try(() =>
            {
                Guid plan;
                if (!string.IsNullOrEmpty(s.PreviousPowerPlan) && Guid.TryParse(s.PreviousPowerPlan, out plan))
                    PowerSetActiveScheme(IntPtr.Zero, ref plan);
            });

            foreach (var service in s.StoppedServices ?? new List<string>())
                Try(() => Machine(new AdminRequest { Command = "ModeService", Name = service, Option = "start" },
                    () => ModesViaService.HandleService(service, "start")));

            // Each restart value is recorded by its full path, the value name last; a null value
            // means it wasn't there and is removed again.
            if (s.RestartHeld)
                foreach (var kv in s.PreviousRestartValues ?? new Dictionary<string, int?>())
                {
                    int cut = (kv.Key ?? "").LastIndexOf('\\');
                    if (cut <= 0) continue;
                    var key = kv.Key.Substring(0, cut);
                    var name = kv.Key.Substring(cut + 1);
                    var value = kv.Value?.ToString();
                    Try(() => Machine(new AdminRequest { Command = "ModeHoldValue", Name = key, Pattern = name, Value = value },
                        () => ModesViaService.HandleHold(key, name, value)));
                }

            if (s.PreviousBrightness != null)
                Try(() => SetBrightness(s.PreviousBrightness.Value));

            if (s.ToastsChanged)
                Try(() =>
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications"))
                    {
                        if (s.PreviousToasts == null) k.DeleteValue("ToastEnabled", false);
                        else k.SetValue("ToastEnabled", s.PreviousToasts.Value, RegistryValueKind.DWord);
                    }
                });

            // Cleared last: a state whose undo was cut short by a crash is tried again next time.
            Try(() => File.Delete(StateFile));
        }

        /// <summary>The saved state, or null when there is none or it doesn't read.</summary>
        private static ModeState Load(string path)
        {
            try { return File.Exists(path) ? JsonConvert.DeserializeObject<ModeState>(File.ReadAllText(path)) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A machine-wide change: through the service when this process isn't elevated, directly
        /// when it is (or is the service).
        /// </summary>
        private static void Machine(AdminRequest request, Func<AdminResponse> direct)
        {
            if (JunkViaService.Active()) JunkViaService.Send(request);
            else direct();
        }

        /// <summary>Sets the built-in display's brightness, in percent.</summary>
        private static void SetBrightness(int percent)
        {
            var level = (byte)Math.Max(0, Math.Min(100, percent));
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(@"root\WMI"), new SelectQuery("WmiMonitorBrightnessMethods")))
            using (var results = searcher.Get())
                foreach (ManagementObject m in results)
                    using (m)
                        m.InvokeMethod("WmiSetBrightness", new object[] { (uint)1, level });
        }

        private static void Try(Action a)
        {
            try { a(); } catch (Exception) { }
        }
    }
}
