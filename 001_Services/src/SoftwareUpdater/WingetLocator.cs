/*
 * Finds a winget.exe to run, and accepts only a file that sits directly inside a
 * DesktopAppInstaller package folder under Program Files\WindowsApps. Locate gathers candidates
 * from a listing of that folder and from package roots recorded in the current user's registry. It
 * keeps the ones IsTrustedPath accepts and picks the highest version parsed from the folder name.
 * Only if none qualify does it read the target of the per-user WindowsApps alias and apply the
 * same check. Every file-system and registry access goes through a settable delegate, so each one
 * can be replaced on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Services.SoftwareUpdater {
    public sealed class WingetLocator {
        public const string PackageName = "Microsoft.DesktopAppInstaller";
        public const string PublisherId = "8wekyb3d8bbwe";

        /// <summary>
        /// This drives WindowsAppsRoot and so every trust decision; when it is null or empty,
        /// IsTrustedPath rejects every path.
        /// </summary>
        public string ProgramFiles { get; set; } = DefaultProgramFiles();
        public string LocalAppData { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public string WindowsAppsRoot { get { return Path.Combine(ProgramFiles ?? "", "WindowsApps"); } }

        public Func<string, string, string[]> ListDirectories { get; set; } = (dir, pattern) => Directory.GetDirectories(dir, pattern);
        public Func<IEnumerable<string>> RepositoryRoots { get; set; } = ReadRepositoryRoots;
        public Func<string, bool> FileExists { get; set; } = File.Exists;
        public Func<string, bool> IsReparsePoint { get; set; } = p => { try { return (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0; } catch (Exception) { return false; } };
        public Func<string, string> ReadAliasTarget { get; set; } = AppExecLink.ReadTarget;

        public string Locate() {
            var candidates = new List<string>();

            // Each source has its own try, so a failing folder listing still leaves the registry
            // candidates, and the reverse.
            try { candidates.AddRange((ListDirectories(WindowsAppsRoot, "Microsoft.DesktopAppInstaller_*") ?? new string[0]).Select(d => Path.Combine(d, "winget.exe"))); } catch (Exception) { }
            try { candidates.AddRange((RepositoryRoots() ?? Enumerable.Empty<string>()).Where(r => !string.IsNullOrEmpty(r)).Select(r => Path.Combine(r, "winget.exe"))); } catch (Exception) { }

            // Filtering comes before ordering, so an untrusted path with a higher version can
            // never win; a path found by both sources is simply tried twice.
            var best = candidates
                .Where(IsTrustedPath)
                .OrderByDescending(VersionOf)
                .FirstOrDefault();
            if (best != null) return best;

            try {
                // In the fallback, the alias counts only when it is a reparse point, and only its
                // resolved target, never the alias itself, can be returned.
                var alias = Path.Combine(LocalAppData ?? "", "Microsoft", "WindowsApps", "winget.exe");
                if (FileExists(alias) && IsReparsePoint(alias)) {
                    var target = ReadAliasTarget(alias);
                    if (target != null && IsTrustedPath(target)) return Path.GetFullPath(target);
                }
            } catch (Exception) { }

            return null;
        }

        public bool IsTrustedPath(string path) {
            try {
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(ProgramFiles)) return false;
                // These cheap text checks run before any normalization and refuse parent-directory
                // segments and UNC paths outright.
                if (path.IndexOf("..", StringComparison.Ordinal) >= 0 || path.StartsWith(@"\\", StringComparison.Ordinal)) return false;

                var full = Path.GetFullPath(path);
                // Trimming and then appending exactly one backslash makes the prefix test exact,
                // so a sibling folder such as WindowsApps2 cannot pass.
                var root = Path.GetFullPath(WindowsAppsRoot).TrimEnd('\\') + @"\";
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;

                // For example,
                // <root>Microsoft.DesktopAppInstaller_1.2_x64__<PublisherId>\winget.exe splits
                // into exactly two parts: the package folder and the file name.
                var relative = full.Substring(root.Length).Split('\\');
                if (relative.Length != 2) return false;                       // direct child only, no nesting
                if (!PackageFolder.IsMatch(relative[0])) return false;
                if (!string.Equals(relative[1], "winget.exe", StringComparison.OrdinalIgnoreCase)) return false;

                if (!FileExists(full)) return false;
                // A reparse point at the final path is refused, so the accepted file must be an
                // ordinary file that is really in that place.
                if (IsReparsePoint(full)) return false;

                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// The pattern allows a version of one to four numeric parts, an architecture from the
        /// fixed set, a double underscore and then the publisher id, and it is anchored at both
        /// ends.
        /// </summary>
        static readonly Regex PackageFolder = new Regex(
            @"^Microsoft\.DesktopAppInstaller_(?<ver>\d+(\.\d+){0,3})_(?<arch>x64|x86|arm64|arm|neutral)__8wekyb3d8bbwe$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        static Version VersionOf(string path) {
            try {
                // The version is read from the parent folder's name; a path whose folder does not
                // match ranks as 0.0.
                var match = PackageFolder.Match(Path.GetFileName(Path.GetDirectoryName(path)) ?? "");
                var v = match.Success ? match.Groups["ver"].Value : "0";
                // Version.TryParse needs at least two parts, so a one-part version such as 5
                // becomes 5.0 before parsing.
                if (!v.Contains(".")) v += ".0";
                Version parsed;
                return Version.TryParse(v, out parsed) ? parsed : new Version(0, 0);
            } catch (Exception) { return new Version(0, 0); }
        }

        static string DefaultProgramFiles() {
            // 32-bit host must still see the real 64-bit Program Files.
            string v = Environment.GetEnvironmentVariable("ProgramW6432");
            // When ProgramW6432 is absent, this falls back to the process's own Program Files
            // folder.
            if (string.IsNullOrEmpty(v)) v = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return v;
        }

        static IEnumerable<string> ReadRepositoryRoots() {
            var roots = new List<string>();
            try {
                // Each matching subkey's PackageRootFolder becomes a candidate directory; if the
                // registry fails partway, the roots collected so far are still returned.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages")) {
                    if (key == null) return roots;
                    foreach (var name in key.GetSubKeyNames()) {
                        if (name.StartsWith("Microsoft.DesktopAppInstaller_", StringComparison.OrdinalIgnoreCase)) {
                            using (var sub = key.OpenSubKey(name)) {
                                var r = sub?.GetValue("PackageRootFolder") as string;
                                if (!string.IsNullOrEmpty(r)) roots.Add(r);
                            }
                        }
                    }
                }
            } catch (Exception) { }
            return roots;
        }
    }
}
