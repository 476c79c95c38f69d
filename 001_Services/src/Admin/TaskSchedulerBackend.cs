/*
 * Implements the task backend over the Task Scheduler managed wrapper. Probe reads one
 * registration and classifies it, Relocate repoints its program action, Delete removes it, and
 * Register creates it from XML under a given account. Every operation opens its own TaskService.
 * Failures come back as values (a TaskProbe, a bool or an error string) rather than exceptions, so
 * TaskRepair can record each name's outcome and carry on.
 */
using System;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using Services.Definitions;

namespace Services.Admin
{
  public class TaskProbe
  {
    /// <summary>
    /// Exe and Args are filled only when Health is Ok, and they come from the first program action.
    /// Error is set only when an exception was classified.
    /// </summary>
    public TaskHealth Health;
    public string Exe;
    public string Args;
    public string Error;
  }

  /// <summary>
  /// Backend through the TaskScheduler library. Deletion falls back
  /// to schtasks.exe when the library fails.
  /// </summary>
  public class TaskSchedulerBackend : ITaskBackend
  {
    private const int SCHED_E_TASK_CORRUPT = unchecked((int)0x80041321);
    private const int SCHED_E_CANNOT_OPEN_TASK = unchecked((int)0x80041313);
    private const int HR_FILE_NOT_FOUND = unchecked((int)0x80070002);
    private const int HR_PATH_NOT_FOUND = unchecked((int)0x80070003);
    private const int HR_ACCESS_DENIED = unchecked((int)0x80070005);

    /// <summary>A stopped scheduler would make every registration
    /// read as missing.</summary>
    public bool SchedulerRunning
    {
      // Any status other than exactly RUNNING, including a stopped or unknown service, counts as
      // not running.
      get { return Services.Utils.SystemServicesUtils.GetServiceStatus("Schedule") == "RUNNING"; }
    }

    private static TaskHealth Classify(Exception ex)
    {
      // Access denied is recognised either by exception type or by HRESULT. Every other failure
      // after the lookup is read as a corrupt registration.
      if (ex is UnauthorizedAccessException || ex.HResult == HR_ACCESS_DENIED)
        return TaskHealth.AccessDenied;
      return TaskHealth.Corrupt; // exists, but the file is unreadable
    }

    public TaskProbe Probe(string name)
    {
      try
      {
        using (var ts = new TaskService())
        {
          Task task;
          // Only not-found failures of the lookup itself mean Missing. Other lookup errors fall to
          // the outer catch and are classified there.
          try { task = ts.GetTask(name); }
          catch (Exception ex) when (ex is System.IO.FileNotFoundException
            || ex.HResult == HR_FILE_NOT_FOUND || ex.HResult == HR_PATH_NOT_FOUND)
          { return new TaskProbe { Health = TaskHealth.Missing }; }
          if (task == null) return new TaskProbe { Health = TaskHealth.Missing };
          using (task)
          {
            var state = task.State; // force reading the live definition
            // A task without any program action still reads as Ok, with null Exe and Args. It then
            // fails SameAction unless the stored exe is empty too.
            var exec = task.Definition.Actions.OfType<ExecAction>().FirstOrDefault();
            return new TaskProbe
            {
              Health = TaskHealth.Ok,
              Exe = exec?.Path,
              Args = exec?.Arguments
            };
          }
        }
      }
      catch (Exception ex)
      {
        return new TaskProbe
        {
          Health = Classify(ex),
          Error = ex.GetType().Name + " 0x" + ex.HResult.ToString("X8")
        };
      }
    }

    /// <summary>Points an existing registration at a new exe, keeping
    /// everything else as registered.</summary>
    public string Relocate(string name, string newExe)
    {
      try
      {
        using (var ts = new TaskService())
        using (var task = ts.GetTask(name))
        {
          if (task == null) return "task not found";
          // Only the first program action is changed; other actions, triggers and settings stay as
          // registered.
          var act = task.Definition.Actions.OfType<ExecAction>().FirstOrDefault();
          if (act == null) return "no program action";
          // The old folder is captured before Path is overwritten, because the working-directory
          // comparison below needs it.
          var oldDir = (System.IO.Path.GetDirectoryName((act.Path ?? "").Trim().Trim('"')));
          act.Path = newExe;
          // a working directory that was the old folder moves along
          if (!string.IsNullOrEmpty(act.WorkingDirectory)
            && string.Equals(act.WorkingDirectory.Trim().Trim('"').TrimEnd('\\'),
              (oldDir ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            act.WorkingDirectory = System.IO.Path.GetDirectoryName(newExe);
          // Changes reach the existing registration only here. Any exception along the way returns
          // the type, HRESULT and message instead.
          task.RegisterChanges();
        }
        return null;
      }
      catch (Exception ex) { return ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + ": " + ex.Message; }
    }

    public bool Delete(string name)
    {
      // try the library first
      try
      {
        using (var ts = new TaskService())
          ts.RootFolder.DeleteTask(name, false);
        return true;
      }
      catch (Exception) { /* fall through to schtasks.exe */ }

      try
      {
        var psi = new System.Diagnostics.ProcessStartInfo(
          System.IO.Path.Combine(Environment.SystemDirectory, "schtasks.exe"),
          "/Delete /F /TN \"" + name.Replace("\"", "") + "\"");
        psi.CreateNoWindow = true; psi.UseShellExecute = false;
        using (var p = System.Diagnostics.Process.Start(psi))
        {
          // If schtasks is still running after 15 seconds, reading ExitCode throws and the catch
          // returns false.
          p.WaitForExit(15 * 1000);
          return p.ExitCode == 0;
        }
      }
      catch (Exception) { return false; }
    }

    /// <summary>Security descriptor for a registration: full access
    /// for SYSTEM and administrators, read and execute for the
    /// given SID.</summary>
    public static string TaskSddl(string sid)
    {
      // D:P marks the DACL as protected, so no inherited entries are added to these three.
      return "D:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FRFX;;;" + sid + ")";
    }

    public string Register(string name, string xml, string account, string sid)
    {
      try
      {
        using (var ts = new TaskService())
        {
          var td = ts.NewTask();
          // The XML is loaded first and the principal is set afterwards, so the given account,
          // interactive logon and highest run level always override whatever principal the XML
          // holds.
          td.XmlText = xml;
          td.Principal.UserId = account;
          td.Principal.LogonType = TaskLogonType.InteractiveToken;
          td.Principal.RunLevel = TaskRunLevel.Highest;
          // a corrupt leftover makes CREATE fail on the same file, so
          // clear it first; a missing one is normal and not an error
          try { ts.RootFolder.DeleteTask(name, false); } catch (Exception) { }
          try
          {
            // No password is passed; with InteractiveToken the task runs in that account's
            // logged-on session.
            ts.RootFolder.RegisterTaskDefinition(name, td,
              TaskCreation.CreateOrUpdate, account, null,
              TaskLogonType.InteractiveToken, string.IsNullOrEmpty(sid) ? null : TaskSddl(sid));
          }
          catch (System.Runtime.InteropServices.COMException)
            when (!string.IsNullOrEmpty(sid))
          {
            // the SDDL was refused: register without it
            ts.RootFolder.RegisterTaskDefinition(name, td,
              TaskCreation.CreateOrUpdate, account, null,
              TaskLogonType.InteractiveToken, null);
          }
        }
        return null;
      }
      catch (Exception ex) { return ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") + ": " + ex.Message; }
    }
  }
}
