/*
 * The scheduled task that starts DraleRel with administrator rights without the Windows prompt
 * (ElevatedStart's opt-in), made and removed through the Task Scheduler. The task runs the program
 * given to the constructor, only on demand, as the user who made it, with the highest rights that
 * user has.
 */
using System;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32.TaskScheduler;

namespace Services.Utils
{
    public class SchedulerUtils
    {
        private readonly string _appPath;

        public SchedulerUtils(string appPath)
        {
            _appPath = appPath;
        }

        /// <summary>
        /// Makes (or replaces) the task named ElevatedStart.TaskName in the scheduler's root
        /// folder. It has no trigger: it is started by name. Throws when the scheduler refuses,
        /// for example without administrator rights.
        /// </summary>
        public void CreateSkipUACTask()
        {
            string user;
            using (var identity = WindowsIdentity.GetCurrent()) user = identity.Name;
            using (var ts = new TaskService())
            using (var td = ts.NewTask())
            {
                td.RegistrationInfo.Description = "Starts DraleRel with administrator rights without asking.";
                td.Principal.UserId = user;
                td.Principal.LogonType = TaskLogonType.InteractiveToken;
                td.Principal.RunLevel = TaskRunLevel.Highest;
                // A laptop on battery still starts it, and the program isn't stopped after the
                // default three days.
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.StopIfGoingOnBatteries = false;
                td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                td.Settings.MultipleInstances = TaskInstancesPolicy.Parallel;
                td.Settings.AllowDemandStart = true;
                td.Actions.Add(new ExecAction(_appPath, null, Path.GetDirectoryName(_appPath)));
                ts.RootFolder.RegisterTaskDefinition(ElevatedStart.TaskName, td, TaskCreation.CreateOrUpdate, user, null, TaskLogonType.InteractiveToken);
            }
        }

        /// <summary>
        /// Deletes the task of that name from the scheduler's root folder. A missing task throws
        /// only when exceptionOnNotExists is set.
        /// </summary>
        public static void RemoveTask(string taskName, bool exceptionOnNotExists)
        {
            using (var ts = new TaskService())
            {
                ts.RootFolder.DeleteTask(taskName, exceptionOnNotExists);
            }
        }
    }
}
