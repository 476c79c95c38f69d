/*
 * Decides whether a write to one of the protection's settings files takes protection away, and
 * sends such a write through an elevated DraleRel. A non-elevated caller goes through CheckWrite,
 * which reads the file's current text and compares it with the new text in Weakens; a non-null
 * reason means an administrator is needed. WriteAsAdmin hands the text over in a temporary file
 * and starts DraleRel with WriteArg through RunElevated, and that run answers in RunHelper, which
 * checks HelperMayWrite, writes and gives the file to the administrators. SecureFiles and
 * OwnedByAdmin keep ownership right, and Approve keeps a yes for a minute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json.Linq;
using Services.Startup;
using Services.Utils;

namespace Services.Admin
{
    /// <summary>
    /// Changes to the protection's own settings files. A change that weakens the protection needs an
    /// administrator; the elevated DraleRel run by <see cref="RunHelper"/> is what writes it then.
    /// </summary>
    public static class ProtectionChanges
    {
        /// <summary>
        /// Arguments that RunHelper recognises: WriteArg is followed by the target path and the
        /// path of the text file, and ApproveArg by nothing.
        /// </summary>
        public const string WriteArg = "--admin-write";
        public const string ApproveArg = "--admin-approve";
        /// <summary>
        /// Starts every refusal from CheckWrite and the message of NotApprovedException, so callers
        /// can tell an approval refusal from other errors by this prefix.
        /// </summary>
        public const string NeedsAdminPrefix = "needs administrator: ";

        /// <summary>Whether this process may show the Windows elevation prompt.</summary>
        public static bool AppMayAsk;

        public static Action NotApprovedNotice;

        /// <summary>
        /// The data files a program can change but only once an administrator has said yes.
        /// </summary>
        public static readonly string[] ProtectionFiles =
        {
            @"blocker\settings.json",          // the blocker's own switch
            @"blocker\lockmode.json",          // Lock Mode's own switch
            @"blocker\allowed.json",           // the programs the blocker allows
            @"blocker\blocked.json",           // the programs the blocker blocks
            @"ransomwareshield\settings.json", // the Ransomware Shield's switch
        };

        /// <summary>
        /// The protection files that only an administrator may write.
        /// </summary>
        public static readonly string[] AdminOnlyWrites =
        {
            @"protected\safemode.flag",
        };

        /// <summary>
        /// The two owners OwnedByAdmin accepts; RunHelper gives a written file to Admins so that a
        /// later OwnedByAdmin check passes.
        /// </summary>
        private static readonly SecurityIdentifier Admins =
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        private static readonly SecurityIdentifier SystemSid =
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

        /// <summary>
        /// What the change from <paramref name="oldText"/> to <paramref name="newText"/> takes away from
        /// the protection, or null when it takes nothing away.
        /// </summary>
        public static string Weakens(string rel, string oldText, string newText)
        {
            // Paths are compared in one form, with forward slashes made backslashes and case
            // dropped, so "Blocker/Settings.json" matches the first case.
            rel = (rel ?? "").Replace('/', '\\').ToLowerInvariant();
            try {
                // Switches count as weakened only when they go from on to off; lists count as
                // weakened when the new one holds an entry the old one lacks, compared without
                // regard to case.
                switch (rel) {
                    case @"blocker\settings.json":
                        // A missing or non-boolean Enabled counts as on, so absent old text
                        // followed by {"Enabled":false} is reported, while new text that drops the
                        // field is not.
                        return Bool(oldText, "Enabled", true) && !Bool(newText, "Enabled", true)
                            ? "Spyware Blocker off" : null;
                    case @"ransomwareshield\settings.json":
                        if (Bool(oldText, "Enabled", true) && !Bool(newText, "Enabled", true)) {
                            return "Ransomware Shield off";
                        }
                        return Added(List(oldText, "AllowedPrograms"), List(newText, "AllowedPrograms"))
                            ? "a program allowed by the Ransomware Shield" : null;
                    case @"blocker\lockmode.json":
                        // Lock Mode's On defaults to off, so turning it on is never a weakening;
                        // only true to false is.
                        if (Bool(oldText, "On", false) && !Bool(newText, "On", false)) {
                            return "Lock Mode off";
                        }
                        return Added(List(oldText, "AllowedHashes"), List(newText, "AllowedHashes"))
                            ? "a program allowed in Lock Mode" : null;
                    case @"blocker\allowed.json":
                        // Example: old ["a.exe"] and new ["A.EXE","b.exe"] give a reason because
                        // b.exe is new; a reordering or a removal gives null.
                        return Added(Array(oldText), Array(newText))
                            ? "a program allowed by the Spyware Blocker" : null;
                    case @"protected\safemode.flag":
                        // Any text written to the safe-mode flag counts as turning safe mode on,
                        // unless there was old text and SafeModeFlag.IsOnAt reports the file on
                        // disk as already on.
                        return newText != null &&
                               (oldText == null || !SafeModeFlag.IsOnAt(System.IO.Path.Combine(DataFiles.Root(), rel)))
                            ? "safe mode (real-time protection off)" : null;
                    case @"blocker\blocked.json":
                        // The arguments are swapped here: an entry present before and missing
                        // after means a program left the blocked list.
                        return Added(Array(newText), Array(oldText))
                            ? "a blocked program unblocked" : null;
                    default:
                        return null;
                }
            } catch (Exception) {
                // Bool never throws, but List and Array do on text that isn't JSON; such text is
                // reported as a weakening, so CheckWrite refuses it for a non-elevated caller.
                return "unreadable " + rel;
            }
        }

        private static JToken Parse(string text)
        {
            // Empty or blank text counts as no document, which the helpers below read as their
            // default or an empty list.
            if (string.IsNullOrWhiteSpace(text)) return null;
            return JToken.Parse(text);
        }

        private static bool Bool(string text, string name, bool dflt)
        {
            JToken token;
            try {
                token = Parse(text);
            } catch (Exception) {
                // Unparseable text gives the default here, unlike in List and Array.
                return dflt;
            }
            var value = (token as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            // The property is found without regard to case but must be a JSON boolean; the string
            // "false" gives the default.
            if (value == null || value.Type != JTokenType.Boolean) return dflt;
            return value.Value<bool>();
        }

        private static HashSet<string> List(string text, string name)
        {
            return Set((Parse(text) as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase) as JArray);
        }

        private static HashSet<string> Array(string text)
        {
            return Set(Parse(text) as JArray);
        }

        private static HashSet<string> Set(JArray array)
        {
            // Non-string items are kept by their JSON text, so 5 becomes "5", and the set ignores
            // case.
            return new HashSet<string>(
                (array ?? new JArray()).Select(x =>
                    (x.Type == JTokenType.String ? x.Value<string>() : x.ToString()) ?? ""),
                StringComparer.OrdinalIgnoreCase);
        }

        private static bool Added(HashSet<string> before, HashSet<string> after)
        {
            // True when after holds at least one item missing from before; an empty after is never
            // an addition.
            return after.Any(x => !before.Contains(x));
        }

        /// <summary>True when the identity is in the administrators' role.</summary>
        public static bool IsElevated(WindowsIdentity id)
        {
            try {
                // An identity that can't be checked counts as not elevated.
                return id != null && new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Null when the write may go ahead; otherwise the reason, starting with
        /// <see cref="NeedsAdminPrefix"/>. An elevated caller may write anything, and only a change
        /// to a protection file that weakens the protection is refused.
        /// </summary>
        public static string CheckWrite(string rel, string newText, bool callerElevated)
        {
            // An elevated caller skips reading the file and comparing.
            if (callerElevated) return null;

            rel = (rel ?? "").Replace('/', '\\').ToLowerInvariant();
            // Files outside both lists are never refused.
            if (!ProtectionFiles.Contains(rel) &&
                !AdminOnlyWrites.Contains(rel)) return null; // nothing here is protected at all

            // When the file is absent, oldText stays null and Weakens reads the current state as
            // the defaults or an empty list, so any entry in a new allowed.json is refused. A file
            // that exists but can't be read is refused outright.
            string oldText = null;
            try {
                var p = System.IO.Path.Combine(DataFiles.Root(), rel);
                if (System.IO.File.Exists(p)) oldText = System.IO.File.ReadAllText(p);
            } catch (Exception) {
                return NeedsAdminPrefix + "unreadable " + rel;
            }

            var what = Weakens(rel, oldText, newText);
            return what == null ? null : NeedsAdminPrefix + what;
        }

        // ---------------------------------------------------------------------------------- files

        /// <summary>
        /// Makes each protection file the administrator's: a link is removed, a missing file is made
        /// with the defaults, and a file owned by a user is replaced with the defaults. Returns a line
        /// for each file that was changed or couldn't be checked.
        /// </summary>
        public static List<string> SecureFiles()
        {
            var report = new List<string>();
            // Only ProtectionFiles are walked, each in its own try, so one failure is reported and
            // the rest are still checked.
            foreach (var rel in ProtectionFiles) {
                try {
                    var path = System.IO.Path.Combine(DataFiles.Root(), rel);
                    // A link is deleted itself rather than followed, and the file is then made
                    // afresh below.
                    if (System.IO.File.Exists(path)
                        && (System.IO.File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                        System.IO.File.Delete(path);
                        report.Add(rel + ": link removed");
                    }

                    if (!System.IO.File.Exists(path)) {
                        // DataFiles.Handle's non-null return is reported as the outcome in place
                        // of the success line.
                        var made = DataFiles.Handle(rel, Defaults(rel), "write");
                        report.Add(rel + (made == null ? ": made with the defaults" : ": " + made));
                    } else if (!OwnedByAdmin(path)) {
                        System.IO.File.ReadAllText(path);
                        System.IO.File.Delete(path);
                        var made = DataFiles.Handle(rel, Defaults(rel), "write");
                        report.Add(rel + (made != null
                            ? ": " + made
                            : ": owned by a user: the defaults were written"));
                    }
                } catch (Exception e) {
                    report.Add(rel + ": " + e.Message);
                }
            }
            return report;
        }

        /// <summary>
        /// The text written when a protection file is missing or replaced; every name not listed
        /// gets an empty JSON array, which is what allowed.json and blocked.json hold.
        /// </summary>
        public static string Defaults(string rel)
        {
            switch (rel) {
                case @"blocker\settings.json":
                    return "{\"Enabled\":true,\"AskAboutUnsigned\":true}";
                case @"ransomwareshield\settings.json":
                    return "{\"Enabled\":true,\"Folders\":[],\"Removed\":[],\"AllowedPrograms\":[]}";
                case @"blocker\lockmode.json":
                    return "{\"On\":false}";
                default: // blocker\allowed.json, blocker\blocked.json
                    return "[]";
            }
        }

        /// <summary>
        /// True when the administrators or SYSTEM own the file, it is not a link and it has a single
        /// hard link.
        /// </summary>
        public static Func<string, bool> OwnedByAdmin = path => {
            try {
                // A link, or a link count other than one, fails before the owner is read, so the
                // owner checked is the file's own.
                if ((System.IO.File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
                if (SafeDelete.LinkCount(path) != 1) return false;

                var owner = System.IO.File.GetAccessControl(path,
                    AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier))
                        as SecurityIdentifier;
                // Only an owner equal to one of the two identities passes; any exception counts as
                // not owned.
                return owner != null && (
                    owner.Equals(Admins) ||
                    owner.Equals(SystemSid));
            } catch (Exception) {
                return false;
            }
        };

        // ---------------------------------------------------------------------------------- elevation

        /// <summary>True when this process has the administrator's token.</summary>
        public static Func<bool> RunningAsAdmin = () =>
            UacUtils.IsProcessElevated;

        /// <summary>Runs DraleRel elevated with the arguments; returns its exit code or null.</summary>
        public static Func<string, Nullable<int>> RunElevated = RunElevatedReal;

        /// <summary>
        /// Log, Now, RunningAsAdmin and RunElevated are delegates so the log, clock, elevation
        /// check and elevated run can be replaced; Log does nothing until one is set.
        /// </summary>
        public static Action<string> Log = s => { };

        public static Func<DateTime> Now = () => DateTime.UtcNow;

        /// <summary>
        /// End of the current one-minute approval; MinValue means none.
        /// </summary>
        private static DateTime _approvedUntil = DateTime.MinValue;

        /// <summary>DraleRel's own executable.</summary>
        private static string Exe()
        {
            // The entry assembly is used only when it is the main program (FennoLin.exe); otherwise
            // FileUtils gives the main program beside this assembly.
            var entry = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrEmpty(entry) &&
                string.Equals(Path.GetFileName(entry), Services.Definitions.Constants.FennoLinAppFileName, StringComparison.OrdinalIgnoreCase)) {
                return entry;
            }
            return FileUtils.GetPathOfFileInSameDirectory(Services.Definitions.Constants.FennoLinAppFileName);
        }

        /// <summary>
        /// Runs DraleRel's own executable through the Windows elevation prompt and waits up to two
        /// minutes for it. Returns its exit code, or null when the app may not ask, the prompt was
        /// declined or the run didn't finish.
        /// </summary>
        private static Nullable<int> RunElevatedReal(string args)
        {
            // No prompt at all when AppMayAsk is false, which callers see the same as a declined
            // prompt.
            if (!AppMayAsk) return null;

            try {
                var exe = Exe();
                // ShellExecute with the runas verb is what makes Windows show the elevation
                // prompt.
                var psi = new ProcessStartInfo(exe, args) {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(exe),
                };
                using (var p = Process.Start(psi)) {
                    if (p == null) return null;
                    // 120000 ms is the two minutes; a run still going after that is left running
                    // and reported as null.
                    if (!p.WaitForExit(120000)) return null;
                    return p.ExitCode;
                }
            } catch (System.ComponentModel.Win32Exception) {
                return null;                    // the prompt was declined
            } catch (Exception e) {
                Log("[Admin] elevated DraleRel didn't start: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Asks the Windows administrator-approval prompt and keeps a yes for a minute. True when this
        /// process is already elevated or an administrator said yes.
        /// </summary>
        /// <param name="what">Shown in the log.</param>
        public static bool Approve(string what)
        {
            bool admin;
            try {
                admin = RunningAsAdmin();
            } catch (Exception) {
                admin = true;
            }
            if (admin) return true;
            // A yes within the last minute is reused without asking again.
            if (Now() < _approvedUntil) return true;

            // RunHelper exits 0 for ApproveArg only when it holds the administrator token, so 0
            // means the prompt was passed by an administrator.
            var exit = RunElevated(ApproveArg);
            if (exit == 0) _approvedUntil = Now().AddMinutes(1);
            Log("[Admin] " + what + ": " +
                (exit == 0
                    ? "an administrator said yes"
                    : "not approved (" + (exit != null ? exit.ToString() : "no to the Windows prompt") + ")"));
            return exit == 0;
        }

        /// <summary>Forgets a recent yes.</summary>
        public static void ResetApproval()
        {
            _approvedUntil = DateTime.MinValue;
        }

        /// <summary>
        /// Writes the file through an elevated DraleRel, which asks the Windows prompt. The text is
        /// handed over in a temporary file. True when it was written.
        /// </summary>
        public static bool WriteAsAdmin(string path, string text, string what)
        {
            string temp = null;
            try {
                // The temporary file has a random name in the user's temp folder and is written as
                // UTF-8 without a byte-order mark; RunHelper reads it back with File.ReadAllText.
                temp = Path.Combine(Path.GetTempPath(), "sz-admin-" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(temp, text ?? "", new UTF8Encoding(false));
                // Both paths are quoted so paths with spaces stay single arguments and RunHelper
                // sees exactly three.
                var exit = RunElevated(WriteArg + " \"" + path + "\" \"" + temp + "\"");
                Log("[Admin] " + what + ": " +
                    (exit == 0
                        ? "written by DraleRel as administrator"
                        : "not written (" + (exit != null ? exit.ToString() : "no to the Windows prompt") + ")"));
                return exit == 0;
            } catch (Exception e) {
                Log("[Admin] " + what + ": " + e.Message);
                return false;
            } finally {
                // The temporary file is removed whether or not the write succeeded.
                try {
                    if (temp != null) File.Delete(temp);
                } catch (Exception) { }
            }
        }

        /// <summary>
        /// True when an elevated DraleRel is allowed to write this file: an allowed data file, or an
        /// answer file under <c>blocker\answers\</c> with a short plain name.
        /// </summary>
        public static bool HelperMayWrite(string path)
        {
            // Allowed data files pass at once through DataFiles.RelativeIfAllowed; anything else
            // must be an answer file.
            if (DataFiles.RelativeIfAllowed(path) != null) return true;
            try {
                var root = Path.GetFullPath(DataFiles.Root()).TrimEnd('\\') + "\\";
                var full = Path.GetFullPath(path);
                // The root gets a trailing separator, so a sibling folder whose name begins like
                // the root fails; any ".." in the given path also fails.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || path.Contains("..")) return false;

                var rel = full.Substring(root.Length).ToLowerInvariant();
                if (!rel.StartsWith("blocker\\answers\\") || !rel.EndsWith(".json")) return false;

                var name = Path.GetFileNameWithoutExtension(rel);
                // Example: blocker\answers\a1-b2.json passes; a name with a dot, underscore or
                // space, or longer than 64 characters, fails.
                return name.Length > 0 && name.Length <= 64 &&
                       name.All(ch => char.IsLetterOrDigit(ch) || ch == '-');
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// The elevated run's side. False when the arguments are not for it. The exit code is:
        /// 0 done, 2 bad arguments or text too large, 3 not allowed, 4 the write failed,
        /// 5 not an administrator.
        /// </summary>
        public static bool RunHelper(string[] args, out int exitCode)
        {
            exitCode = 0;
            if (args == null || args.Length == 0) return false;

            // Approval checks only the token, before anything else.
            if (args[0] == ApproveArg) {
                exitCode = RunningAsAdmin() ? 0 : 5;
                return true;
            }
            if (args[0] != WriteArg) return false;
            // The argument count is checked before elevation, so a malformed call gives 2 even
            // without an administrator.
            if (args.Length != 3) {
                exitCode = 2;
                return true;
            }
            if (!RunningAsAdmin()) {
                exitCode = 5;
                return true;
            }

            var path = args[1];
            if (!HelperMayWrite(path)) {
                exitCode = 3;
                return true;
            }

            try {
                var text = File.ReadAllText(args[2]);
                // 204800 bytes is 200 KiB of UTF-8; larger text is refused with 2 before anything
                // on disk changes.
                if (Encoding.UTF8.GetByteCount(text) > 204800) {
                    exitCode = 2;
                    return true;
                }

                var full = Path.GetFullPath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));

                // The text goes to a new dot-prefixed file in the target's folder, so the move
                // stays in that folder; CreateNew fails rather than reuse an existing file.
                var temp = Path.Combine(Path.GetDirectoryName(full), "." + Guid.NewGuid().ToString("N") + ".tmp");
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    var bytes = new UTF8Encoding(false).GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                }
                try {
                    // The administrators are made owner so OwnedByAdmin and SecureFiles later
                    // accept the file; a failure here still lets the write go ahead.
                    var security = File.GetAccessControl(temp, AccessControlSections.Owner);
                    security.SetOwner(Admins);
                    File.SetAccessControl(temp, security);
                } catch (Exception) { }

                // An existing file is set aside first because File.Move won't overwrite, and is
                // put back if the move fails.
                string backup = null;
                if (File.Exists(full)) {
                    backup = Path.Combine(Path.GetDirectoryName(full), "." + Guid.NewGuid().ToString("N") + ".bak");
                    File.Move(full, backup);
                }
                try {
                    File.Move(temp, full);
                } catch (Exception) {
                    if (backup != null) File.Move(backup, full);
                    throw;
                }
                try {
                    if (backup != null) File.Delete(backup);
                } catch (Exception) { }
                exitCode = 0;
            } catch (Exception) {
                // Any failure from reading the text to the move gives 4.
                exitCode = 4;
            }
            return true;
        }

        /// <summary>
        /// Thrown for a write refused for want of approval; What holds the reason without the
        /// prefix.
        /// </summary>
        public class NotApprovedException : UnauthorizedAccessException
        {
            public string What { get; }

            public NotApprovedException(string what) : base(NeedsAdminPrefix + what)
            {
                What = what;
            }
        }
    }
}
