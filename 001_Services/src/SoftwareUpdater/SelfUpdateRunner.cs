/*
 * Finds and fires the update mechanism of an application that updates itself, trying its
 * configured triggers in order until one succeeds. Folders builds candidate install directories
 * from the program's registry entry, using FileOf and DirOf to extract the file path from the
 * DisplayIcon and UninstallString values. ResolveExe searches those directories for an Open
 * trigger's executable, after first trying an App Paths lookup for bare names. Available and
 * FirstAvailable only check whether a trigger could work, while Run actually launches, starts a
 * task or opens a URI, and reports the outcome and the trigger used. All filesystem, registry and
 * launch work goes through the IUserShell passed in, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Services.SoftwareUpdater
{
    /// <summary>
    /// Triggers a self-updating app's own update path (<see cref="SelfUpdatingProgram"/>) per
    /// (app, user) by trying its triggers in order: launch its executable as the user, run its
    /// task, or open a URI/page. Stateless. Install folders come from the registry entry
    /// (<see cref="InstalledProgram"/>), never a hard-coded path.
    /// </summary>
    public static class SelfUpdateRunner
    {
        /// <summary>The exe an Open trigger launches, or null if it can't be located. Lookup
        /// order: (1) a bare name via <see cref="IUserShell.AppPath"/>; (2) known install folder +
        /// relative path; (3) bare file name in a known folder. Every candidate is
        /// existence-checked.</summary>
        public static string ResolveExe(SelfUpdateTriggerSpec t, InstalledProgram p, IUserShell shell)
        {
            // Only Open triggers name an executable; any other kind, a missing Exe or a null shell
            // returns null at once, which Available and Run treat as not usable.
            if (t == null || t.Kind != SelfUpdateKind.Open || string.IsNullOrEmpty(t.Exe) || shell == null) return null;
            string fileName = Path.GetFileName(t.Exe);
            // (1) bare name (no folder part): ask the user's App Paths — deterministic, zero FS scanning.
            if (t.Exe.IndexOf('\\') < 0)
            {
                try
                {
                    // The App Paths answer is accepted only if it is an absolute path with the
                    // same file name as the trigger (ignoring case) and the file exists; otherwise
                    // the folder search below still runs.
                    string reg = shell.AppPath(t.Exe);
                    if (!string.IsNullOrEmpty(reg) && Path.IsPathRooted(reg)
                        && string.Equals(Path.GetFileName(reg), fileName, StringComparison.OrdinalIgnoreCase)
                        && shell.FileExists(reg)) return reg;
                }
                catch (Exception) { /* App Paths lookup is best-effort; fall through to folders */ }
            }
            // (2)+(3) known install folders from the registry.
            foreach (var folder in Folders(p))
            {
                try
                {
                    // If Exe is itself rooted, Path.Combine returns it unchanged, so an absolute
                    // trigger path is checked as it stands on each folder pass.
                    string rel = Path.Combine(folder, t.Exe);
                    if (shell.FileExists(rel)) return rel;
                    string flat = Path.Combine(folder, fileName);
                    // For Exe bin\app.exe and folder C:\P this tries C:\P\bin\app.exe, then
                    // C:\P\app.exe; when Exe has no folder part both paths are equal and the
                    // repeat check is skipped.
                    if (!string.Equals(flat, rel, StringComparison.OrdinalIgnoreCase) && shell.FileExists(flat)) return flat;
                }
                catch (Exception) { /* skip an unbuildable/weird path */ }
            }
            return null;
        }

        /// <summary>Known install folders from the registry entry, in order: the captured install
        /// folder, the directory of the DisplayIcon file, then the directory of the
        /// UninstallString file. Blank, relative, UNC and invalid paths are skipped; duplicates
        /// are dropped case-insensitively.</summary>
        public static List<string> Folders(InstalledProgram p)
        {
            var dirs = new List<string>();
            if (p == null) return dirs;
            Action<string> add = d =>
            {
                if (string.IsNullOrWhiteSpace(d)) return;
                // Quotes and trailing backslashes are stripped before validation, so "C:\App\" and
                // C:\App count as duplicates; a bare drive root such as C:\ trims to C: and falls
                // under the three-character minimum.
                d = d.Trim().Trim('"').TrimEnd('\\');
                if (d.Length < 3 || !Path.IsPathRooted(d) || d.StartsWith(@"\\") || d.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return;
                if (!dirs.Contains(d, StringComparer.OrdinalIgnoreCase)) dirs.Add(d);
            };
            // This order sets ResolveExe's search order: the explicit install location is tried
            // before folders inferred from the icon or uninstaller path.
            add(p.InstallLocation);
            add(DirOf(FileOf(p.DisplayIcon)));
            add(DirOf(FileOf(p.UninstallString)));
            return dirs;
        }

        /// <summary>The file part of a registry value: <c>"path\x.exe",0</c> or
        /// <c>C:\path\x.exe,0</c> → path; a bare exe path → it itself (null when unusable).</summary>
        public static string FileOf(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string v = value.Trim();
            // Quoted form: the path is the text up to the closing quote, so "C:\A\x.exe",0 gives
            // C:\A\x.exe; empty quotes or a missing closing quote (IndexOf returns -1) gives null.
            if (v.StartsWith("\""))
            {
                int end = v.IndexOf('"', 1);
                return end > 1 ? v.Substring(1, end - 1) : null;
            }
            // Unquoted form cuts just after the first .exe, so C:\A\x.exe,0 and C:\A\x.exe /S both
            // give C:\A\x.exe; without .exe the text before the last comma is used, so
            // C:\A\i.ico,0 gives C:\A\i.ico.
            int exe = v.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0) return v.Substring(0, exe + 4);
            int comma = v.LastIndexOf(',');
            return comma > 0 ? v.Substring(0, comma) : v;
        }

        private static string DirOf(string file)
        {
            // An exception from Path.GetDirectoryName becomes null, which Folders then ignores.
            try { return string.IsNullOrEmpty(file) ? null : Path.GetDirectoryName(file); }
            catch (Exception) { return null; }
        }

        /// <summary>Cheap existence probe (resolvable exe / task present / non-blank URL) so a caller
        /// can SKIP rather than launch somewhere pointless.</summary>
        public static bool Available(SelfUpdateTriggerSpec t, InstalledProgram p, IUserShell shell)
        {
            try
            {
                // A null trigger or shell throws here and is caught, which reports the trigger as
                // unavailable; kinds not listed fall through to false.
                switch (t.Kind)
                {
                    case SelfUpdateKind.Open: return ResolveExe(t, p, shell) != null;
                    case SelfUpdateKind.Task: return shell.TaskExists(t.Task);
                    case SelfUpdateKind.Uri:
                    // Uri and Page only need a URL to be present; whether it actually opens is
                    // left to Run.
                    case SelfUpdateKind.Page: return !string.IsNullOrEmpty(t.Url);
                }
            }
            catch (Exception) { /* unavailable */ }
            return false;
        }

        /// <summary>The first trigger that's usable on this box (a decent proxy for the one
        /// <see cref="Run"/> would use), or <c>null</c> if none.</summary>
        public static SelfUpdateTriggerSpec FirstAvailable(SelfUpdatingProgram prog, InstalledProgram p, IUserShell shell)
        {
            if (prog == null) return null;
            return prog.Triggers.FirstOrDefault(t => Available(t, p, shell));
        }

        /// <summary>Try the triggers in order; returns how it went and which one was used.
        /// Per-trigger exceptions are swallowed so one bad entry never aborts the chain.</summary>
        public static SelfUpdateOutcome Run(SelfUpdatingProgram prog, InstalledProgram p, IUserShell shell, out SelfUpdateTriggerSpec used)
        {
            // Set first so it stays null on every failure path, including the early return.
            used = null;
            if (prog == null || shell == null) return SelfUpdateOutcome.Failed;
            foreach (var t in prog.Triggers)
            {
                try
                {
                    switch (t.Kind)
                    {
                        case SelfUpdateKind.Open:
                            string exe = ResolveExe(t, p, shell);
                            // A located exe that fails to launch does not end the loop; the next
                            // trigger is tried. Null Args are passed as an empty string.
                            if (exe != null && shell.LaunchAsUser(exe, t.Args ?? ""))
                            {
                                used = t;
                                // OpensUpdatePage decides whether a successful launch is reported
                                // as an opened page or as a run with arguments.
                                return t.OpensUpdatePage ? SelfUpdateOutcome.OpenedPage : SelfUpdateOutcome.OpenedProgram;
                            }
                            break;
                        case SelfUpdateKind.Task:
                            if (shell.RunTask(t.Task)) { used = t; return SelfUpdateOutcome.TaskStarted; }
                            break;
                        case SelfUpdateKind.Uri:
                        case SelfUpdateKind.Page:
                            if (shell.OpenUri(t.Url)) { used = t; return SelfUpdateOutcome.OpenedPage; }
                            break;
                    }
                }
                catch (Exception) { /* unavailable method; next */ }
            }
            // Reached when every trigger was skipped, returned false or threw.
            return SelfUpdateOutcome.Failed;
        }
    }
}
