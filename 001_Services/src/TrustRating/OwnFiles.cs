/*
 * Decides whether a path is one of the product's own executables: the file name must be on the
 * fixed list and its parent directory must equal a known install directory once both are
 * normalised. InstallDirs supplies those directories; by default they are read once from the
 * registry and the entry assembly's location, then cached. Rating gives matching files a fixed
 * Safe result with the product's publisher name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Services.TrustRating
{
    /// <summary>
    /// The product's own executables — recognised by file name and install directory.
    ///
    /// <para>Resolution is by exact case-insensitive directory match, never suffix matching:
    /// a binary merely *named* like one of ours elsewhere gets no such pass.</para>
    /// </summary>
    public static class OwnFiles
    {
        /// <summary>Publisher name given to the product's own files.</summary>
        public const string Publisher = "DraleRel";

        /// <summary>File names of the product's own executables.</summary>
        public static readonly string[] Names =
        {
            "DraleRel.exe", "DraleRelUpdater.exe", "DraleRelUninstaller.exe",
            "DraleRelUsage.exe", "DraleRelService.exe", "DraleRelBugReport.exe",
            "uninstall.exe",
        };

        /// <summary>Install directories, read once and then reused.</summary>
        private static System.Collections.Generic.List<string> _dirs;

        /// <summary>Returns the cached install directories, reading them on first use.</summary>
        private static System.Collections.Generic.IEnumerable<string> CachedInstallDirs()
        {
            // Built on first use and kept for the life of the process, so later registry changes
            // are not seen.
            return _dirs ?? (_dirs = DefaultInstallDirs());
        }

        /// <summary>
        /// Where the product is installed. Replaceable, so a caller can say what "ours" means;
        /// by default the registry's install path plus the running executable's own directory.
        /// </summary>
        public static Func<IEnumerable<string>> InstallDirs { get; set; } = CachedInstallDirs;

        /// <summary>Is this path one of ours? Exact case-insensitive directory match only — never suffix.</summary>
        public static bool IsOurs(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                // Any failure, null result or exception, ends in false; nothing is ever thrown to
                // the caller.
                var full = Normal(path);
                if (full == null) return false;

                var name = Path.GetFileName(full);
                // The name check comes first, so most paths are rejected without touching the
                // install directories.
                if (!Names.Contains(name, StringComparer.OrdinalIgnoreCase)) return false;

                // Both sides are normalised the same way, so "%ProgramFiles%\X\" and "C:\Program
                // Files\X" compare equal.
                var parent = Normal(Path.GetDirectoryName(full));
                if (parent == null) return false;

                // Only the immediate parent is compared, so a listed name in a subfolder of an
                // install directory does not match.
                foreach (var dir in InstallDirs?.Invoke() ?? Enumerable.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(dir)) continue;
                    if (string.Equals(Normal(dir), parent, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>The rating given to the product's own files.</summary>
        public static TrustResult Rating()
        {
            return new TrustResult { Level = TrustLevel.Safe, Publisher = Publisher };
        }

        private static string Normal(string p)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(p)) return null;
                // Strips quotes, expands variables, resolves relative and ".." segments, then
                // drops trailing backslashes.
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(p.Trim().Trim('"'))).TrimEnd('\\');
            }
            catch { return null; }
        }

        private static List<string> DefaultInstallDirs()
        {
            var dirs = new List<string>();

            // Install directory recorded in the registry (32- and 64-bit views).
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var k = b.OpenSubKey(@"SOFTWARE\DraleRel"))
                    {
                        var v = k?.GetValue("Path") as string;
                        if (!string.IsNullOrWhiteSpace(v)) dirs.Add(v.Trim().Trim('"'));
                    }
                }
                catch { }
            }

            // And where this binary itself lives, if it is one of ours.
            try
            {
                var self = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                // The entry assembly's directory counts only when its own file name is on the
                // list.
                if (!string.IsNullOrEmpty(self) && Names.Contains(Path.GetFileName(self), StringComparer.OrdinalIgnoreCase))
                    dirs.Add(Path.GetDirectoryName(self));
            }
            catch { }

            // Duplicates from the two registry views and the entry location collapse to one entry.
            return dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
