/*
 * Keeps the list of engine folders excluded from scanning and answers whether a path falls under
 * one. BuildDefault gathers roots from special folders and environment variables. Build turns them
 * into normalised, de-duplicated folder expressions, computed lazily once. SetExtraForTests swaps
 * in the defaults plus extras. IsExcluded normalises a path and compares it against each
 * expression, and Without filters a sequence of scan roots with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.Utils
{
    /// <summary>
    /// Places the anti-virus engine owns: every write there is the engine's own housekeeping (its logs
    /// and scan databases), so they're left out of scanning and cleaning.
    ///
    /// The folders come from the environment rather than fixed drive letters, plus whatever a test
    /// adds at runtime.
    /// </summary>
    public static class ScanExclusions
    {
        /// <summary>Derived at most once per process.</summary>
        private static readonly Lazy<string[]> _default = new Lazy<string[]>(BuildDefault);

        /// <summary>The derived defaults plus test additions; null until a test sets it, so the
        /// default read pays no concatenation.</summary>
        private static volatile string[] _forTests;

        /// <summary>The exclusion set: the derived defaults plus any test additions. Read-only &
        /// thread-safe; the defaults are never mutated, so no lock is needed.</summary>
        public static IReadOnlyList<string> Folders
        {
            // The whole array is swapped at once, so a reader sees either the defaults or one
            // complete extended array.
            get { return _forTests ?? _default.Value; }
        }

        /// <summary>TESTS (and anything else that needs extra exclusions at runtime). Null = the derived defaults.</summary>
        public static void SetExtraForTests(IEnumerable<string> folders)
        {
            // Extras are normalised and appended after the defaults, without the length filter or
            // de-duplication Build applies. An empty list yields a copy of the defaults.
            var normalized = folders == null
                ? null
                : _default.Value.Concat(folders.Select(Normalize)).ToArray();
            _forTests = normalized;
        }

        /// <summary>
        /// The derived defaults, from the environment: ProgramData, the program-files folders and
        /// the Windows folder, on whichever drive they happen to live.
        /// Exposed for tests; production reads <see cref="Folders"/>.
        /// </summary>
        public static string[] BuildDefault()
        {
            // Each root prefers the special-folder path and falls back to its environment
            // variable. ProgramW6432 has no special folder here, so only the variable is read.
            var programData = Folder(Environment.SpecialFolder.CommonApplicationData, "ProgramData");
            var programFiles = new[] {
                Folder(Environment.SpecialFolder.ProgramFiles, "ProgramFiles"),
                Folder(Environment.SpecialFolder.ProgramFilesX86, "ProgramFiles(x86)"),
                Env("ProgramW6432")};
            var windows = Folder(Environment.SpecialFolder.Windows, "SystemRoot");
            return Build(programData, programFiles, windows);
        }

        /// <summary>Pure: the folder expressions for the given roots. A null or empty root contributes nothing.</summary>
        public static string[] Build(string programData, IEnumerable<string> programFiles, string windows)
        {
            var found = new List<string>();
            void add(string root, string rel) { if (!string.IsNullOrWhiteSpace(root)) found.Add(System.IO.Path.Combine(root, rel)); }

            // With a ProgramData root of C:\ProgramData, this yields
            // C:\ProgramData\Microsoft\Windows Defender*, which IsExcluded treats as a prefix.
            add(programData, @"Microsoft\Windows Defender*");
            add(programData, @"Microsoft\Microsoft Antimalware");
            add(programData, @"Microsoft\Windows Security Health");
            // Blank program-files roots are skipped. Roots naming the same folder produce
            // identical entries, and the final Distinct collapses them.
            foreach (var pf in (programFiles ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                add(pf, "Windows Defender*");
                add(pf, "Microsoft Security Client");
            }
            add(windows, @"System32\drivers\wd");

            // Normalised and de-duplicated; anything too short to be a directory (a lone drive, an empty
            // string) is dropped so it can never exclude a whole volume.
            return found.Select(Normalize).Where(p => p.Length > 3).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// True when <paramref name="path"/> sits under one of the named folders (or equals one).
        /// A trailing * matches by prefix, so "Microsoft\Windows Defender*" covers both the current
        /// install and any sibling folder whose name starts the same way.
        /// </summary>
        public static bool IsExcluded(string path)
        {
            return IsExcluded(path, Folders);
        }

        public static bool IsExcluded(string path, IEnumerable<string> folders)
        {
            // Only the path is normalised; entries are compared as given, so entries passed to
            // this overload must already be in Normalize's form.
            if (string.IsNullOrWhiteSpace(path) || folders == null) return false;
            try
            {
                var p = Normalize(path);
                foreach (var f in folders)
                {
                    if (string.IsNullOrEmpty(f)) continue;
                    // A plain entry needs a whole-segment match: C:\Windows\System32\drivers\wd
                    // excludes itself and ...\wd\x. The appended separator keeps ...\wdx out.
                    if (f.EndsWith("*"))
                    {
                        var prefix = f.Substring(0, f.Length - 1);
                        if (p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    else if (p.Equals(f, StringComparison.OrdinalIgnoreCase) ||
                             p.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch (Exception) { }
            // Also reached when normalising or comparing throws, so a path that can't be processed
            // is scanned rather than skipped.
            return false;
        }

        /// <summary>Filters a list of scan roots (what a scanner is about to enqueue) by the exclusion folders.</summary>
        public static IEnumerable<string> Without(IEnumerable<string> paths)
        {
            // The filter is deferred: each path is tested when the result is enumerated, against
            // Folders as they are at that moment. A null input gives an empty sequence.
            return (paths ?? Enumerable.Empty<string>()).Where(p => !IsExcluded(p));
        }

        private static string Normalize(string path)
        {
            var p = path.Trim().Replace('/', '\\');
            // Verbatim long-path and UNC prefixes (\\?\C:\..., \\?\UNC\server\share\...) reduce to
            // their drive (or server) forms; a doubled separator collapses too, so the same folder
            // always needs the same expression. A trailing separator is dropped except on a drive root.
            const string unc = @"\\?\UNC\";
            const string plain = @"\\?\";
            if (p.StartsWith(unc, StringComparison.OrdinalIgnoreCase)) p = @"\\" + p.Substring(unc.Length);
            else if (p.StartsWith(plain)) p = p.Substring(plain.Length);
            while (p.IndexOf(@"\\", 1, StringComparison.Ordinal) >= 0) p = p.Substring(0, 1) + p.Substring(1).Replace(@"\\", @"\");
            // The collapse loop searches from index 1, so a UNC path keeps its leading \\ while
            // later doubled separators merge. E.g. \\?\C:\ProgramData\\Microsoft\ becomes
            // C:\ProgramData\Microsoft, and C:\ keeps its separator because it is only three
            // characters long.
            if (p.EndsWith("\\") && p.Length > 3) p = p.TrimEnd('\\');
            return p;
        }

        private static string Folder(Environment.SpecialFolder f, string envName)
        {
            // GetFolderPath returns an empty string for a folder this system doesn't have, which
            // also triggers the environment fallback.
            try { var p = Environment.GetFolderPath(f); if (!string.IsNullOrEmpty(p)) return p; } catch (Exception) { }
            return Env(envName);
        }

        private static string Env(string name)
        {
            try { return Environment.GetEnvironmentVariable(name); } catch (Exception) { return null; }
        }
    }
}
