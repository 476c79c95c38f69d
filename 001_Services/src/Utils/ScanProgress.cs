/*
 * Turns the state of each scan item into one progress percent, timing each item by how long it
 * took in the last scan. LoadLast reads the scans log into a map of seconds and a file count, and
 * the constructor lays those over the defaults. Percent then adds up a span for every row, calling
 * Expected for each span and Within for the share of the active item. JunkFraction gives the junk
 * item a share based on files, which can be passed in as a row's Fraction. An instance keeps its
 * spans fixed for its lifetime, and only ExpectedFiles can change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Services.Utils {
    // Figures the scan progress bar out of how long the last scan took. Each item has its
    // own span from a default seconds table, overwritten by the values from the last scans
    // log if there was one. Completed items count their whole span, queued ones none, and the
    // active item fills in from how long it has been running. The percent is elapsed time over
    // total span.
    public class ScanProgress {
        /// <summary>
        /// Keys match without regard to case. An item missing from both this table and the log gets
        /// 1 second through Expected.
        /// </summary>
        public static readonly Dictionary<string, double> DefaultSeconds = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) {
            { "junk", 15 },
            { "registry", 15 },
            { "appjunk", 0.5 },
            { "software", 15 },
            { "driversopt", 10 },
            { "moreclean", 5 },
            { "quickcheck", 6 },
            { "sysopt", 1 },
            { "netopt", 1 },
            { "dlls", 4 },
            { "drivers", 1 },
            { "wincleanup", 1 },
            { "unusedstartup", 4 },
            { "extracopies", 3 },
            { "spywarescan", 5 },
            { "spywareextras", 2 }
        };

        /// <summary>
        /// Expected clamps every span into MinSeconds to MaxSeconds, so a 120 second item from the
        /// log still counts as 30.
        /// </summary>
        public const double MaxSeconds = 30;
        public const double MinSeconds = 0.5;

        // the file quantity from the last scan, only used by the junk fraction
        public long ExpectedFiles { get; set; }

        private readonly Dictionary<string, double> _seconds =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public ScanProgress(IDictionary<string, double> lastSeconds = null, long expectedFiles = 0) {
            // The defaults go in first so the log values overwrite them key by key, and log keys
            // missing from the table are added.
            foreach (KeyValuePair<string, double> l in DefaultSeconds)
                _seconds[l.Key] = l.Value;
            if (lastSeconds != null) {
                foreach (KeyValuePair<string, double> l in lastSeconds) {
                    // Zero or negative durations from the log are ignored, so the item keeps its
                    // default span.
                    if (l.Value > 0)
                        _seconds[l.Key] = l.Value;
                }
            }
            ExpectedFiles = expectedFiles;
        }

        public double Expected(string key) {
            double v;
            // A null or unknown key falls back to 1 second before clamping, and a stored 0.2 comes
            // out as 0.5.
            if (key == null || !_seconds.TryGetValue(key, out v))
                v = 1;
            return Math.Max(MinSeconds, Math.Min(MaxSeconds, v));
        }

        // Where the active item sits, 0.85 at the span and slowing in from there, capped
        // below the next step.
        public static double Within(double elapsed, double expected, double? fraction) {
            double within;
            if (fraction.HasValue) {
                within = fraction.Value;
            } else {
                // k is the share of the span used up. At 6s of a 15s span, k is 0.4 and within is
                // 0.34. At 30s, k is 2 and within is 0.85 + 0.1 * (1 - e^-1), about 0.913, which
                // creeps toward 0.95 but never passes it. A zero span gives k = 1.
                double k = expected <= 0 ? 1 : Math.Max(0, elapsed) / expected;
                within = k < 1 ? 0.85 * k : 0.85 + 0.1 * (1 - Math.Exp(-(k - 1)));
            }
            // A supplied fraction is clamped as well, so a reported 1.0 still shows as 0.95 until
            // the row turns done.
            return Math.Max(0, Math.Min(0.95, within));
        }

        /// <summary>
        /// State is compared with "active", "done" and "skipped". Any other value, such as a queued
        /// item, adds its span to the total and nothing to elapsed. Weight, when set, replaces the
        /// timed span.
        /// </summary>
        public class Row {
            public string Key;
            public string State;
            public double Elapsed;
            public double? Fraction;
            public double? Weight;
        }

        public double Percent(IEnumerable<Row> rows) {
            double elapsed = 0, total = 0;
            foreach (Row r in rows) {
                double expected = r.Weight ?? Expected(r.Key);
                // Example: a running item with a 10s default span, now at 20s, adds 23 to the
                // total and 20 to elapsed, so it reads about 87 percent on its own.
                if (r.State == "active" && r.Fraction == null && r.Weight == null && r.Elapsed > expected) {
                    // overdue default span: the item counts its running time, with the total
                    // kept a bit ahead so it never shows as finished
                    total += r.Elapsed * 1.15;
                    elapsed += r.Elapsed;
                    continue;
                }
                total += expected;
                if (r.State == "done" || r.State == "skipped")
                    elapsed += expected;
                else if (r.State == "active")
                    elapsed += expected * Within(r.Elapsed, Expected(r.Key), r.Fraction);
            }
            // nothing to count reads as 0
            return total <= 0 ? 0 : 100.0 * elapsed / total;
        }

        public double? JunkFraction(long filesSeen) {
            // With 1000 files expected and 250 seen this gives 0.25. Seeing more files than
            // expected stays at 1, and with no count from the log it returns null, so Within falls
            // back to timing.
            return ExpectedFiles <= 0 ? null : new double?(Math.Min(1, filesSeen / (double)ExpectedFiles));
        }

        // the durations of the last scans occurrence of each item
        public static ScanProgress LoadLast(string csvPath) {
            Dictionary<string, double> seconds = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            long expected = 0;
            try {
                if (!File.Exists(csvPath))
                    return new ScanProgress(null, 0);
                // The header line is skipped, and lines with fewer than eight cells are dropped
                // because cells up to index 7 are read. Cell 0 groups the lines of one scan, cell
                // 2 is the item key, cell 5 its seconds and cell 7 the file count.
                List<List<string>> rows = File.ReadAllLines(csvPath).Skip(1).Select(SplitCsv)
                    .Where(c => c.Count >= 8).ToList();
                List<string> last = rows.LastOrDefault(c => c[2] == "junk"); // the last scan starts with junk
                if (last == null)
                    return new ScanProgress(null, 0);
                // Every line that shares the last junk line's cell 0 belongs to that scan. A key
                // repeated within the scan keeps its last parsed value.
                foreach (List<string> c in rows.Where(c => c[0] == last[0])) {
                    double s;
                    if (double.TryParse(c[5], NumberStyles.Float, CultureInfo.InvariantCulture, out s))
                        seconds[c[2]] = s;
                }
                // An unparsable count leaves expected at 0, which turns JunkFraction off.
                long.TryParse(last[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out expected);
            } catch (Exception) {
            }
            // Any read or parse failure lands here with whatever was gathered before it, so a
            // broken log yields defaults instead of an exception.
            return new ScanProgress(seconds, expected);
        }

        // one csv line split on commas, quotes keep their contents together
        private static List<string> SplitCsv(string line) {
            List<string> cells = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool q = false;
            foreach (char c in line ?? "") {
                // Quote characters switch the in-quotes state and are dropped themselves, so a
                // quoted a,b arrives as the single cell a,b.
                if (c == '"')
                    q = !q;
                else if (c == ',' && !q) {
                    cells.Add(cur.ToString());
                    cur.Clear();
                } else {
                    cur.Append(c);
                }
            }
            cells.Add(cur.ToString());
            return cells;
        }
    }
}
