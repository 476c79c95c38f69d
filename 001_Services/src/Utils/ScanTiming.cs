/*
 * Collects per-step and per-category timings and writes them to a text log and a CSV, without
 * letting any I/O error reach the scan. A "---- scan started" Mark opens a round: it clears the
 * step bags, the start times and the file count, and sets a new scan id. Started records a
 * category's start, and Step adds step durations to that category's bag. Add closes the category
 * by writing its CSV row and a log line naming its slowest steps, draining the bags it reads. All
 * appends share one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Services.Utils
{
    /// <summary>
    /// Records how long each phase of a Scan took, so "why is this Scan slow?" has an answer.
    ///
    /// Appends one line per phase to %LocalAppData%\DraleRel\logs\scan-timing.log, and marks
    /// the start of each whole round. Each phase also gets one row in scan-steps.csv.
    ///
    /// Timing a phase never changes how the scan behaves: an error here is swallowed, so a
    /// bad log path can't abort the scan that's being measured.
    /// </summary>
    public static class ScanTiming
    {
        public static string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DraleRel", "logs", "scan-timing.log");

        /// <summary>
        /// Serializes every append to the log files within this process, so lines written from
        /// several threads don't interleave or fail on each other.
        /// </summary>
        private static readonly object _gate = new object();

        /// <summary>How many of a category's slowest steps to name in its log line.</summary>
        public static int TopSteps = 5;

        /// <summary>A step faster than this isn't news; keeping it crowds out the one that is.</summary>
        public static TimeSpan MinStep = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Per category, the steps that ran, so the slowest ones can be named after it.
        /// TakeSlowest drains the category when its line is written, so the next round
        /// starts empty.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentBag<StepTime>> _steps =
            new ConcurrentDictionary<string, ConcurrentBag<StepTime>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One row per step: which scan and plan, when it ran, how long, how many items.</summary>
        public static string StepsCsv = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DraleRel", "logs", "scan-steps.csv");

        /// <summary>One timestamp per in-flight category: when each step STARTED.</summary>
        private static readonly ConcurrentDictionary<string, DateTime> _startedAt =
            new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set only by the scan-started marker, at one-second resolution. Rows written before any
        /// marker carry an empty scan column, and two rounds begun within the same second share an
        /// id.
        /// </summary>
        private static string _scanId = "";

        /// <summary>Every file FileWalk saw in the round in progress -- what the CSV's file count needs.</summary>
        public static long FilesSeen;

        /// <summary>When the round in progress began, set by the "scan started" marker.</summary>
        private static DateTime _scanStartedAt = DateTime.MinValue;

        public static void Started(string category)
        {
            Telemetry.ScanStepStarted(category);
            // A second Started for the same category overwrites the first, so only the latest
            // start is timed.
            if (!string.IsNullOrEmpty(category)) _startedAt[category] = DateTime.Now;
        }

        /// <summary>The step's own clock: seconds since Started, or null when none is running.</summary>
        public static double? RunningSeconds(string category)
        {
            DateTime t;
            if (string.IsNullOrEmpty(category) || !_startedAt.TryGetValue(category, out t)) return null;
            // Clamped at zero in case the clock moved backwards. After Add this returns null,
            // because CsvRow removes the start.
            return Math.Max(0, (DateTime.Now - t).TotalSeconds);
        }

        /// <summary>Append one data line to the per-round CSV; the start comes from Started() when present, otherwise it is derived from the duration.</summary>
        private static void CsvRow(string category, TimeSpan took, int items)
        {
            try
            {
                DateTime start;
                // Removing the start also stops RunningSeconds for the category. Without Started
                // and with took = 2.5 s, the start column shows about 2.5 s before the end column.
                if (!_startedAt.TryRemove(category, out start)) start = DateTime.Now - took;   // best effort if Started() never ran
                var plan = ScanPlan.Current;
                // Only the junk row fills the file count; other rows leave that column empty.
                var files = (category == "junk") ? Interlocked.Read(ref FilesSeen).ToString(CultureInfo.InvariantCulture) : "";
                var row = string.Join(",",
                    _scanId,
                    Csv(plan == null ? null : plan.Name),
                    category,
                    start.ToString("HH:mm:ss.fff"),
                    DateTime.Now.ToString("HH:mm:ss.fff"),
                    took.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture),
                    items.ToString(CultureInfo.InvariantCulture),
                    files);
                // The existence check and the header write both happen under the lock, so two
                // threads can't each add a header.
                lock (_gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(StepsCsv));
                    if (!File.Exists(StepsCsv)) File.AppendAllText(StepsCsv, "scan,plan,step,start,end,seconds,items,files" + Environment.NewLine);
                    File.AppendAllText(StepsCsv, row + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Quotes become apostrophes, so a plan name never needs escaping and any comma in it stays
        /// inside its field.
        /// </summary>
        private static string Csv(string s) { return "\"" + (s ?? "").Replace("\"", "'") + "\""; }

        /// <summary>
        /// Records one finished step. `name` is free text -- a folder path, a registry
        /// hive -- and is for the person reading the log, so it's kept as given.
        /// Only the slowest <see cref="TopSteps"/> are ever written out.
        /// </summary>
        public static void Step(string category, string name, TimeSpan took, long items = 0)
        {
            if (string.IsNullOrEmpty(category)) return;
            // The bag is created on first use, and parallel workers can add to it without a lock.
            _steps.GetOrAdd(category, _ => new ConcurrentBag<StepTime>())
                  .Add(new StepTime { Name = name ?? "", Took = took, Items = items });
        }

        /// <summary>
        /// The category's n slowest steps at or above MinStep, and clears them -- so the
        /// next scan's line doesn't inherit this scan's steps.
        /// </summary>
        public static List<StepTime> TakeSlowest(string category, int n)
        {
            ConcurrentBag<StepTime> bag;
            // TryRemove takes the whole bag atomically; steps recorded after this point go into a
            // fresh bag for the next line.
            if (string.IsNullOrEmpty(category) || !_steps.TryRemove(category, out bag))
                return new List<StepTime>();
            // E.g. with MinStep 200 ms and steps of 0.1, 0.3, 1.2 and 0.25 s, n = 2 gives 1.2 and
            // 0.3; the 0.1 s step is dropped without ever being shown.
            return bag.Where(s => s.Took >= MinStep)
                      .OrderByDescending(s => s.Took)
                      .Take(n)
                      .ToList();
        }

        /// <summary>A category's line with only its own slowest steps.</summary>
        public static void Add(string category, TimeSpan took, int items) { Add(category, took, items, null); }

        public static void Add(string category, TimeSpan took, int items, string[] alsoSteps)
        {
            Telemetry.ScanStepFinished(category, took, items);
            // The CSV row goes out before the log line and outside the try below, since CsvRow
            // catches its own errors.
            CsvRow(category, took, items);
            try
            {
                var steps = TakeSlowest(category, TopSteps);
                // Each category in alsoSteps is drained into this line, so its steps won't show on
                // its own line later. The merged list is cut back to TopSteps again.
                foreach (var other in alsoSteps ?? new string[0]) steps.AddRange(TakeSlowest(other, TopSteps));
                var slowest = new StringBuilder(Line(category, took, items));
                foreach (var s in steps.OrderByDescending(s => s.Took).Take(TopSteps))
                    slowest.Append(StepLine(s) + Environment.NewLine);
                lock (_gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, slowest.ToString());
                }
            }
            catch (Exception) { }    // timing never breaks the scan
        }

        public static string Line(string category, TimeSpan took, int items)
        {
            // Seconds and item count use the current culture: 12.34 s and 12345 items show as "
            // 12.3 s  12,345 items" under an English culture, whereas the CSV uses the invariant
            // culture.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + category.PadRight(12)
                + " " + took.TotalSeconds.ToString("0.0").PadLeft(7) + " s" + "  " + items.ToString("N0") + " items" + Environment.NewLine;
        }

        /// <summary>One indented step line; the user profile is shortened so a folder path fits one line.</summary>
        public static string StepLine(StepTime s)
        {
            // Step lines are indented beneath their category's line, and the file count is shown
            // only when positive, e.g. "(1,234 files)".
            return "                     " + s.Took.TotalSeconds.ToString("0.0").PadLeft(7) + " s" + "  "
                + Shorten(s.Name) + (s.Items > 0 ? "  (" + s.Items.ToString("N0") + " files)" : "");
        }

        /// <summary>Replace the user profile folder in a path with %USERPROFILE%.</summary>
        private static string Shorten(string s)
        {
            try
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Regex.Escape keeps the backslashes of the profile path literal, and case is
                // ignored, so a path under the profile is shortened in any casing.
                return string.IsNullOrEmpty(home) ? s : Regex.Replace(s, Regex.Escape(home), @"%USERPROFILE%", RegexOptions.IgnoreCase);
            }
            catch (Exception) { return s; }
        }

        /// <summary>How long the round in progress has run so far; null when there is none.</summary>
        public static double? ScanSeconds()
        {
            // The scan's own marker is what starts a round; without one, the earliest running
            // step's clock is the best answer there is.
            var start = _scanStartedAt;
            // The marker's start wins once set, and nothing in the class clears it, so after the
            // first round this times from the latest marker.
            if (start == DateTime.MinValue)
                foreach (var t in _startedAt.Values) if (start == DateTime.MinValue || t < start) start = t;
            return start == DateTime.MinValue ? (double?)null : Math.Max(0, (DateTime.Now - start).TotalSeconds);
        }

        /// <summary>
        /// A marker line in the log; "---- scan started ..." also starts a new round.
        /// </summary>
        public static void Mark(string text)
        {
            Telemetry.ScanMark(text);
            // The ordinal prefix test means only text starting exactly with "---- scan started"
            // begins a round; any other text is just logged.
            if (text != null && text.StartsWith("---- scan started", StringComparison.Ordinal))
            {
                // Clearing the start times drops any category still running, so its later Add
                // derives its start from its duration.
                _scanStartedAt = DateTime.Now; _steps.Clear(); _startedAt.Clear(); Interlocked.Exchange(ref FilesSeen, 0);
                _scanId = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                text = text + "  plan: " + (ScanPlan.Current?.Describe() ?? "default");   // which plan this round ran
            }
            try
            {
                lock (_gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        public class StepTime { public string Name; public TimeSpan Took; public long Items; }
    }
}
