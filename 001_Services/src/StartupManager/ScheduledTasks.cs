/*
 * Turns scheduled-task records into startup rows, describes their triggers and switches them on or
 * off. List keeps only tasks with an action and a starting trigger, looks up trust for the first
 * program, and drops Microsoft-signed tasks under \Microsoft\. TriggerSummary turns each row's
 * triggers into one line for display. SetEnabled reads the live state from an ITaskSource, changes
 * it, and reads it back to confirm before it updates the row and records an undo command.
 * RealEnabled reads the state from the real task scheduler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Localization;
using Services.Rescue;
using Services.TrustRating;

namespace Services.StartupManager
{
    /// <summary>One trigger of a scheduled task.</summary>
    public sealed class TaskTriggerInfo
    {
        /// <summary>
        /// Matched exactly against StartKinds and the labels in TriggerSummary, e.g. "logon" or
        /// "daily".
        /// </summary>
        public string Kind { get; set; }
        public DateTime? Start { get; set; }
        /// <summary>
        /// 0 means no repeat; 60 is shown as hourly.
        /// </summary>
        public int RepeatMinutes { get; set; }
        public bool Enabled { get; set; } = true;
    }

    /// <summary>One scheduled task as read from the task source.</summary>
    public sealed class TaskRecord
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public DateTime? LastRun { get; set; }
        public string Author { get; set; }
        public bool Hidden { get; set; }
        public List<TaskTriggerInfo> Triggers { get; set; } = new List<TaskTriggerInfo>();
        /// <summary>
        /// Item1 is the program and Item2 its arguments. Only the first entry is used for a row.
        /// </summary>
        public List<Tuple<string, string>> Execs { get; set; } = new List<Tuple<string, string>>();
    }

    /// <summary>A scheduled task shown as a startup item.</summary>
    public sealed class StartupTask
    {
        public TaskRecord Task { get; set; }
        public string Program { get; set; }     // the first action's program, environment variables expanded, quotes trimmed
        public string Command { get; set; }     // program plus its arguments
        public string Publisher { get; set; }   // publisher, only when the program is rated safe
        public TrustLevel Trust { get; set; }   // the program's trust level, Unknown when it couldn't be read
        public bool IsOurs { get; set; }        // one of our own tasks
        public bool Enabled { get; set; }
    }

    public static class ScheduledTasks
    {
        /// <summary>
        /// True only for Safe or System trust with a publisher starting with "Microsoft", ignoring
        /// case; a null result is false.
        /// </summary>
        public static bool IsMicrosoftSigned(TrustResult t) => t != null && (t.Level == TrustLevel.Safe || t.Level == TrustLevel.System) && (t.Publisher ?? "").StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Matches either of two task-name prefixes, or any action whose program path contains the
        /// \DraleRel\ folder.
        /// </summary>
        public static bool IsOurs(TaskRecord t) => t != null && ((t.Name ?? "").StartsWith("DraleRel", StringComparison.OrdinalIgnoreCase) || (t.Name ?? "").StartsWith("FennoLin", StringComparison.OrdinalIgnoreCase)
            || t.Execs.Any(e => (e.Item1 ?? "").IndexOf(@"\DraleRel\", StringComparison.OrdinalIgnoreCase) >= 0));

        /// <summary>The tasks that start something automatically, with trust looked up for their program. Tasks under
        /// \Microsoft\ whose program is Microsoft-signed are left out. Sorted by name.</summary>
        public static List<StartupTask> List(IEnumerable<TaskRecord> tasks, Func<string, TrustResult> trust)
        {
            var rows = new List<StartupTask>();
            foreach (var t in tasks ?? Enumerable.Empty<TaskRecord>())
            {
                // Tasks without an action have no program to show.
                if (t == null || t.Execs.Count == 0) continue;
                if (!t.Triggers.Any(x => StartKinds.Contains(x.Kind))) continue;   // on-demand tasks don't start anything by themselves
                // Example: "\"%SystemRoot%\\x.exe\"" becomes C:\Windows\x.exe on a usual install,
                // after trimming spaces and quotes and expanding variables.
                var exe = Environment.ExpandEnvironmentVariables((t.Execs[0].Item1 ?? "").Trim().Trim('"'));
                TrustResult r = null; try { r = trust?.Invoke(exe); } catch (Exception) { }   // a failed trust lookup counts as unknown
                // Both conditions are needed. A Microsoft-signed program under another folder, or
                // an unsigned one under \Microsoft\, is still listed.
                if ((t.Path ?? "").StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) && IsMicrosoftSigned(r)) continue;
                // Arguments are added after a space only when present; Publisher is kept for Safe
                // but not for System trust.
                rows.Add(new StartupTask { Task = t, Program = exe,
                    Command = (exe + (string.IsNullOrEmpty(t.Execs[0].Item2) ? "" : " " + t.Execs[0].Item2)).Trim(), Publisher = r?.Level == TrustLevel.Safe ? r.Publisher : null, Trust = r?.Level ?? TrustLevel.Unknown, IsOurs = IsOurs(t), Enabled = t.Enabled });
            }
            // Sorted by task name, ignoring case.
            return rows.OrderBy(r => r.Task.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The task's triggers as one line of text, duplicates dropped, every part after the first lower-cased.</summary>
        public static string TriggerSummary(TaskRecord t)
        {
            var parts = new List<string>();
            // A null task, or one with no known triggers, gives "".
            foreach (var tg in t?.Triggers ?? new List<TaskTriggerInfo>())
            {
                // A kind outside this list gets no label unless it repeats hourly.
                string label =
                      tg.Kind == "logon" ? Loc.T("Engine.Tasks.Trigger.Logon")
                    : tg.Kind == "boot" ? Loc.T("Engine.Tasks.Trigger.Boot")
                    : tg.Kind == "idle" ? Loc.T("Engine.Tasks.Trigger.Idle")
                    : tg.Kind == "event" ? Loc.T("Engine.Tasks.Trigger.Event")
                    : tg.Kind == "daily" ? (tg.Start.HasValue ? Loc.F("Engine.Tasks.Trigger.DailyAt", Loc.Time(tg.Start.Value)) : Loc.T("Engine.Tasks.Trigger.Daily"))
                    : tg.Kind == "weekly" ? Loc.T("Engine.Tasks.Trigger.Weekly")
                    : tg.Kind == "monthly" ? Loc.T("Engine.Tasks.Trigger.Monthly")
                    : tg.Kind == "time" ? (tg.RepeatMinutes == 60 ? Loc.T("Engine.Tasks.Trigger.Hourly") : tg.RepeatMinutes > 0 ? Loc.P("Engine.Tasks.Trigger.EveryMinutes", tg.RepeatMinutes) : Loc.T("Engine.Tasks.Trigger.Once"))   // an hourly repeat reads "Hourly", not "every 60 minutes"
                    : null;
                // An hourly repeat on any other trigger kind is added to its label.
                if (tg.Kind != "time" && tg.RepeatMinutes == 60) { label = label == null ? Loc.T("Engine.Tasks.Trigger.Hourly") : label + ", " + Loc.T("Engine.Tasks.Trigger.Hourly").ToLower(Loc.Culture); }
                // Duplicate labels are dropped, so two logon triggers show once.
                if (label != null && !parts.Contains(label)) parts.Add(label);
            }
            // Example: labels "At logon" and "Daily" give "At logon, daily"; only the first
            // character of each later part is lower-cased.
            return parts.Count == 0 ? "" : string.Join(", ", new[] { parts[0] }.Concat(parts.Skip(1).Select(p => p.Length > 0 ? char.ToLower(p[0], Loc.Culture) + p.Substring(1) : p)));
        }

        /// <summary>Turns a task on (true) or off (false) through the given task source. Returns null on success, else a plain reason. Our own tasks are not switched.</summary>
        public static string SetEnabled(ITaskSource source, StartupTask row, bool on, RescueCenter rescue)
        {
            // A missing row or task gives "", which callers read as not done.
            if (row?.Task == null) return "";
            if (row.IsOurs) return Loc.T("Engine.Tasks.Ours");
            var path = row.Task.Path;
            bool? was = null;                          // the row's Enabled may be stale: read the current state first
            // If the state can't be read, the change is still tried.
            try { was = source.IsEnabled(path); } catch (Exception) { }                     // unreadable → go ahead with the change
            // Nothing is recorded when the task is already in the wanted state.
            if (was.HasValue && was.Value == on) { row.Enabled = on; return null; }    // already in the wanted state
            try { source.SetEnabled(path, on); } catch (Exception e) { return Loc.F("Engine.Tasks.ChangeFailed", e.Message); }
            // Read back, because a SetEnabled that doesn't throw may still leave the task
            // unchanged.
            was = null; try { was = source.IsEnabled(path); } catch (Exception) { }          // read back to confirm the change took
            // An unreadable state after the change also counts as a failure, and the row keeps its
            // old value.
            if (!was.HasValue || was.Value != on) return Loc.F("Engine.Tasks.ChangeFailed", Loc.T("Engine.Tasks.NotChanged"));
            // Both the row and its task record are updated only after the change is confirmed.
            row.Enabled = on; row.Task.Enabled = on;
            if (rescue != null)
            {
                var tx = rescue.Begin("Startup", RescueTitle.Of(on ? "Engine.Rescue.Startup.On.Task" : "Engine.Rescue.Startup.Off.Task", row.Task.Name));
                // The undo command does the opposite: turning a task on records /DISABLE, and
                // turning it off records /ENABLE.
                tx.How(RescueTitle.Of(on ? "Engine.Rescue.How.TaskOn" : "Engine.Rescue.How.TaskOff")); tx.UndoCommandIfTask("schtasks.exe", @"/Change /TN """ + path + @""" " + (on ? "/DISABLE" : "/ENABLE"), row.Task.Name, path, on);     // the undo command switches the task back
                tx.Commit();
            }
            return null;
        }

        /// <summary>The task's current on/off state from the real task scheduler; null when it can't be read.</summary>
        public static bool? RealEnabled(string path)
        {
            // Any failure, including one in the constructor, gives null.
            try { return new RealTaskSource().IsEnabled(path); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The default comparer is case-sensitive, so "Logon" would not count as a starting
        /// trigger.
        /// </summary>
        private static readonly HashSet<string> StartKinds = new HashSet<string>(new[] { "logon", "boot", "time", "daily", "weekly", "monthly", "idle", "event" });
    }
}
