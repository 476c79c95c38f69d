/*
 * Finds the process that started an alerted process and turns it into the alert's "started by"
 * text. Resolve checks the parent id against the child's start time and the parent's liveness. It
 * then names the parent by executable path or by process name, and anything it cannot name comes
 * back marked exited. StartedByName and StartedByText read those fields back off a request.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Services.Blocker
{
    // Who started the process an alert is about.
    //
    // The event knows the parent as an id and nothing more. An id can be
    // handed on to a later process, so the parent's start time is compared
    // with the child's, and a parent that started after its child, or has
    // exited, is reported as exited rather than named.
    public static class ParentProcess
    {
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        const uint STILL_ACTIVE = 259;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        // When the process started, or null when it cannot be opened, has
        // exited, or its times cannot be read.
        public static DateTime? StartTimeUtc(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;   // gone, or not ours to open
            try
            {
                uint code;
                // An exit code other than STILL_ACTIVE means the process has ended even though a
                // handle to it still opens, so no start time is given.
                if (GetExitCodeProcess(h, out code) && code != STILL_ACTIVE) return null;

                long creation, exit, kernel, user;
                if (!GetProcessTimes(h, out creation, out exit, out kernel, out user))
                    return null;
                // GetProcessTimes reports creation as a FILETIME in UTC.
                return DateTime.FromFileTimeUtc(creation);
            }
            finally { CloseHandle(h); }
        }

        // The parent started before the child. If it did not, the id belongs to
        // a later process and the name on screen would be wrong.
        public static bool IsPlausibleParent(DateTime? parentStartUtc, DateTime? childStartUtc)
        {
            // A missing time on either side counts as plausible and equal times pass, so only a
            // parent proven to have started later is rejected.
            return !parentStartUtc.HasValue || !childStartUtc.HasValue || parentStartUtc <= childStartUtc;
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool GetExitCodeProcess(IntPtr h, out uint code);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);

        public static Info Resolve(int parentPid, int childPid, Func<int, string> pathOf = null)
        {
            var info = new Info { Pid = parentPid };
            try
            {
                // A parent id of 0 or less has nothing to name.
                if (parentPid <= 0) { info.Exited = true; return info; }

                var parentStart = StartTimeUtc(parentPid);
                // Example: a parent start one second after the child's start fails the check, so
                // the parent is reported exited with no name or path.
                if (!IsPlausibleParent(parentStart, StartTimeUtc(childPid)))
                {   info.Exited = true; return info; }

                string name = null;
                try
                {
                    using (var p = Process.GetProcessById(parentPid))
                    {
                        if (p.HasExited) { info.Exited = true; return info; }
                        name = p.ProcessName;
                    }
                }
                catch
                {
                    // With a start time the parent was seen running, so the path
                    // below may still name it.
                    if (!parentStart.HasValue) { info.Exited = true; return info; }
                }

                string path = null;
                // The path lookup is tried even when the process name was unavailable; a failure
                // leaves the path null.
                try { path = (pathOf ?? Services.TrustRating.ProcessMonitorService.GetProcessPath)(parentPid); }
                catch { }
                info.Path = path;
                // The file name from the full path wins over the process name, which gets ".exe"
                // appended. With neither available, Name is null.
                info.Name = !string.IsNullOrEmpty(path) ? Path.GetFileName(path)
                            : string.IsNullOrEmpty(name) ? null : name + ".exe";
                if (info.Name == null) info.Exited = true;   // no longer nameable is no longer shown
            }
            catch { info.Exited = true; }
            return info;
        }

        public class Info { public int Pid; public string Name; public string Path; public bool Exited; }

        // What the alert may say about the process a file started. An exited
        // parent is not named at all, so an alert never says a closed process
        // "wants to start" something.
        public static string UnknownClosed { get { return Services.Localization.Loc.T("Engine.Popup.StartedBy.UnknownClosed"); } }

        /// <summary>
        /// Checked in order. A parent marked exited, or one with an id but no name, gives the
        /// localised closed text; a named parent gives its name. With no parent id and no name
        /// there is nothing to show.
        /// </summary>
        public static string StartedByName(BlockerAlertRequest r)
        {
            if (r == null) return null;
            if (r.ParentExited || (r.ParentPid > 0 && string.IsNullOrEmpty(r.ParentName))) return UnknownClosed;
            if (!string.IsNullOrEmpty(r.ParentName)) return r.ParentName;
            return null;
        }

        // The executable's path under its name when the two differ, so a file
        // that merely calls itself by a known name cannot pass for it.
        public static string StartedByText(BlockerAlertRequest r)
        {
            var name = StartedByName(r);
            if (name == null) return null;
            // The plain form is used for the closed text, when no path is known, or when the path
            // equals the name. Otherwise both the name and the full path are shown.
            if (name == UnknownClosed || string.IsNullOrEmpty(r.ParentPath) || string.Equals(r.ParentPath, name, StringComparison.OrdinalIgnoreCase))
                return Services.Localization.Loc.F("Engine.Popup.StartedBy", name);
            return Services.Localization.Loc.F("Engine.Popup.StartedByPath", name, r.ParentPath);
        }
    }
}
