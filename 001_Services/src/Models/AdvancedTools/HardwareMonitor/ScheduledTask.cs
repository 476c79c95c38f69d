/*
 * Describes a scheduled task by name, its TaskState from the Task Scheduler library, and its last
 * and next run times.
 */
using System;
using Microsoft.Win32.TaskScheduler;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class ScheduledTask
    {
        public string Name { get; set; }

        public TaskState State { get; set; }

        public DateTime LastRun { get; set; }

        public DateTime NextRun { get; set; }
    }
}
