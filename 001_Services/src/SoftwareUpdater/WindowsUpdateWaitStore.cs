/*
 * Keeps a small JSON history of the security updates seen waiting, so their wait can be measured
 * across separate checks. Save loads the previous record, merges the new scan through Next and
 * writes the result, all under one lock. The SecurityWaitingDays overloads turn a record into a
 * whole-day age. Next and the record-taking overload touch no file, while Load, Save and the other
 * overload use the path in File.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Admin;
using Newtonsoft.Json;
using Services.Utils;

namespace Services.SoftwareUpdater
{
    /// <summary>Stores the security updates seen waiting, so their wait can be aged across scans.</summary>
    public static class WindowsUpdateWaitStore
    {
        /// <summary>Pure merge: prior seen-dates persist; vanished updates drop; stale-on-unchecked.</summary>
        public static Record Next(Record prev, WindowsUpdateScan scan, DateTime nowUtc)
        {
            // Any scan that is not Found returns prev itself. History therefore survives failed or
            // timed-out checks, and Save sees the same reference and writes nothing.
            if (scan == null || scan.State != WindowsUpdateState.Found) return prev;
            var next = new Record { CheckedUtc = nowUtc, Waiting = scan.Waiting.Count,
                                    Security = scan.SecurityCount, PendingRestart = scan.PendingRestart };
            // The dictionary is rebuilt only from the current scan, so an update no longer waiting
            // loses its first-seen date. If it reappears later, its wait starts again.
            foreach (var w in scan.Waiting.Where(w => w.IsSecurity))
            {
                // The key prefers UpdateId, then Kb, then Title. Items with no key, or with a key
                // already added, are skipped.
                var key = w.UpdateId ?? w.Kb ?? w.Title;
                if (string.IsNullOrEmpty(key) || next.SecurityWaiting.ContainsKey(key)) continue;
                Seen old = null;
                prev?.SecurityWaiting?.TryGetValue(key, out old);
                // The first-seen date carries over from the previous record. The release date
                // comes from the scan, stamped as UTC without conversion, and falls back to the
                // stored one.
                next.SecurityWaiting[key] = new Seen { Kb = w.Kb,
                    FirstSeenUtc = old?.FirstSeenUtc ?? nowUtc,
                    ReleasedUtc = w.Released.HasValue ? DateTime.SpecifyKind(w.Released.Value, DateTimeKind.Utc)
                                                      : old?.ReleasedUtc };
            }
            return next;
        }
        /// <summary>Age in days of the oldest waiting security update, counted from its release date
        /// when that is earlier than its first sighting, otherwise from the first sighting.
        /// 0 when there is no usable history.</summary>
        public static int SecurityWaitingDays(Record r, DateTime nowUtc)
        {
            if (r?.SecurityWaiting == null || r.SecurityWaiting.Count == 0) return 0;
            // Example: first seen 3.5 days ago but released 10.2 days ago gives the release as the
            // oldest point and 10 after flooring. Max keeps a date later than nowUtc from giving a
            // negative age.
            DateTime oldest = r.SecurityWaiting.Values
                .Select(s => s.ReleasedUtc.HasValue && s.ReleasedUtc.Value < s.FirstSeenUtc
                    ? s.ReleasedUtc.Value : s.FirstSeenUtc)
                .Min();
            int days = (int)Math.Floor((nowUtc - oldest).TotalDays);
            return Math.Max(0, days);
        }
        public static Record Load()
        {
            // A missing file or any read or parse error gives null. The lock is reentrant on the
            // same thread, so Save can call Load while it holds the lock.
            lock (_gate) try
            { return System.IO.File.Exists(File)
                ? JsonConvert.DeserializeObject<Record>(System.IO.File.ReadAllText(File)) : null; }
            catch (Exception) { return null; }
        }
        /// <summary>Best-effort save of a checked scan. Never throws into the caller; returns the
        /// record as of this save (null on failure).</summary>
        public static Record Save(WindowsUpdateScan scan)
        {
            try
            { lock (_gate)
            {
                    // Loading and writing share one lock, so two concurrent saves cannot both
                    // merge the same previous record.
                    var prev = Load();
                    var next = Next(prev, scan, DateTime.UtcNow);
                    if (next == null || ReferenceEquals(next, prev)) return prev;
                    Directory.CreateDirectory(Path.GetDirectoryName(File));
                    DataFiles.WriteAllText(File, JsonConvert.SerializeObject(next, Formatting.Indented));
                    return next;
                } }
            catch (Exception) { return null; }
        }
        // Reads the stored record; null when nothing is recorded.
        public static int? SecurityWaitingDays(DateTime nowUtc)
        {
            var r = Load();
            // Null means no stored record. A record with no waiting security updates also gives
            // null rather than 0.
            return r == null || r.SecurityWaiting.Count == 0 ? (int?)null : SecurityWaitingDays(r, nowUtc);
        }

        /// <summary>
        /// Stored under the machine-wide common application data folder, so every user shares it.
        /// </summary>
        public static string File = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DraleRel", "windows-updates.json");
        private static readonly object _gate = new object();

        /// <summary>
        /// Counts from the last checked scan, plus the aged security updates keyed without regard
        /// to case.
        /// </summary>
        public sealed class Record
        {
            public DateTime CheckedUtc { get; set; }
            public int Waiting { get; set; }
            public int Security { get; set; }
            public int PendingRestart { get; set; }
            public Dictionary<string, Seen> SecurityWaiting { get; set; }
                = new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);
        }
        public sealed class Seen
        {
            public string Kb { get; set; }
            public DateTime FirstSeenUtc { get; set; }
            public DateTime? ReleasedUtc { get; set; }
        }
    }
}
