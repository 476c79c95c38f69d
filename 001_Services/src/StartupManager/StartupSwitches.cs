/*
 * Wraps startup changes in Rescue Center records so they can be undone. Toggle and Remove run the
 * caller's change or delete inside a record that backs up the affected registry values or file.
 * SetService applies a service change, then records sc.exe commands that bring back the earlier
 * start type and running state. With no RescueCenter, each action runs unrecorded.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using Services.Definitions;
using Services.Localization;
using Services.Models;
using Services.Rescue;
using Services.ScanCategories;
using Services.StartupOptimizer;
using Services.TrustRating;

namespace Services.StartupManager
{
    /// <summary>
    /// The switches behind each kind of startup row. Each switch is applied immediately and is recorded in the
    /// Rescue Center so that it can be undone.
    /// </summary>
    public static class StartupSwitches
    {
        /// <summary>
        /// Splits a full key path into a short hive name and a subkey. For example,
        /// "HKEY_CURRENT_USER\Software\X" gives "HKCU" and "Software\X". Hive names are compared
        /// without case. Other hives, an empty path or a leading backslash give null.
        /// </summary>
        public static Tuple<string, string> SplitKey(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var i = path.IndexOf('\\');
            if (i <= 0) return null;
            var hive = path.Substring(0, i);
            var h = hive.ToUpperInvariant();
            var scope = h == "HKEY_CURRENT_USER" || h == "HKCU" ? "HKCU" : h == "HKEY_LOCAL_MACHINE" || h == "HKLM" ? "HKLM" : null;
            return scope == null ? null : Tuple.Create(scope, path.Substring(i + 1));
        }

        /// <summary>
        /// Describes the item in the form ApprovedLocation expects. Only registry items carry their
        /// key as RunKey.
        /// </summary>
        static StartupCandidate Candidate(StartupItem i)
        {
            return new StartupCandidate { Name = i.Name, RunKey = i.Type == StartupItemTypes.StartupRegistryItem ? i.Path : null, IsStartupFolder = i.Type == StartupItemTypes.StartupFileItem };
        }

        /// <summary>
        /// Whether the item starts with Windows: true unless its StartupApproved value reads as off.
        /// </summary>
        public static bool IsApproved(StartupItem item)
        {
            var loc = UnusedStartupRules.ApprovedLocation(Candidate(item));
            object value;
            return loc == null || !new RealRegistry().TryGet(loc.Item1, loc.Item2, loc.Item3, out value, out _) || !UnusedStartupRules.IsOffValue(value);
        }

        public static void Toggle(RescueCenter rc, StartupItem item, bool on, System.Action change)
        {
            // Items without an approval value, or calls without a RescueCenter, just run the
            // change unrecorded.
            var loc = UnusedStartupRules.ApprovedLocation(Candidate(item));
            if (rc == null || loc == null) { change(); return; }
            // Snapshot of the approval value taken before the backup and the change; the finally
            // block compares against it.
            var guard = rc.GuardOf(loc.Item1, loc.Item2, loc.Item3);
            var t = rc.Begin("Startup", Services.Rescue.RescueTitle.Of(on ? "Engine.Rescue.Startup.On.Windows" : "Engine.Rescue.Startup.Off.Windows", item.Name));
            t.How(Services.Rescue.RescueTitle.Of(on ? "Engine.Rescue.How.WindowsOn" : "Engine.Rescue.How.WindowsOff"));
            t.BackupRegistryValue(loc.Item1, loc.Item2, loc.Item3);
            // An exception from the change still propagates after the record is settled.
            try
            {
                change();
            }
            finally
            {
                // Even when the switch throws, the change is recorded only if the approval value actually changed.
                // Otherwise the record is dropped.
                var after = rc.GuardOf(loc.Item1, loc.Item2, loc.Item3);
                if (after.Existed == guard.Existed && after.Value == guard.Value) t.Discard();
                else { t.Wrote(); t.Commit(); }
            }
        }

        /// <summary>
        /// Deletes a startup entry with a record that is committed in the finally block, so it is
        /// kept even when the delete throws.
        /// </summary>
        public static void Remove(RescueCenter rc, StartupItem item, System.Action delete)
        {
            if (rc == null) { delete(); return; }
            // Back up the Run value or the startup file, and also the approval value, so that a restore brings back both.
            var t = rc.Begin("Startup", Services.Rescue.RescueTitle.Of("Engine.Rescue.Startup.Removed.Windows", item.Name));
            t.How(Services.Rescue.RescueTitle.Of("Engine.Rescue.How.WindowsRemoved"));
            if (item.Type == StartupItemTypes.StartupRegistryItem)
            {
                var loc = SplitKey(item.Path);
                if (loc != null) t.BackupRegistryValue(loc.Item1, loc.Item2, item.Name);
            }
            else if (item.Type == StartupItemTypes.StartupFileItem)
            {
                // A startup file's path is its folder plus its name, and it is backed up only when
                // present.
                var f = System.IO.Path.Combine(item.Path ?? "", item.Name ?? "");
                if (System.IO.File.Exists(f)) t.BackupFile(f);
            }
            var approved = UnusedStartupRules.ApprovedLocation(Candidate(item));
            if (approved != null) t.BackupRegistryValue(approved.Item1, approved.Item2, approved.Item3);
            try { delete(); }
            finally { t.Wrote(); t.Commit(); }
        }

        /// <summary>
        /// Maps a registry Start value to sc.exe's start= keyword: 0 boot, 1 system, 2 auto or
        /// delayed-auto, 3 demand, 4 disabled. Any other value gives demand.
        /// </summary>
        public static string ScStart(int startType, bool delayed)
        {
            switch (startType)
            {
                case 4: return "disabled";
                case 2: return delayed ? "delayed-auto" : "auto";
                case 3: return "demand";
                case 1: return "system";
                case 0: return "boot";
                default: return "demand";
            }
        }

        /// <summary>
        /// Switches whether a service starts with Windows and records how to undo it. Nothing is recorded when the
        /// start type did not change.
        ///
        /// The undo is the previous start type, including the delayed flag. It is set back only while the registry
        /// Start value is still what this change left behind. A running service switched off also gets a start
        /// command, and a stopped service switched on gets a stop command.
        /// </summary>
        public static string SetService(RescueCenter rc, StartupServiceItem s, bool on, Func<StartupServiceItem, bool, string> apply = null)
        {
            apply = apply ?? StartupServices.SetStartsWithWindows;
            if (s == null) return apply(null, on);
            // The state is captured before apply, which updates s in place, so the undo can bring
            // it back.
            var before = s.StartType;
            var delayed = s.Delayed;
            var wasRunning = s.Running;
            var err = apply(s, on);
            // With no RescueCenter, or when the start type stayed the same, only apply's result is
            // returned.
            if (rc == null || s.StartType == before) return err;
            var name = s.Name;
            var startText = StartupServices.StartText(before, delayed);
            var t = rc.Begin("Startup", Services.Rescue.RescueTitle.Of(on ? "Engine.Rescue.Startup.On.Service" : "Engine.Rescue.Startup.Off.Service", s.DisplayName ?? name));
            t.How(Services.Rescue.RescueTitle.Of(!on && wasRunning ? "Engine.Rescue.How.ServiceOffStart" : on && !wasRunning ? "Engine.Rescue.How.ServiceOnStop" : "Engine.Rescue.How.Service",
                startText));
            // These undo commands restore the running state. The config command below restores the
            // start type, guarded by the service's Start value.
            if (!on && wasRunning) t.UndoCommandAfter("sc.exe", "start \"" + name + "\"", s.DisplayName ?? name);
            if (on && !wasRunning) t.UndoCommandAfter("sc.exe", "stop \"" + name + "\"", s.DisplayName ?? name);
            t.UndoCommandIfUnchanged("sc.exe", "config \"" + name + "\" start= " + ScStart(before, delayed), s.DisplayName ?? name,
                "HKLM", "SYSTEM\\CurrentControlSet\\Services\\" + name, "Start");
            t.Commit();
            return err;
        }
    }
}
