/*
 * Builds, caches and queries the list of junk rules that the privileged side may act on.
 * BuildRules filters the rules file plus Windows' cache locations down to machine-wide rows and
 * normalises each folder, and Rules caches that list. Match and IsMachineItem test a requested
 * category, folder, filter and subfolder flag against it, and Measure and Clean then work only
 * from a confirmed Rule. The source rows, path resolution and Windows folder come from replaceable
 * delegates, and Reset drops the cache so changes show on the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Services.Definitions;
using Services.Infrastructure;
using Services.Models;
using Services.Settings;
using Services.Utils;

namespace Services.Admin
{
    /// <summary>
    /// The machine's own junk scan rules, confirmed.
    ///
    /// Only rows inside %WINDOWS_FOLDER%, %OS_TEMP_FOLDER% or a plain path under the Windows
    /// folder count as machine-wide. Each names a category, a folder, its filters and whether
    /// subfolders are included, and a request is honoured only when it matches one exactly.
    /// </summary>
    public static class MachineJunk
    {
        public sealed class Rule
        {
            public ErrorTypes Category;
            public string Folder;
            public string[] Patterns;
            public bool Subfolders;
            public bool LockedCheck;
        }

        public static Func<IEnumerable<FileScanRule>> SourceRules = () =>
        {
            // The rows are copied into a new list before the cache rules are appended; a failure
            // building the cache rules is swallowed, so the rules file rows are still returned on
            // their own.
            var list = new List<FileScanRule>(RulesEngine.Loaded().GetActiveFileRules());
            // Windows' own cache locations, which are not rows of the rules file.
            try
            {
                list.AddRange(Services.Utils.CacheLocations.WindowsRules(
                    new Services.Utils.CacheLocations.Roots
                    {
                        Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    }));
            }
            catch (Exception) { }
            return list;
        };

        /// <summary>The path variables that name machine-wide folders.</summary>
        private static readonly string[] MachineVars =
        {
            "%WINDOWS_FOLDER%",
            "%OS_TEMP_FOLDER%",
        };

        /// <summary>
        /// Resolves a rule's path variable to the folder it names for this process.
        /// </summary>
        public static Func<string, string> Resolve = p =>
            new CustomPathMappingTable(new LoggerNoLog()).getCustomPath(p);

        public static Func<string> WindowsFolder = () =>
            Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        /// <summary>Cached for ten minutes, because building it reads the rules.</summary>
        private static readonly object _cacheGate = new object();
        private static List<Rule> _cache;
        private static DateTime _cacheUtc;

        public static List<Rule> Rules()
        {
            lock (_cacheGate)
            {
                // The list is rebuilt when empty or older than ten minutes, and the lock keeps two
                // callers from building it at once. All callers share the returned list, so it
                // must not be modified.
                if (_cache == null || DateTime.UtcNow - _cacheUtc > TimeSpan.FromMinutes(10))
                {
                    _cache = BuildRules();
                    _cacheUtc = DateTime.UtcNow;
                }
                return _cache;
            }
        }

        public static void Reset()
        {
            lock (_cacheGate) _cache = null;
        }

        private static List<Rule> BuildRules()
        {
            var windows = Norm(WindowsFolder());
            var rules = new List<Rule>();
            foreach (var r in SourceRules() ?? Enumerable.Empty<FileScanRule>())
            {
                if (r == null || string.IsNullOrEmpty(r.Path) || string.IsNullOrEmpty(r.Extensions))
                    continue;
                // Variable rows other than MachineVars, such as per-user folders, never pass,
                // because the plain-path test below rejects any path containing %.
                var machine = MachineVars.Any(v =>
                    r.Path.StartsWith(v, StringComparison.OrdinalIgnoreCase));
                // A plain drive path inside C:\Windows is machine-wide by definition.
                var underWindows = !r.Path.Contains("%")
                    && windows != null && IsUnder(Norm(r.Path), windows);
                if (!machine && !underWindows)
                    continue;

                string folder;
                // Variable rows are resolved through Resolve before normalising; a resolver
                // exception or an empty result drops just that row.
                try { folder = Norm(machine ? Resolve(r.Path) : r.Path); }
                catch (Exception) { continue; }
                if (string.IsNullOrEmpty(folder))
                    continue;
                // Filters are split on '|' and trimmed, so "*.tmp| *.log |" gives *.tmp and *.log;
                // a row left with none is dropped.
                var patterns = r.Extensions.Split('|').Select(x => x.Trim())
                    .Where(x => x.Length > 0).ToArray();
                if (patterns.Length == 0)
                    continue;

                rules.Add(new Rule
                {
                    Category = r.Category,
                    Folder = folder,
                    Patterns = patterns,
                    Subfolders = r.AllowSubFoldersScan,
                    LockedCheck = r.DoLockedFilesCheck,
                });
            }
            return rules;
        }

        private static string Norm(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            // Full path with trailing backslashes removed, so C:\Windows\Temp\ and C:\Windows\Temp
            // compare equal; a path GetFullPath rejects gives null.
            try { return Path.GetFullPath(p.Trim()).TrimEnd('\\'); }
            catch (Exception) { return null; }
        }

        private static bool IsUnder(string path, string root)
        {
            // The separator appended to root keeps C:\WindowsOld from counting as under
            // C:\Windows.
            return path != null && root != null
                && (string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The rule a (category, folder, filter, subfolders) tuple names, or null. A caller
        /// that names a category is still held to the folder and the filter.
        ///
        /// A filter that holds a path separator, a drive colon or ".." is refused outright.
        /// </summary>
        public static Rule Match(string category, string folder, string pattern,
            bool subfolders, out string why)
        {
            why = null;
            ErrorTypes cat;
            // Enum.TryParse is case-sensitive here and also accepts a number, so IsDefined is
            // needed: a category of "999" parses but is rejected unless 999 is a defined value.
            if (string.IsNullOrEmpty(category) || !Enum.TryParse(category, false, out cat)
                || !Enum.IsDefined(typeof(ErrorTypes), cat))
            {
                why = "unknown category"; return null;
            }
            var f = Norm(folder);
            if (f == null) { why = "no folder"; return null; }
            if (string.IsNullOrEmpty(pattern)
                || pattern.IndexOfAny(new[] { '\\', '/', ':' }) >= 0
                || pattern.Contains(".."))
            {
                why = "bad pattern"; return null;
            }
            // Every field must match. The filter is compared as a whole string ignoring case, not
            // as a wildcard, so *.TMP matches a rule's *.tmp but a.tmp does not. A rule without
            // subfolders cannot be requested with them.
            var rule = Rules().FirstOrDefault(r =>
                r.Category == cat
                && string.Equals(r.Folder, f, StringComparison.OrdinalIgnoreCase)
                && r.Patterns.Contains(pattern, StringComparer.OrdinalIgnoreCase)
                && r.Subfolders == subfolders);
            if (rule == null)
            {
                // Naming what was checked.
                why = "not a machine-wide junk rule: " + category + " " + f + " "
                    + pattern + (subfolders ? " (+subfolders)" : "");
            }
            return rule;
        }

        /// <summary>
        /// Whether a scan item names one of the machine's own rules — a category, folder and
        /// pattern that <b>Match</b> confirms.
        /// </summary>
        public static bool IsMachineItem(FileErrorItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.FolderName)
                || string.IsNullOrEmpty(item.FileName))
                return false;
            string why;
            // An ErrorId with no defined name turns into its digits, which Match then rejects as
            // an unknown category.
            return Match(((ErrorTypes)item.ErrorId).ToString(),
                item.FolderName, item.FileName, item.IncludeSubFolders, out why) != null;
        }

        /// <returns>(files, bytes) the rule would delete — measured, not deleted.</returns>
        public static Tuple<uint, long> Measure(Rule r, string pattern, CancellationToken ct)
        {
            if (!Directory.Exists(r.Folder))
                return Tuple.Create(0u, 0L);
            // folderSize starts at zero and the scanner adds to it, so the byte total read
            // afterwards covers only this call.
            var scanner = new GenericFileScanUtils(new LoggerNoLog()) { folderSize = 0 };
            var files = scanner.DeleteAllFilesFromFolder(r.Folder, pattern,
                r.Subfolders, true, r.LockedCheck, ct, JunkSafety.MinAgeFor(r.Category));
            return Tuple.Create(files, scanner.folderSize);
        }

        /// <summary>Deletes what the rule would, and returns the count plus the paths that
        /// could not be deleted.</summary>
        public static Tuple<uint, List<string>> Clean(Rule r, string pattern,
            ShredType shred, CancellationToken ct)
        {
            if (!Directory.Exists(r.Folder))
                return Tuple.Create(0u, new List<string>());
            var settings = new ApplicationSettings(new LoggerNoLog()) { FileDeleteOption = shred };
            var fixer = new FileErrorRepairUtils(new LoggerNoLog(), settings, null);
            // Folder, category and subfolder flag come from the confirmed rule rather than from
            // the request; only the pattern comes from the caller, so it should be the one Match
            // accepted for this rule.
            var item = new FileErrorItem
            {
                ErrorId = (int)r.Category,
                FolderName = r.Folder,
                FileName = pattern,
                IncludeSubFolders = r.Subfolders,
            };
            var files = fixer.DeleteFilesFromFileErrorItem(item, ct);
            // Locked files recorded on the item become the list of paths left behind; if none are
            // recorded, the list is empty.
            return Tuple.Create(files, (item.LockedFiles ?? new List<FileInfo>())
                .Select(f => f.FullName).ToList());
        }

        /// <summary>
        /// The ShredType, whitelisted: only Simple, OnePass, Standard and Medium are
        /// reachable through the pipe.
        /// </summary>
        public static bool IsAllowedShred(string s, out ShredType t)
        {
            // t is set before parsing so it has a value even when the text is not a number; when
            // the mapped type is outside the four, t still holds it and only the false return
            // refuses it.
            t = ShredType.Simple;
            int v;
            if (!int.TryParse(s, out v)) return false;
            t = ShredTypes.FromSaved(v);
            return t == ShredType.Simple || t == ShredType.OnePass
                || t == ShredType.Standard || t == ShredType.Medium;
        }
    }
}
