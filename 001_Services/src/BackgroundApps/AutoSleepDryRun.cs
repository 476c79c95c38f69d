/*
 * Appends one JSON line per Auto decision to a shared log file, using Newtonsoft.Json. Repeated
 * skips are deduplicated in memory, and only for the life of the process. The file is trimmed
 * before each append once it is too large. Every failure is swallowed, so logging can never break
 * the pass that calls it.
 */
using System;
using System.IO;
using System.Linq;

namespace Services.BackgroundApps
{
    /// <summary>
    /// The night's log: one JSON line per decision on a candidate.
    ///
    /// A skip is written once per candidate, kind and reason per day, so the same refusal
    /// does not fill the log. The file is halved when it grows past MaxBytes.
    /// </summary>
    public static class AutoSleepDryRun
    {
        public const long MaxBytes = 5L * 1024 * 1024;

        /// <summary>The folder the log and the marker live in, under the all-users data folder.</summary>
        public static string Folder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SpyZooka");
        public static string LogFile { get { return Path.Combine(Folder, "logs", "autosleep-dryrun.log"); } }

        /// <summary>The marker file that turns the dry run on.</summary>
        public static string MarkerFile { get { return Path.Combine(Folder, "autosleep-dryrun"); } }

        /// <summary>True on a test build.</summary>
        public static Func<bool> IsTestBuild = () => {
            // An error in the test-build check counts as not a test build.
            try { return Services.AppUpdate.DefinitionKeys.IsTestBuild(); }
            catch (Exception) { return false; } };

        /// <summary>On for a test build or when the marker file is there.</summary>
        public static bool IsOn
        {
            get { try { return IsTestBuild() || File.Exists(MarkerFile); } catch (Exception) { return false; } }
        }

        /// <summary>When each skip line was last written, by candidate, kind and reason.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, DateTime> _skipLogged
            = new System.Collections.Generic.Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public static void Write(BackgroundApp a, string kind, string reason, DateTime nowUtc)
        {
            try
            {
                var skipKey = (a?.ExePath ?? a?.Name ?? "") + "|" + kind + "|" + reason;
                // Locked because callers may write from several threads. Only this check is
                // locked, not the file write.
                lock (_skipLogged)
                {
                    // Deduplication is by UTC calendar date: a skip logged at 23:50 UTC is written
                    // again at 00:10 UTC. Other kinds are written every time.
                    if (kind == "skip" && _skipLogged.TryGetValue(skipKey, out var last) && last.Date == nowUtc.Date)
                        return;
                    if (kind == "skip")
                        _skipLogged[skipKey] = nowUtc;
                }

                var line = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    t = nowUtc.ToString("o"),
                    kind, reason,
                    name = a?.Name, exe = a?.ExePath,
                    cpu = a == null ? 0 : Math.Round((double)a.CpuPercent, 2),
                    window = a?.HasWindow ?? false, memMB = a?.MemoryMB ?? 0L,
                    pids = a?.Pids?.Count ?? 0
                });
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                var fi = new FileInfo(LogFile);
                // The size is checked before appending, so the file can pass MaxBytes by one line.
                // Trimming keeps the later half of the lines: from 1001 lines, 500 are dropped and
                // 501 kept.
                if (fi.Exists && fi.Length > MaxBytes)
                {
                    var all = File.ReadAllLines(LogFile);
                    File.WriteAllLines(LogFile, all.Skip(all.Length / 2));
                }
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
