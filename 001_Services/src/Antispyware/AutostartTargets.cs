/*
 * Collects the files that autostart mechanisms will run. Get reads the Run, RunOnce and policy Run
 * keys in both hives and both registry views. It also reads the user and common Startup folders
 * and, optionally, every running process. Each command or path goes through one add step into a
 * case-insensitive set. PersistenceFiles does the same for items from the persistence scanner.
 * Both use LaunchFiles, which asks TargetResolver for launch targets and keeps rooted paths with a
 * known launch extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Persistence;
using Services.TrustRating;

namespace Services.Antispyware
{
    /// <summary>
    ///     Files some autostart entry points at right now: every file a Run-key value
    ///     launches, every target in the Startup folders, and the image file behind every
    ///     running process.
    /// </summary>
    public static class AutostartTargets
    {
        /// <summary>
        /// This narrower set applies only to the path taken directly from an entry; LaunchFiles
        /// uses the wider list further down.
        /// </summary>
        private static readonly string[] Extensions = new[] { ".exe", ".dll", ".scr", ".com" };
        public static List<string> Get(bool includeRunning = true)
        {
            // The set ignores case, so a file reached through several entries is listed once.
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = candidate =>
            {
                try
                {
                    // A blank candidate returns from the whole step, so LaunchFiles is not asked
                    // either.
                    if (string.IsNullOrWhiteSpace(candidate))
                    {
                        return;
                    }
                    // The extracted path may hold environment variables. A null extraction becomes
                    // empty and fails the rooted test.
                    string p = Environment.ExpandEnvironmentVariables(TrustRatingService.ExtractFilePath(candidate) ?? "");
                    if (Path.IsPathRooted(p) && Extensions.Contains(Path.GetExtension(p).ToLowerInvariant()) && File.Exists(p))
                    {
                        // Only existing files pass, and they are stored as full paths.
                        files.Add(Path.GetFullPath(p));
                    }
                }
                catch (Exception)
                {
                }
                // Whatever the command launches counts too, such as a script run by an interpreter.
                foreach (string t in LaunchFiles(candidate))
                {
                    files.Add(t);
                }
            };
            // Both views are read, which covers the 64-bit and 32-bit Run keys on a 64-bit system;
            // duplicates collapse in the set.
            RegistryHive[] hives = { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            RegistryView[] views = { RegistryView.Registry64, RegistryView.Registry32 };
            string[] subKeys = {
                @"Software\Microsoft\Windows\CurrentVersion\Run",
                @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
                @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run"
            };
            foreach (RegistryHive hive in hives)
            {
                foreach (RegistryView view in views)
                {
                    foreach (string sub in subKeys)
                    {
                        try
                        {
                            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                            using (RegistryKey key = baseKey.OpenSubKey(sub))
                            {
                                // A missing key is skipped without error.
                                if (key == null)
                                {
                                    continue;
                                }
                                foreach (string name in key.GetValueNames())
                                {
                                    // Non-string values become null and are dropped by the blank
                                    // check.
                                    add(key.GetValue(name) as string);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            foreach (string dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) })
            {
                try
                {
                    if (!Directory.Exists(dir))
                    {
                        continue;
                    }
                    // Only files directly in the folder are read, not subfolders.
                    foreach (string entry in Directory.GetFiles(dir))
                    {
                        if (entry.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                        {
                            // A shortcut is replaced by its target path. An unreadable shortcut
                            // gives null and is dropped.
                            add(ShortcutTarget(entry));
                        }
                        else
                        {
                            add(entry);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            if (includeRunning)
            {
                foreach (System.Diagnostics.Process proc in System.Diagnostics.Process.GetProcesses())
                {
                    // Every Process object is disposed, including ones skipped or failing.
                    using (proc)
                    {
                        try
                        {
                            // Ids 4 and below are skipped.
                            if (proc.Id <= 4)
                            {
                                continue;
                            }
                            string p = ProcessMonitorService.GetProcessPath(proc.Id);
                            if (!string.IsNullOrEmpty(p))
                            {
                                add(p);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return files.ToList();
        }
        /// <summary>
        ///     The files every persistence entry points at: the entry's own file path when it
        ///     is rooted and exists, plus whatever its command launches.
        /// </summary>
        public static List<string> PersistenceFiles(ResolveEnv env = null)
        {
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With a ResolveEnv, existence is checked through it instead of the disk. An error
            // counts as absent.
            Func<string, bool> exists = p => { try { return env != null ? env.FileExists(p) : File.Exists(p); } catch (Exception) { return false; } };
            IEnumerable<PersistenceItem> items;
            // A failing scan yields an empty list instead of an exception.
            try { items = PersistenceItems() ?? Enumerable.Empty<PersistenceItem>(); }
            catch (Exception) { return new List<string>(); }
            foreach (PersistenceItem p in items)
            {
                if (p == null)
                {
                    continue;
                }
                try
                {
                    // The file path may be quoted or hold environment variables.
                    string fp = string.IsNullOrWhiteSpace(p.FilePath) ? null : Environment.ExpandEnvironmentVariables(p.FilePath.Trim().Trim('"'));
                    // Unlike Get, the path is kept as expanded rather than made full, and no
                    // extension filter applies.
                    if (fp != null && Path.IsPathRooted(fp) && exists(fp))
                    {
                        files.Add(fp);
                    }
                }
                catch (Exception)
                {
                }
                // This runs even when the file path was rejected, since the command may name other
                // files.
                foreach (string tgt in LaunchFiles(p.Command, env))
                {
                    files.Add(tgt);
                }
            }
            return files.ToList();
        }
        // Executable, library, control panel and script extensions a command can launch.
        private static readonly string[] LaunchExtensions = new[] { ".exe", ".dll", ".scr", ".com", ".ocx", ".cpl", ".js", ".jse", ".vbs", ".vbe", ".wsf", ".hta", ".ps1", ".bat", ".cmd" };
        /// <summary>
        /// An assignable source of persistence items; by default it runs a fresh scan on each call.
        /// </summary>
        public static Func<IEnumerable<PersistenceItem>> PersistenceItems = () => new PersistenceScanner().Scan();
        /// <summary>
        ///     Files a command runs: an absolute path for each known launch extension, found
        ///     by the resolver.
        /// </summary>
        public static IEnumerable<string> LaunchFiles(string commandLine, ResolveEnv env = null)
        {
            var roots = new List<string>();
            try
            {
                foreach (string root in TargetResolver.LaunchTargets(commandLine, env))
                {
                    // Only rooted paths with a launch extension are kept from what the resolver
                    // returns.
                    if (Path.IsPathRooted(root) && LaunchExtensions.Contains(Path.GetExtension(root).ToLowerInvariant()))
                    {
                        roots.Add(root);
                    }
                }
            }
            catch (Exception)
            {
            }
            // If the resolver throws partway, the targets gathered so far are still returned.
            return roots;
        }
        /// <summary>
        /// Exposes the shortcut lookup to callers outside this class.
        /// </summary>
        public static string ShortcutTargetPublic(string lnk) { return ShortcutTarget(lnk); }
        private static string ShortcutTarget(string lnk)
        {
            try
            {
                // Late-bound COM through the shell ProgID. If the ProgID is not registered,
                // CreateInstance throws and null is returned.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                try
                {
                    return shell.CreateShortcut(lnk).TargetPath as string;
                }
                finally
                {
                    // Releases the COM object even when reading the shortcut throws.
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
