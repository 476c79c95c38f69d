/*
 * Holds the background service's usage log: the set of local days on which watching happened, and
 * the newest UTC run time per normalized exe path. Helpers give coverage counts, the first watched
 * day, and a per-path lookup that returns local time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Services.Usage
{
    // Persistent usage log written by the background service.
    // v1 (days/apps) is what the Last used column needs: days we KNOW Snitch
    // watched the PC, and the newest run seen per exe path.
    public class UsageLogData
    {
        public int V { get; set; }
        public SortedSet<string> Days { get; set; }   // local "yyyy-MM-dd"
        public Dictionary<string, DateTime> Apps { get; set; } // normalized exe → newest seen (UTC)

        public UsageLogData() { V = 1; Days = new SortedSet<string>(StringComparer.Ordinal); Apps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase); }

        public int WatchedDays { get { return Days.Count; } }

        // Watched days on or after the given local day — lexicographic compare
        // IS chronological for yyyy-MM-dd.
        public int WatchedDaysSince(DateTime fromLocal)
        {
            var from = fromLocal.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Counts days at or after the cut-off day, so a cut-off equal to a logged day includes
            // that day.
            return Days.Count(d => string.CompareOrdinal(d, from) >= 0);
        }

        public DateTime? FirstDay
        {
            get
            {
                DateTime d;
                // Days.Min is the earliest day because the set sorts ordinally; an empty set or an
                // unparsable entry gives null.
                return Days.Count > 0 && DateTime.TryParseExact(Days.Min, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
            }
        }

        // Newest run for an exe path; local DateTime.
        public DateTime? Find(string exePath)
        {
            var p = LastUsedRules.NormalizePath(exePath);
            if (p == null) return null;
            DateTime at;
            // Stored times are UTC and are returned converted to local.
            if (Apps.TryGetValue(p, out at)) return at.ToLocalTime();
            if (p.IndexOf('\\') >= 0) return null; // no cross-dir fallback for path-qualified
            // A bare exe name matches when exactly one logged path has that
            // file name.
            var hits = Apps.Where(kv => string.Equals(Path.GetFileName(kv.Key), p, StringComparison.OrdinalIgnoreCase)).ToList();
            // Two logged paths sharing that name, or none, give null rather than picking one.
            return hits.Count == 1 ? (DateTime?)hits[0].Value.ToLocalTime() : null;
        }
    }
}
