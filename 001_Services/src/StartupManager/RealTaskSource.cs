/*
 * The scheduled tasks of this PC through the Task Scheduler managed wrapper: every task of every
 * folder as a TaskRecord, and a task's on/off state read and set by its path. Every call opens its
 * own TaskService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32.TaskScheduler;

namespace Services.StartupManager
{
    /// <summary>The real task scheduler as an <see cref="ITaskSource"/>.</summary>
    public class RealTaskSource : ITaskSource
    {
        public List<TaskRecord> All()
        {
            var list = new List<TaskRecord>();
            using (var ts = new TaskService())
            {
                foreach (var task in ts.FindAllTasks(t => true, true))
                    using (task)
                    {
                        var def = task.Definition;
                        list.Add(new TaskRecord
                        {
                            Path = task.Path,
                            Name = task.Name,
                            Enabled = task.Enabled,
                            LastRun = task.LastRunTime > DateTime.MinValue ? task.LastRunTime : (DateTime?)null,
                            Author = def.RegistrationInfo.Author,
                            Hidden = def.Settings.Hidden,
                            Triggers = def.Triggers.Select(tg => new TaskTriggerInfo
                            {
                                Kind = Kind(tg),
                                Start = tg.StartBoundary > DateTime.MinValue ? tg.StartBoundary : (DateTime?)null,
                                RepeatMinutes = (int)tg.Repetition.Interval.TotalMinutes,
                                Enabled = tg.Enabled
                            }).ToList(),
                            Execs = def.Actions.OfType<ExecAction>().Select(a => Tuple.Create(a.Path, a.Arguments)).ToList()
                        });
                    }
            }
            return list;
        }

        /// <summary>Null when there is no task at that path.</summary>
        public bool? IsEnabled(string path)
        {
            using (var ts = new TaskService())
            using (var task = ts.GetTask(path))
                return task?.Enabled;
        }

        public void SetEnabled(string path, bool on)
        {
            using (var ts = new TaskService())
            using (var task = ts.GetTask(path))
            {
                if (task == null) throw new InvalidOperationException("No task " + path);
                task.Enabled = on;
            }
        }

        /// <summary>The trigger kinds as ScheduledTasks names them.</summary>
        static string Kind(Trigger t)
        {
            if (t is LogonTrigger) return "logon";
            if (t is BootTrigger) return "boot";
            if (t is IdleTrigger) return "idle";
            if (t is EventTrigger) return "event";
            if (t is DailyTrigger) return "daily";
            if (t is WeeklyTrigger) return "weekly";
            if (t is MonthlyTrigger || t is MonthlyDOWTrigger) return "monthly";
            if (t is TimeTrigger) return "time";
            return t.TriggerType.ToString().ToLowerInvariant();
        }
    }
}
