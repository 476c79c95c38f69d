/*
 * Decides whether a program's recorded folder and names are specific enough to act on when
 * removing leftovers. InstallDirOk normalizes paths through Norm and tests them with IsUnderOrSame
 * against drive roots, network paths, the Windows folder, the shared folders from SharedRoots (or
 * a caller's list) and other programs' directories. SpecificName, KeyNameMatches and
 * ExeNameMatches limit name-based matching, and NamedFoldersShallow finds folders by exact name in
 * a bounded breadth-first search. The only shared state is the replaceable SharedRoots delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Services.Uninstaller
{
    public static class LeftoverSafety
    {
        // Folders that many programs share; no install directory may be one
        // of them or contain one of them.
        public static Func<IEnumerable<string>> SharedRoots = DefaultSharedRoots;

        /// <summary>
        /// Compared whole and case-insensitively after trimming, so "Tools" is rejected but "Tools
        /// Pro" is not.
        /// </summary>
        private static readonly HashSet<string> GenericNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "application", "applications", "app", "apps", "bin", "program", "programs", "x64", "x86",
            "common", "common files", "data", "temp", "tmp", "cache", "caches", "update", "updates",
            "updater", "resources", "launcher", "client", "setup", "install", "installer", "files",
            "lib", "libs", "plugins", "tools", "current", "default", "user data", "users", "local",
            "roaming", "locallow", "microsoft", "windows", "google", "mozilla", "packages", "logs",
            "config", "settings"
        };

        /// <summary>
        /// Each lookup has its own try block so one failure does not drop the others, and add
        /// discards null or blank results. ProgramW6432 and CommonProgramW6432 supply the 64-bit
        /// Program Files paths, which a 32-bit process does not get from the special-folder
        /// lookups. The profile's parent is added so that no install directory may be that folder
        /// or one of its parents.
        /// </summary>
        private static IEnumerable<string> DefaultSharedRoots()
        {
            var roots = new List<string>();
            Action<string> add = p =>
            {
                if (!string.IsNullOrWhiteSpace(p)) roots.Add(p);
            };

            foreach (var folder in new[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonProgramFiles,
                Environment.SpecialFolder.CommonProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.Personal,
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.StartMenu,
                Environment.SpecialFolder.CommonStartMenu,
                Environment.SpecialFolder.Programs,
                Environment.SpecialFolder.CommonPrograms,
            })
            {
                try { add(Environment.GetFolderPath(folder)); }
                catch { }
            }

            add(Environment.GetEnvironmentVariable("ProgramW6432"));
            add(Environment.GetEnvironmentVariable("CommonProgramW6432"));

            try
            {
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                add(Path.GetDirectoryName(profile));
                add(Path.Combine(profile, "AppData", "LocalLow"));
                add(Path.Combine(profile, "AppData"));
                add(Path.Combine(profile, "Downloads"));
                add(Path.Combine(profile, "AppData", "Local", "Programs"));
            }
            catch { }

            return roots;
        }

        /// <summary>
        /// Trims spaces and then surrounding quotes, expands environment variables and returns an
        /// absolute path without a trailing backslash, so "C:\Foo\" becomes C:\Foo. A bare "C:"
        /// gets a backslash first, because GetFullPath would otherwise resolve it to that drive's
        /// current directory. Invalid input yields null.
        /// </summary>
        private static string Norm(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            try
            {
                var expanded = Environment.ExpandEnvironmentVariables(p.Trim().Trim('"'));
                if (expanded.Length == 2 && expanded[1] == ':') expanded += "\\";
                return Path.GetFullPath(expanded).TrimEnd('\\');
            }
            catch { return null; }
        }

        /// <summary>
        /// Both arguments must be normalized without a trailing backslash; the appended separator
        /// keeps C:\App from matching C:\Apple\x.
        /// </summary>
        private static bool IsUnderOrSame(string path, string folder)
        {
            return path.Equals(folder, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
        }

        // An install directory is usable only when it is a real, local folder
        // below a drive root, outside Windows, not a shared folder (nor a
        // parent of one) and not nested with another program's directory.
        public static bool InstallDirOk(string installDir, IEnumerable<string> otherProgramsDirs, IEnumerable<string> sharedRoots = null)
        {
            var dir = Norm(installDir);
            if (dir == null) return false;
            try
            {
                // Rejects a drive root: for C:\ the trimmed root "C:" is as long as the normalized
                // dir "C:", while C:\Foo is longer and passes.
                var root = Path.GetPathRoot(dir);
                if (string.IsNullOrEmpty(root) || dir.Length <= root.TrimEnd('\\').Length)
                    return false;
            }
            catch { return false; }

            if (dir.StartsWith(@"\\", StringComparison.Ordinal)) return false;

            var windows = Norm(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (windows != null && IsUnderOrSame(dir, windows)) return false;

            // A shared root rejects dir only when it is dir itself or lies inside it, so a folder
            // below Program Files still passes.
            var shared = (sharedRoots ?? SharedRoots()).Select(Norm).Where(x => x != null).ToList();
            foreach (var s in shared)
            {
                if (IsUnderOrSame(s, dir)) return false;
            }

            // Entries that are drive roots, unparseable, or a shared root or its parent are
            // ignored, so one bad entry cannot veto every program. The caller must leave this
            // program's own directory out, because an identical entry counts as nesting and
            // returns false.
            foreach (var other in (otherProgramsDirs ?? Enumerable.Empty<string>()).Select(Norm).Where(x => x != null))
            {
                bool ignored;
                try
                {
                    var root = Path.GetPathRoot(other);
                    ignored = string.IsNullOrEmpty(root)
                        || other.Length <= root.TrimEnd('\\').Length
                        || shared.Any(r => IsUnderOrSame(r, other));
                }
                catch { ignored = true; }

                if (!ignored && (IsUnderOrSame(other, dir) || IsUnderOrSame(dir, other)))
                    return false;
            }
            return true;
        }

        // A display name shorter than 4 characters or on the blocklist
        // may not be used to name-match or remove ANYTHING.
        public static bool SpecificName(string name)
        {
            if (String.IsNullOrWhiteSpace(name)) return false;
            var n = name.Trim();
            return n.Length >= 4 && !GenericNames.Contains(n);
        }

        // Exact, case-insensitive app-name keys.
        public static bool KeyNameMatches(string keyName, string appName)
        {
            return !string.IsNullOrWhiteSpace(keyName)
                && !string.IsNullOrWhiteSpace(appName)
                && String.Equals(keyName.Trim(), appName.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // Compares the file names only, case-insensitively.
        public static bool ExeNameMatches(string entryName, string exePath)
        {
            if (string.IsNullOrWhiteSpace(entryName) || string.IsNullOrWhiteSpace(exePath)) return false;
            // Splits only on backslashes, so a path ending in one has an empty last segment and
            // never matches. Example: "App.exe" matches "C:\Tools\app.EXE".
            var exe = exePath.Split('\\').LastOrDefault();
            return !string.IsNullOrEmpty(exe)
                && string.Equals(entryName.Split('\\').LastOrDefault(), exe, StringComparison.OrdinalIgnoreCase);
        }

        // Folders named exactly `name` at most `maxDepth` levels below `root`;
        // a matching folder is not descended into.
        public static List<string> NamedFoldersShallow(string root, string name, int maxDepth = 2, Func<string, IEnumerable<string>> subDirs = null)
        {
            // The default lister turns an unreadable directory into an empty sequence, so an
            // access error ends that branch and not the whole search.
            if (subDirs == null)
            {
                subDirs = d =>
                {
                    try { return Directory.EnumerateDirectories(d); }
                    catch { return Enumerable.Empty<string>(); }
                };
            }

            var found = new List<string>();
            var level = new List<string> { root };
            // Walks level by level, and with maxDepth 0 or less it examines nothing. Example: root
            // C:\X, name Foo and maxDepth 2 finds C:\X\Foo and C:\X\A\Foo but not C:\X\A\B\Foo.
            for (int depth = 1; depth <= maxDepth; depth++)
            {
                var next = new List<string>();
                foreach (var dir in level)
                {
                    foreach (var sub in subDirs(dir) ?? Enumerable.Empty<string>())
                    {
                        // A match is recorded but not queued for the next level, so folders inside
                        // it are never searched. The trailing backslash is trimmed so GetFileName
                        // does not return an empty name.
                        if (string.Equals(Path.GetFileName(sub.TrimEnd('\\')), name, StringComparison.OrdinalIgnoreCase))
                            found.Add(sub);
                        else
                            next.Add(sub);
                    }
                }
                level = next;
            }
            return found;
        }
    }
}
