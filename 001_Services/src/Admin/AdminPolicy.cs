/*
 * Holds the fixed rules a privileged service applies before acting for a caller that is not
 * elevated. A task definition is parsed by ReadTaskXml into a shape, and IsAllowedTaskXml refuses
 * extra or missing actions, group principals and a foreign working folder. It then hands the
 * single program action to IsAllowedAction, which requires the program to sit directly in the
 * install folder, to be the program one of the named task's rules lists, and to carry only that
 * rule's tokens. Separate checks cover registry value data, licence start times that may only move
 * earlier, which processes count as the app's own, and whether two task definitions differ only in
 * start time. All state is static tables built once and never changed, so the checks can be called
 * in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Services.Admin
{
    ///<summary>
    ///What the admin service will do for a (non-elevated) caller.
    ///</summary>
    public static class AdminPolicy
    {
        //What we run, relative to the install folder.
        public const string AppExe = Definitions.Constants.FennoLinAppFileName;
        /// <summary>
        /// Both names are bare file names: IsAllowedAction and IsAllowedCaller compare them without
        /// case against the file name of a path whose folder must equal the install folder.
        /// </summary>
        public const string UpdaterExe = "EvlaNex.exe";

        ///<summary>Task name -> allowed executable and allowed arguments.</summary>
        public static readonly IReadOnlyList<TaskRule> Tasks = new List<TaskRule>
        {
            new TaskRule("SpyZooka Scheduled Start", AppExe),
            new TaskRule("SpyZooka Scheduled Scan", AppExe, "/startscan", "--scanonly", "--idle", "--scan-all"),
            new TaskRule("SpyZooka Scheduled Scan", UpdaterExe, "--autoscanreminder"),
            new TaskRule("SpyZooka Scheduled Update Check", AppExe, "/checkforupdates"),

            new TaskRule("SpyZooka Update Skip UAC", UpdaterExe),
            new TaskRule("SpyZooka Subscription Expired Reminder", UpdaterExe, "--showexpiredreminder"),
            new TaskRule("SpyZooka Registration Reminder", UpdaterExe, "--showregisterreminder"),
            new TaskRule("SpyZooka Free Scan Reminder", UpdaterExe, "--showfreescanreminder"),
            new TaskRule("SpyZooka Performance Optimizer", UpdaterExe, "--showfreeweeklyscanreminder"),
            new TaskRule("SpyZooka Smart Scan", UpdaterExe, "--smartscan"),
            new TaskRule("SpyZooka Update", UpdaterExe, "--autoupdate"),
            new TaskRule("SpyZooka AutoRegistryTuneup", UpdaterExe, "--analyzetuneup"),
            new TaskRule("SpyZooka Special Offer", UpdaterExe, "--fouroffers"),
        };

        ///<summary>Names an older version of SpyZooka or a brand we shipped under used.</summary>
        public static readonly HashSet<string> LegacyTaskNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SpyZooka Free Scan Results Reminder", "SpyZooka AutoUpdate", "SpyZooka AutoUpdate Skip UAC",
            "SpyZooka Skip UAC", "SpyZooka Free Weekly Scan Reminder", "SpyZooka Scheduled Drive Shred",
            "SpyZooka Scheduled Tuneup", "SpyZooka One Time Offer", "SpyZooka One Time Offer 50",
            "SpyZooka Notification 1", "SpyZooka Notification 2", "SpyZooka Notification 3", "SpyZooka Notification 4",
            "SpyZooka Notification 5", "Belvarex AutoRegistryTuneup", "Belvarex Skip UAC", "Belvarex AutoUpdate",
            "Belvarex AutoUpdate Skip UAC", "Belvarex Scheduled Scan", "Belvarex Scheduled Start",
            "Belvarex Scheduled Update Check", "FennoLin registration reminder", "FennoLin Free Scan Reminder",
            "Fennolin Scheduled Update Check", "Fennolin Scheduled Start", "Fennolin Scheduled Scan",
            "Fennolin Scheduled Update", "Fennolin Scheduled Tuneup", "FennoLin Subscription Expired Reminder",
            "FennoLin New Version Reminder", "FennoLin Update", "FennoLin Free Weekly Scan Reminder",
            "FennoLin Skip UAC", "FennoLin One Time Offer", "FennoLin Initial Scan", "FennoLin Smart Scan",
            "FennoLin Scan Scan", "FennoLin Spyware Database Update", "FennoLin Update Check",
            "Fennolin Scheduled Drive Shred", "FennoLin Registry Tuneup", "FennoLin Updater Skip UAC",
        };

        /// <summary>
        /// One task name may have several rules, one per program (the scheduled scan has one for
        /// each exe), so callers look through every rule with a matching name instead of stopping
        /// at the first.
        /// </summary>
        public class TaskRule
        {
            public string Name;
            public string Exe;
            public HashSet<string> Tokens;
            public TaskRule(string name, string exe, params string[] tokens)
            {
                // Tokens compare ordinally, so argument case matters, while the exe name is
                // compared without case. A rule built with no tokens accepts only empty arguments.
                Name = name; Exe = exe; Tokens = new HashSet<string>(tokens, StringComparer.Ordinal);
            }
        }

        public static bool IsKnownTask(string name)
        {
            // Names compare with ==, which is ordinal and case-sensitive, unlike LegacyTaskNames,
            // which ignores case. Null and empty names are refused before the lookup.
            return !string.IsNullOrEmpty(name) && Tasks.Any(t => t.Name == name);
        }

        ///<summary>A known task, or one of the names an older version used - the only tasks it's allowed to remove.</summary>
        public static bool CanDelete(string name)
        {
            // Old names may only be deleted: IsAllowedAction calls IsKnownTask, so a legacy name
            // can never be created or accepted in a definition.
            return IsKnownTask(name) || (name != null && LegacyTaskNames.Contains(name));
        }

        ///<summary>Every task name we can ever have.</summary>
        public static IEnumerable<string> KnownTaskNames { get { return Tasks.Select(t => t.Name).Distinct(); } }

        ///<summary>Split a command line the same way the service sees it, which is the simple way.</summary>
        public static string[] Tokenize(string args)
        {
            // Null becomes an empty array, and runs of spaces leave no empty entries, so "
            // /startscan   --idle " gives ["/startscan", "--idle"]. Only the space separates
            // tokens; a tab is refused later by the character check.
            return (args ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        ///<summary>Is this exact action something we'd ever create?</summary>
        ///<param name="exePath">Full path from the task XML.</param>
        ///<param name="args">The arguments from the task XML, exactly as written there.</param>
        ///<param name="installFolder">SpyZooka's own folder.</param>
        ///<param name="why">Why it isn't, for the log.</param>
        public static bool IsAllowedAction(string taskName, string exePath, string args, string installFolder, out string why)
        {
            why = null;

            // The name is checked first, so an unknown task is refused before any path work.
            if (!IsKnownTask(taskName)) { why = "unknown task"; return false; }

            string exe;
            // Surrounding whitespace and quotes come off first; GetFullPath then resolves parts
            // such as "..", so a path that climbs out of the folder is compared in its resolved
            // form, and a malformed path throws and is refused here.
            try { exe = Path.GetFullPath((exePath ?? "").Trim().Trim('"')); }
            catch (Exception) { why = "bad program path"; return false; }

            string folder;
            // An empty or null install folder makes GetFullPath throw, so the result is "bad
            // install folder" rather than a match against an empty folder.
            try { folder = Path.GetFullPath((installFolder ?? "").Trim()).TrimEnd('\\'); }
            catch (Exception) { why = "bad install folder"; return false; }

            //Only ever our own exes, and only the ones we own.
            if (!string.Equals(Path.GetDirectoryName(exe)?.TrimEnd('\\'), folder, StringComparison.OrdinalIgnoreCase))
            {
                // The program's immediate directory must equal the folder, so a program in a
                // subfolder of the install folder fails here too.
                why = "program is not in the SpyZooka folder";
                return false;
            }
            string exeName = Path.GetFileName(exe);

            // Produced before the character check but only read after it passes.
            var argTokens = Tokenize(args);

            //Even with the right tokens, no way to smuggle more in: quotes, and cmd.exe's own metacharacters.
            if ((args ?? "").IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', '\r', '\n', '\t' }) >= 0)
            {
                // The test runs on the raw string, so a quote or metacharacter anywhere fails even
                // when each token would otherwise match a rule.
                why = "bad characters in arguments";
                return false;
            }

            // Example: "SpyZooka.exe /startscan" under the scheduled scan name matches the first
            // rule only; "SpyZookaUpdater.exe --autoscanreminder" under that name skips the first
            // rule on exe and matches the second.
            foreach (var rule in Tasks.Where(t => t.Name == taskName && string.Equals(t.Exe, exeName, StringComparison.OrdinalIgnoreCase)))
            {
                // Every token must be in the rule's set and none may repeat; an empty token list
                // satisfies any rule. With the scan rule, "/startscan --idle" passes, "--idle
                // --idle" fails on the repeat, and "--uninstall" fails on membership.
                if (argTokens.All(rule.Tokens.Contains) && argTokens.Distinct().Count() == argTokens.Length)
                    return true;
            }

            // Reached when no rule for this name has both this exe and a set that covers all
            // tokens.
            why = "program or arguments not allowed for this task";
            return false;
        }

        /// <summary>
        /// Command, Arguments and WorkingDirectory keep the values of the last Exec element read,
        /// so they describe the task only when ExecCount is 1, which IsAllowedTaskXml requires
        /// before using them.
        /// </summary>
        public class TaskXmlShape
        {
            public int ExecCount;
            public int OtherActionCount;   //COM handlers, send-email, show-message - never legitimate here
            public string Command, Arguments, WorkingDirectory;
            public bool HasGroupPrincipal;
        }

        static readonly XNamespace TaskNs = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        ///<summary>What's in a task XML, for checking and for rebuilding.</summary>
        public static TaskXmlShape ReadTaskXml(string xml)
        {
            // Blank text, text that isn't XML, and a root other than Task all give null, which
            // IsAllowedTaskXml turns into a refusal.
            if (string.IsNullOrWhiteSpace(xml)) return null;
            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch (Exception) { return null; }

            var root = doc.Root;
            if (root == null || root.Name.LocalName != "Task") return null;
            // Child lookups use the root's own namespace, so definitions with and without the task
            // namespace are read the same way.
            XNamespace ns = root.Name.Namespace == XNamespace.None ? XNamespace.None : root.Name.Namespace;

            var shape = new TaskXmlShape();
            var actions = root.Element(ns + "Actions");
            if (actions != null)
            {
                foreach (var el in actions.Elements())
                {
                    // Exec is matched by local name alone; every other element under Actions
                    // counts as another action, whatever it is.
                    if (el.Name.LocalName == "Exec")
                    {
                        shape.ExecCount++;
                        // An absent element casts to null rather than throwing, so a missing
                        // Arguments or WorkingDirectory reads as null.
                        shape.Command = (string)el.Element(ns + "Command");
                        shape.Arguments = (string)el.Element(ns + "Arguments");
                        shape.WorkingDirectory = (string)el.Element(ns + "WorkingDirectory");
                    }
                    else shape.OtherActionCount++;
                }
            }

            // GroupId is searched anywhere in the document by local name, not only under a
            // principal.
            shape.HasGroupPrincipal = root.Descendants().Any(e => e.Name.LocalName == "GroupId");
            return shape;
        }

        ///<summary>Is this task definition the kind of thing we'd ever write?</summary>
        ///<remarks>One exec (so no cmd /c chaining), our own exe, the right tokens (so no "--uninstall" hidden in
        ///there), no COM or email or message actions, and no group principals.</remarks>
        public static bool IsAllowedTaskXml(string taskName, string xml, string installFolder, out string why)
        {
            var shape = ReadTaskXml(xml);
            if (shape == null) { why = "not a task definition"; return false; }
            // A definition with no Exec at all is refused here as well as one with two.
            if (shape.OtherActionCount > 0 || shape.ExecCount != 1) { why = "exactly one program action is allowed"; return false; }
            if (shape.HasGroupPrincipal) { why = "group principals are not allowed"; return false; }

            //An empty working folder is allowed, and the action is still checked to be in our folder.
            if (!string.IsNullOrEmpty(shape.WorkingDirectory))
            {
                // The comparison is textual after trimming quotes and trailing backslashes, with
                // no GetFullPath, so the working folder must spell the install folder the same way
                // apart from case.
                if (!string.Equals(shape.WorkingDirectory.Trim('"').TrimEnd('\\'), (installFolder ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                { why = "working folder not allowed"; return false; }
            }

            // The reason string comes straight from IsAllowedAction.
            return IsAllowedAction(taskName, shape.Command, shape.Arguments, installFolder, out why);
        }

        ///<summary>The HKLM values we manage ourselves. Value name -> whether this data is ours to hold.</summary>
        ///<remarks>Anything else is refused. Only the shape of the data is checked, not its content.</remarks>
        public static readonly IReadOnlyDictionary<string, Func<string, bool>> HklmValues = new Dictionary<string, Func<string, bool>>(StringComparer.OrdinalIgnoreCase)
        {
            { "InstallTime", v => !string.IsNullOrEmpty(v) && v.Length <= 19 && v.All(char.IsDigit) },
        };

        ///<summary>Is this one of our HKLM values, with data of the right shape?</summary>
        public static bool IsAllowedHklmValue(string name, string value, out string why)
        {
            Func<string, bool> check;
            // Names match without case. The only entry, InstallTime, accepts 1 to 19 digits:
            // "12345" passes, "12a" and "" fail.
            if (name == null || !HklmValues.TryGetValue(name, out check)) { why = "value not allowed"; return false; }
            if (!check(value)) { why = "bad data"; return false; }
            why = null;
            return true;
        }

        ///<summary>The license state values the service may record.</summary>
        public static readonly HashSet<string> LicenseStateValues = new HashSet<string>(StringComparer.Ordinal)
        {
            "LicenseSeatsFullSinceUtc", "LicenseSeatGraceSinceUtc",
        };

        ///<summary>The only start type our service may be set to.</summary>
        public static readonly HashSet<string> ServiceStates = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Automatic" };

        ///<summary>The only target an ACL may be written for.</summary>
        public static readonly HashSet<string> AclTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Update" };

        ///<summary>A license state value is a start time in ticks, which may only move earlier.</summary>
        public static bool IsAllowedLicenseState(string name, string value, long? storedTicks, DateTime nowUtc, out long? parsed, out string why)
        {
            parsed = null;

            if (name == null || !LicenseStateValues.Contains(name)) { why = "value not allowed"; return false; }
            // An empty value is accepted with parsed left null, meaning the stored value is to be
            // cleared.
            if (string.IsNullOrEmpty(value)) { why = null; return true; }   //clearing it is allowed

            long ticks;
            // Length and digit checks run before parsing; a 19-digit value above long.MaxValue
            // still fails in TryParse.
            if (value.Length > 19 || !value.All(char.IsDigit) || !long.TryParse(value, out ticks))
            { why = "bad data"; return false; }

            //No earlier than 2020-01-01, and no more than a day ahead of 'now'.
            if (ticks < new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks || ticks > nowUtc.AddDays(1).Ticks)
            { why = "date out of range"; return false; }

            //The window only ever starts earlier.
            if (storedTicks.HasValue && ticks > storedTicks.Value) { why = "can't move the start later"; return false; }

            // Reaching here means the ticks are in range and no later than any stored value: with
            // a stored T, any in-range value up to T passes and T+1 is refused.
            parsed = ticks;
            why = null;
            return true;
        }

        ///<summary>Is this a process that belongs to us, and not someone else's?</summary>
        public static bool IsAllowedCaller(string callerImagePath, string installFolder)
        {
            // Empty inputs are refused before path work, since GetFullPath would throw on them.
            if (string.IsNullOrEmpty(callerImagePath) || string.IsNullOrEmpty(installFolder)) return false;
            try
            {
                string full = Path.GetFullPath(callerImagePath);
                string dir = Path.GetDirectoryName(full)?.TrimEnd('\\');
                string name = Path.GetFileName(full);
                // The caller's folder must be exactly the install folder and its file one of the
                // two exes; any exception from a malformed path gives false.
                return string.Equals(dir, Path.GetFullPath(installFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    && (string.Equals(name, AppExe, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, UpdaterExe, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception) { return false; }
        }

        ///<summary>Are two task definitions the same, ignoring the start time (the only thing that legitimately differs)?</summary>
        public static bool SameExceptStart(string a, string b)
        {
            // A null on either side gives false, even when both are null.
            if (a == null || b == null) return false;
            // Every StartBoundary element with plain text content is replaced by an empty one in
            // both strings, then the strings compare ordinally, so any other difference,
            // whitespace included, makes them unequal.
            return StartBoundaryRx.Replace(a, "<StartBoundary/>") == StartBoundaryRx.Replace(b, "<StartBoundary/>");
        }

        /// <summary>
        /// Compiled once and shared; it matches only the exact tag spelling without attributes.
        /// </summary>
        static readonly Regex StartBoundaryRx = new Regex("<StartBoundary>[^<]*</StartBoundary>", RegexOptions.Compiled);
    }
}
