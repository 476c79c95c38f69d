/*
 * Gathers every last-run source once per Load and answers per-row questions from that snapshot.
 * Load fills the running set, usage log, prefetch index and UserAssist map, each in its own try,
 * so a failing source stays at the empty default the constructor set. For, ForAny and ForFolder
 * merge the newest time per source for one path, several alias paths or an install folder. Decide
 * then hands the merged inputs and the shared Now to LastUsedRules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Services.Usage
{
    // Loads the evidence sources once and turns paths into inputs. One
    // load serves every row; the view just asks.
    public class LastUsedSources
    {
        public HashSet<string> Running { get; set; }     // normalized exe paths running now
        public UsageLogData Log { get; set; }
        public PrefetchIndex Prefetch { get; set; }
        public Dictionary<string, DateTime> UserAssist { get; set; } // path → last run, local
        /// <summary>
        /// Captured once at construction, so every row's 60-day window and verdict use the same
        /// clock.
        /// </summary>
        public DateTime Now { get; set; }

        public LastUsedSources()
        {
            Running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Log = new UsageLogData();
            Prefetch = new PrefetchIndex();
            UserAssist = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            Now = DateTime.Now;
        }

        public static LastUsedSources Load()
        {
            var s = new LastUsedSources();
            try { s.Running = RunningPaths(); } catch { }
            try { s.Log = UsageLog.Load(null); } catch { }
            try { s.Prefetch = PrefetchReader.Read(); } catch { }
            // The same decoded snapshot the Bloatware tab works from.
            try { s.UserAssist = Bloatware.BloatwareService.ReadUserAssist(); } catch { }
            return s;
        }

        public static HashSet<string> RunningPaths()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each Process is disposed after use, and a process whose path cannot be read is left
            // out, so the set holds only paths that resolved and normalized to non-null.
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        if (p.Id <= 4) continue; // Idle/System not talked to
                        var path = LastUsedRules.NormalizePath(Services.TrustRating.ProcessMonitorService.GetProcessPath(p.Id));
                        if (path != null) set.Add(path);
                    }
                    catch { }
                }
            }
            return set;
        }

        public LastUsedInputs For(string exePath, bool startsWithWindows, bool runningCounts = true)
        {
            return ForAny(new[] { exePath }, startsWithWindows, runningCounts);
        }

        // Folder rows: "last ran" is the newest run by anything directly in
        // the folder or one level below it. Any member running is activity,
        // but ALL must be silent to call the folder unused.
        public LastUsedInputs ForFolder(string installDir, bool startsWithWindows)
        {
            var dir = LastUsedRules.NormalizePath(installDir);
            var x = BaseInputs(startsWithWindows);
            if (dir == null || dir.Length <= 3) return x; // unknown/drive root: say less, not more
            var prefix = dir + "\\";
            // With prefix C:\App\, C:\App\bin\app.exe leaves bin\app.exe, which has one backslash
            // and counts, while C:\App\a\b\app.exe leaves two and is excluded.
            Func<string, bool> inDir = k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && k.Substring(prefix.Length).Count(c => c == '\\') <= 1; // one subfolder level counts

            x.RunningNow = Running.Any(inDir);
            // Log times are stored in UTC and converted to local here, while prefetch and
            // UserAssist times are used as they are; a UserAssist key that normalizes to null
            // becomes an empty string, which never matches the prefix.
            x.LogLast = Max(Log.Apps.Where(kv => inDir(kv.Key)).Select(kv => (DateTime?)kv.Value.ToLocalTime()));
            x.PrefetchLast = Max(Prefetch.ByPath.Where(kv => inDir(kv.Key)).Select(kv => (DateTime?)kv.Value));
            x.UserAssistLast = Max(UserAssist.Where(kv => inDir(LastUsedRules.NormalizePath(kv.Key) ?? "")).Select(kv => (DateTime?)kv.Value));
            return x;
        }

        // Multi-alias apps: take the newest evidence across every known path
        // for the app. runningCounts=false is the protective path for apps
        // whose exe name is SHARED with another app, so a running namesake
        // does not make this one look in use.
        public LastUsedInputs ForAny(IEnumerable<string> exePaths, bool startsWithWindows, bool runningCounts = true)
        {
            var x = BaseInputs(startsWithWindows);
            foreach (var raw in exePaths ?? Enumerable.Empty<string>())
            {
                var p = LastUsedRules.NormalizePath(raw);
                if (p == null) continue;
                if (runningCounts)
                {
                    // A path containing a backslash must itself be running; a bare exe name counts
                    // only when exactly one running path has that file name, so two running
                    // namesakes mark nothing.
                    bool qualified = p.IndexOf('\\') >= 0;
                    if (qualified ? Running.Contains(p)
                                  : (Running.Count(r => Path.GetFileName(r) == p) == 1))
                        x.RunningNow = true;
                }
                // Each source keeps the newest time across all aliases, and a null from one alias
                // never replaces an earlier hit.
                x.LogLast = Max(new[] { x.LogLast, Log.Find(p) });
                x.PrefetchLast = Max(new[] { x.PrefetchLast, Prefetch.Find(p) });
                x.UserAssistLast = Max(new[] { x.UserAssistLast, FindUserAssist(p) });
            }
            return x;
        }

        // Exact path, else a UNIQUE basename across the decoded entries
        // that carry a path.
        private DateTime? FindUserAssist(string p)
        {
            // The name fallback uses only keys that contain a backslash; for a full path the
            // candidates are narrowed to keys that normalize to it, and exactly one survivor is
            // required, so zero or several give null.
            DateTime at;
            if (UserAssist.TryGetValue(p, out at)) return at;
            var name = System.IO.Path.GetFileName(p);
            var hits = UserAssist.Where(kv => kv.Key.IndexOf('\\') >= 0
                && string.Equals(System.IO.Path.GetFileName(kv.Key), name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (p.IndexOf('\\') >= 0) hits = hits.Where(kv => string.Equals(LastUsedRules.NormalizePath(kv.Key), p, StringComparison.OrdinalIgnoreCase)).ToList();
            return hits.Count == 1 ? (DateTime?)hits[0].Value : null;
        }

        private LastUsedInputs BaseInputs(bool startsWithWindows)
        {
            // Every input starts from the log's coverage figures, with the 60-day window counted
            // back from the date part of Now.
            return new LastUsedInputs
            {
                StartsWithWindows = startsWithWindows,
                LogDays = Log.WatchedDays,
                LogDaysLast60 = Log.WatchedDaysSince(Now.Date.AddDays(-60)),
                LogFirstDay = Log.FirstDay
            };
        }

        private static DateTime? Max(IEnumerable<DateTime?> xs)
        {
            // Null entries are skipped, so an empty or all-null sequence returns null.
            DateTime? best = null;
            foreach (var d in xs) if (d != null && (best == null || d > best)) best = d;
            return best;
        }

        public LastUsedResult Decide(LastUsedInputs x) { return LastUsedRules.Decide(x, Now); }
    }
}
