/*
 * Compares the task definitions saved in the store with the live Task Scheduler registrations,
 * repairs them, and collects the outcome in a Report. Run first handles stored tasks. If a task's
 * program sits in a legacy-named folder, its XML and exe are rewritten to point at the install
 * folder and saved. Any registration that is unhealthy or runs a different action is then deleted
 * and re-registered from the stored XML. Next, Run sweeps known task names that have no stored
 * copy, keeping allowed ones, repointing moved ones and deleting the rest. Finally it deletes any
 * legacy task names still present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Services.Definitions;

namespace Services.Admin
{
  /// <summary>
  /// Checks the task definitions the admin service has stored
  /// against what Task Scheduler holds now, and recreates
  /// registrations that were taken away or broke. The stored XML
  /// already names the service account and its SID, so recreation
  /// needs no user context at all.
  /// 
  /// The check goes by what is actually registered, and anything
  /// outside the stored names is swept as well.
  /// </summary>
  public class TaskRepair
  {
    private readonly ITaskBackend _tasks;
    private readonly TaskDefinitionStore _store;
    private readonly string _installFolder;

    /// <summary>For an exe in a legacy-named folder other than the
    /// install folder: the same file in the install folder, if the
    /// policy allows that action; otherwise null.</summary>
    public string MovedExe(string name, string exe, string args)
    {
      try
      {
        // Quotes and spaces are trimmed before the path is resolved, and a relative path resolves
        // against the current directory. Any path error falls to the catch and gives null.
        var full = Path.GetFullPath((exe ?? "").Trim().Trim('"'));
        var dir = (Path.GetDirectoryName(full)?.TrimEnd('\\')) ?? "";
        if (string.Equals(dir, (_installFolder ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
          return null;
        // Only the innermost folder name is compared. For C:\Tools\<legacy name>\app.exe with
        // install folder C:\App, the candidate is C:\App\app.exe, returned only if AdminPolicy
        // allows that action. Whether the file exists there is not checked.
        var last = Path.GetFileName(dir);
        if (!LegacyNames.FolderNames.Any(f => string.Equals(f, last, StringComparison.OrdinalIgnoreCase)))
          return null;
        var candidate = Path.Combine(_installFolder, Path.GetFileName(full));
        string why;
        return AdminPolicy.IsAllowedAction(name, candidate, args, _installFolder, out why)
          ? candidate : null;
      }
      catch (Exception) { return null; }
    }

    /// <summary>Case-insensitive replace without regex surprises.</summary>
    private static string ReplaceIgnoreCase(string s, string find, string with)
    {
      if (string.IsNullOrEmpty(find)) return s;
      // The search text is escaped so that backslashes in paths match literally. Each $ in the
      // replacement is doubled because Regex.Replace treats $ as a substitution marker.
      return Regex.Replace(s, Regex.Escape(find), with.Replace("$", "$$"),
        RegexOptions.IgnoreCase);
    }

    public TaskRepair(ITaskBackend tasks, TaskDefinitionStore store, string installFolder)
    {
      _tasks = tasks;
      _store = store;
      _installFolder = installFolder;
    }

    public static bool SameAction(TaskProbe p, StoredTask t)
    {
      if (p == null || t == null) return false;
      // Exe paths match when equal ignoring surrounding quotes and case. Arguments are compared
      // case-sensitively after AdminPolicy.Tokenize, re-joined with single spaces.
      return string.Equals((p.Exe ?? "").Trim('"'), (t.Exe ?? "").Trim('"'), StringComparison.OrdinalIgnoreCase)
        && string.Join(" ", AdminPolicy.Tokenize(p.Args)) ==
           string.Join(" ", AdminPolicy.Tokenize(t.Args));
    }

    public Report Run()
    {
      var r = new Report();
      // Task Scheduler not running: nothing to check against
      if (!_tasks.SchedulerRunning) { r.SchedulerOff = true; return r; }

      var stored = _store.LoadAll();
      // This name set feeds the sweep below, so a stored task is never swept as unknown.
      var storedNames = new HashSet<string>(stored.Select(s => s.Name));

      foreach (var s in stored)
      {
        // first: did the install move? plain recreation would point
        // at the old folder
        var moved = MovedExe(s.Name, s.Exe, s.Args);
        if (moved != null)
        {
          // oldDir is taken from the stored exe before that field is overwritten. For
          // "C:\Tools\<legacy name>\app.exe" it is C:\Tools\<legacy name>, and every
          // case-insensitive occurrence of it in the XML becomes the install folder.
          var oldDir = Path.GetDirectoryName(s.Exe.Trim().Trim('"'));
          s.Xml = ReplaceIgnoreCase(s.Xml ?? "", oldDir, _installFolder.TrimEnd('\\'));
          s.Exe = moved;
          // A failed save is ignored. The relocated definition still drives the repair below, but
          // the store keeps the old one until a later run saves successfully.
          try { _store.Save(s); } catch (Exception) { }
          r.Relocated.Add(s.Name);
        }

        var probe = _tasks.Probe(s.Name);
        // After a relocation the live registration still names the old exe, so SameAction fails
        // and the task is recreated from the rewritten XML.
        if (probe.Health == TaskHealth.Ok && SameAction(probe, s)) { r.Ok.Add(s.Name); continue; }
        // broken, missing, or pointing somewhere unexpected: drop the
        // registration and write back the original definition
        _tasks.Delete(s.Name);
        var err = _tasks.Register(s.Name, s.Xml, s.Account, s.Sid);
        if (err == null) r.Recreated.Add(s.Name);
        else r.Failed.Add(s.Name + ": " + err);
      }

      // sweep: registrations that exist but were never stored here
      foreach (var name in AdminPolicy.KnownTaskNames.Where(n => !storedNames.Contains(n)))
      {
        var probe = _tasks.Probe(name);
        if (probe.Health == TaskHealth.Missing) continue;
        string why;
        // Only a healthy registration whose action the policy allows is kept. Corrupt or
        // access-denied entries get no MovedExe candidate and go straight to deletion.
        if (probe.Health == TaskHealth.Ok
            && AdminPolicy.IsAllowedAction(name, probe.Exe, probe.Args, _installFolder, out why))
          { r.Ok.Add(name); continue; }
        // a task in a moved folder is repointed, anything else removed
        var moved = probe.Health == TaskHealth.Ok ? MovedExe(name, probe.Exe, probe.Args) : null;
        // Relocate returns null on success; if it fails, the task is deleted instead.
        if (moved != null && _tasks.Relocate(name, moved) == null) r.Relocated.Add(name);
        else if (_tasks.Delete(name)) r.Removed.Add(name);
        else r.Failed.Add(name + ": couldn't delete");
      }
      foreach (var old in AdminPolicy.LegacyTaskNames)
      {
        // Legacy names are removed whatever their health, so a corrupt or unreadable entry is
        // deleted too; only missing ones are skipped.
        if (_tasks.Probe(old).Health == TaskHealth.Missing) continue;
        if (_tasks.Delete(old)) r.Removed.Add(old);
        else r.Failed.Add(old + ": couldn't delete");
      }

      return r;
    }

    public class Report
    {
      /// <summary>
      /// One name can land in two lists: a stored task that was relocated also appears in Ok,
      /// Recreated or Failed.
      /// </summary>
      public List<string> Ok = new List<string>();
      public List<string> Recreated = new List<string>();
      public List<string> Removed = new List<string>();
      public List<string> Failed = new List<string>();
      public List<string> Relocated = new List<string>();
      public bool SchedulerOff;
      public override string ToString()
      {
        if (SchedulerOff) return "Task Scheduler is not running";
        // The Relocated count is left out of the base summary and appended only when non-zero. For
        // example, one stored task T that was relocated and then recreated gives the four base
        // counts, then the moved clause with 1 (T), then (recreated: T).
        return string.Format("ok {0}, recreated {1}, removed {2}, failed {3}",
          Ok.Count, Recreated.Count, Removed.Count, Failed.Count)
          + (Relocated.Count > 0 ? ", moved to the DraleRel folder " + Relocated.Count + " (" + string.Join(", ", Relocated) + ")" : "")
          + (Recreated.Count > 0 ? " (recreated: " + string.Join(", ", Recreated) + ")" : "")
          + (Removed.Count > 0 ? " (removed: " + string.Join(", ", Removed) + ")" : "")
          + (Failed.Count > 0 ? " (failed: " + string.Join(", ", Failed) + ")" : "");
      }
    }
  }
}
