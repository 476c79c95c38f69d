/*
 * Decides at startup whether a non-elevated process simply continues, starts again through a
 * scheduled task or asks Windows for elevation, and keeps the opt-in that enables the task route.
 * Decide only combines the values the caller passes in, such as IsOn and StartedByTaskScheduler.
 * Set writes the opt-in and creates or removes the task to match. When AdminSplit is true it
 * overrides both: Decide always continues and Set only removes the task.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Services.BackgroundApps;
using Services.Utils;

namespace Services.Utils
{
    // The elevated-start decision: which start the process is, and what to do about a non-elevated one. Decide takes its inputs as parameters; the registry is reached only through Read and Write.
    public static class ElevatedStart
    {
        public enum Action { Continue, UseTask, AskWindows }

        public const string ValueName = "StartWithoutPrompt";
        public const string TaskName = "DraleRel Skip UAC";

        public static bool AdminSplit = true;

        /// <summary>
        /// The checks run in a fixed order and the first match wins. Example: not elevated,
        /// AdminSplit false, setting off, not started by the scheduler, args {"--IDLE"} gives
        /// Continue, because the match ignores case; without such an argument the result is
        /// AskWindows.
        /// </summary>
        public static Action Decide(bool elevated, bool settingOn, bool startedByTaskScheduler, string[] args)
        {
            if (elevated) return Action.Continue;
            if (AdminSplit) return Action.Continue;
            if (settingOn) return Action.UseTask;
            if (startedByTaskScheduler) return Action.Continue;
            // A background pass started with --idle or --executeupdate: no prompt.
            if (args != null && args.Any(x => string.Equals(x, "--idle", StringComparison.OrdinalIgnoreCase) || string.Equals(x, "--executeupdate", StringComparison.OrdinalIgnoreCase))) return Action.Continue;
            return Action.AskWindows;
        }

        // The current state of the opt-in from the registry DWORD; only a stored 0 means off.
        public static bool IsOn
        {
            // A missing key, a missing value or a non-DWORD value reads as null, and null != 0 is
            // true, so each of these counts as on.
            get { int? v = Read(); return v != 0; }
        }

        public static void Set(bool on, string appPath)
        {
            if (AdminSplit)
            {
                try { SchedulerUtils.RemoveTask(TaskName, false); } catch (Exception) { }
                return;
            }
            try { Write(on ? 1 : 0); } catch (Exception) { }
            // The registry write and the task change are tried separately and each failure is
            // swallowed, so one can succeed without the other.
            try { if (on) new SchedulerUtils(appPath).CreateSkipUACTask(); else SchedulerUtils.RemoveTask(TaskName, false); } catch (Exception) { }
        }

        // Whether this process was started by the task scheduler. An unknown or unreadable parent counts as the scheduler.
        public static bool StartedByTaskScheduler()
        {
            try
            {
                int self = System.Diagnostics.Process.GetCurrentProcess().Id;
                int parentPid;
                // ParentMap is looked up by this process's id to find its parent's id; no entry or
                // a non-positive id returns true.
                if (!BackgroundAppsService.ParentMap().TryGetValue(self, out parentPid) || parentPid <= 0) return true;
                string name;
                try { using (var p = System.Diagnostics.Process.GetProcessById(parentPid)) { name = p.ProcessName; } }
                catch (Exception) { return true; }
                return IsTaskSchedulerHost(name);
            }
            catch (Exception) { return true; }
        }

        public static bool IsTaskSchedulerHost(string processName)
        {
            // Exact match on the lowercased process name, which has no ".exe"; null becomes "" and
            // gives false.
            return new[] { "svchost", "taskhostw", "taskhost", "taskeng" }.Contains((processName ?? "").ToLowerInvariant());
        }

        // -- registry helpers (the tests replace them) --

        private static void DoWrite(int value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey("Software\\DraleRel"))
            {
                if (key == null) return;
                key.SetValue(ValueName, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Read and Write are replaceable delegates. GetValue returns a boxed int only for a DWORD
        /// value, so any other kind casts to null.
        /// </summary>
        public static Func<int?> Read = () => { try { using (var key = Registry.CurrentUser.OpenSubKey("Software\\DraleRel")) return key?.GetValue("StartWithoutPrompt") as int?; } catch (Exception) { return null; } };
        public static System.Action<int> Write = DoWrite;
    }
}
