/*
 * Times the start-up from the moment the operating system created the process, and writes one
 * block per start to a log file that keeps only the newest starts. Stage marks and per-name object
 * costs collect in two static lists that share one lock, and any thread may add to them. Summary
 * can read them at any time. Finish adds the last mark, stops all further collection and writes
 * the block. After Finish every recording call returns at once, and any failure while measuring or
 * logging is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Services.Startup
{
    /// <summary>Timing the whole app start-up, so that the next "it hangs on my computer" report brings
    /// evidence instead of a shrug. One file, <c>%LocalAppData%\DraleRel\logs\startup-timing.log</c>.</summary>
    public static class StartupTiming
    {
        /// <summary><c>Process.StartTime</c> is taken by the OS when the process is created, so the clock also
        /// covers everything that ran before the first mark. Falls back to "now" when it cannot be read.</summary>
        private static DateTime ProcessStartUtc()
        {
            // MinValue means the start time has not been read yet. The first value is cached, so
            // every later mark is measured from the same origin. If reading it fails the clock
            // starts now, and the time before this first call is not counted.
            if (_processStartUtc == DateTime.MinValue)
            {
                try { using (Process p = Process.GetCurrentProcess()) _processStartUtc = p.StartTime.ToUniversalTime(); }
                catch (Exception) { _processStartUtc = DateTime.UtcNow; }
            }
            return _processStartUtc;
        }

        public static double Elapsed { get { return (DateTime.UtcNow - ProcessStartUtc()).TotalSeconds; } }

        private static readonly object Gate = new object();
        private static readonly List<string> Marks = new List<string>();

        /// <summary>What each created object cost, summed per name.</summary>
        private static readonly Dictionary<string, Entry> Objects = new Dictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>Only objects that cost at least this make it into the log.</summary>
        public static readonly TimeSpan ListFrom = TimeSpan.FromMilliseconds(150);

        /// <summary>
        /// One row per created-object name. TotalMs includes the objects it creates in turn, SelfMs
        /// is its own share, and Count is how often it was created.
        /// </summary>
        private class Entry
        {
            public string Name = "";
            public double TotalMs;
            public double SelfMs;
            public int Count;
            public int ThreadId;
        }

        private static DateTime _processStartUtc = DateTime.MinValue;

        /// <summary>Only the newest starts are kept in the log.</summary>
        public const int KeepStarts = 20;

        public static string LogFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "logs", "startup-timing.log");

        /// <summary>True until <see cref="Finish"/> has run.</summary>
        private static volatile bool _done;
        public static bool Active { get { return !_done; } }

        /// <summary>A stage whose time was measured elsewhere; it is logged as thread 1.</summary>
        public static void MarkAt(string stage, DateTime utc)
        {
            // A MinValue time means the stage was never stamped, so it is dropped instead of being
            // logged as a large negative offset.
            if (_done || utc == DateTime.MinValue) return;
            try
            {
                // Passing thread 1 makes Format leave out the thread suffix.
                lock (Gate) Marks.Add(Format((utc - ProcessStartUtc()).TotalSeconds, stage, 1));
            }
            catch (Exception) { /* measuring must never break the start-up it is measuring */ }
        }

        public static void Mark(string stage)
        {
            if (_done) return;
            try
            {
                lock (Gate) Marks.Add(Format(Elapsed, stage, Thread.CurrentThread.ManagedThreadId));
            }
            catch (Exception) { /* measuring must never break the start-up it is measuring */ }
        }

        public static string Format(double seconds, string stage, int threadId)
        {
            // Example: 3.456 seconds, stage "window shown", thread 7 gives "   3.46 s  window
            // shown  (thread 7)". The padding to seven characters keeps the times in one column.
            return seconds.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(7) + " s  " + stage
                 + (threadId == 1 ? "" : "  (thread " + threadId + ")");
        }

        public static void Created(string name, double totalMs, double selfMs)
        {
            if (_done) return;
            try
            {
                lock (Gate)
                {
                    Entry e;
                    // The first call for a name creates its row and records the calling thread.
                    // Later calls only add to the sums, so repeated creations of one type collapse
                    // into one line with a count.
                    if (!Objects.TryGetValue(name, out e)) Objects[name] = e = new Entry { Name = name, ThreadId = Thread.CurrentThread.ManagedThreadId };
                    e.TotalMs += totalMs;
                    e.SelfMs += selfMs;
                    e.Count += 1;
                }
            }
            catch (Exception) { }
        }

        /// <summary>Objects whose total or own time reaches <paramref name="from"/>, most expensive own time
        /// first, then by total.</summary>
        public static List<string> Slowest(IEnumerable<Tuple<string, double, double, int>> entries, int max, TimeSpan from)
        {
            // The tuples hold name, total ms, own ms and count. An entry passes if either time
            // reaches the threshold: with 150 ms, an object with 20 ms own and 400 ms total is
            // listed, ranked after every object with more own time.
            return entries.Where(e => e.Item2 >= from.TotalMilliseconds || e.Item3 >= from.TotalMilliseconds)
                          .OrderByDescending(e => e.Item3).ThenByDescending(e => e.Item2).Take(max)
                          .Select(e => Short(e.Item1) + " " + Ms(e.Item3) + " own / " + Ms(e.Item2) + " with what it creates" +
                                       (e.Item4 > 1 ? " (" + e.Item4 + "x)" : ""))
                          .ToList();
        }

        /// <summary>
        /// Below one second the value is shown as whole, truncated milliseconds, so 240.7 gives
        /// "240 ms". From one second on it gets one decimal, so 1530 gives "1.5 s".
        /// </summary>
        private static string Ms(double ms) { return ms >= 1000 ? (ms / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " s" : ((int)ms) + " ms"; }

        /// <summary>The type name without its namespace.</summary>
        public static string Short(string typeName)
        {
            // Example: "A.B.Widget" gives "Widget". A name without a dot comes back whole, and
            // null becomes an empty string.
            int dot = (typeName ?? "").LastIndexOf('.');
            return dot < 0 ? (typeName ?? "") : typeName.Substring(dot + 1);
        }

        private static List<Tuple<string, double, double, int>> Snapshot()
        {
            // Copies the rows under the lock, so sorting and formatting in Slowest run without
            // holding it.
            lock (Gate) return Objects.Values.Select(e => Tuple.Create(e.Name, e.TotalMs, e.SelfMs, e.Count)).ToList();
        }

        /// <summary>A short line for the start-up log: the stages so far and the slowest objects.</summary>
        public static string Summary(int maxObjects = 8)
        {
            try
            {
                List<string> marks;
                lock (Gate) marks = new List<string>(Marks);
                StringBuilder sb = new StringBuilder();
                // The marks are trimmed of their column padding so the stages fit on one line.
                sb.Append("Stages: ").Append(string.Join(" | ", marks.Select(m => m.Trim()))).Append(". ");
                List<string> top = Slowest(Snapshot(), maxObjects, ListFrom);
                sb.Append("Slowest: ").Append(top.Count == 0 ? "none over " + (int)ListFrom.TotalMilliseconds + " ms" : string.Join("; ", top)).Append('.');
                return sb.ToString();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Writes the collected marks and who built what; returns the seconds from process start
        /// to window-on-screen.</summary>
        public static double Finish(string version)
        {
            // A second call writes nothing and returns 0.
            if (_done) return 0;
            // The final mark must be added before _done is set, because Mark ignores every call
            // once it is.
            Mark("window shown");
            _done = true;
            double total = Elapsed;
            try
            {
                List<string> marks;
                lock (Gate) marks = new List<string>(Marks);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                              "  DraleRel " + version + "  window after " + total.ToString("0.0", CultureInfo.InvariantCulture) + " s");
                foreach (string m in marks) sb.AppendLine(m);
                List<string> slow = Slowest(Snapshot(), 25, ListFrom);
                if (slow.Count > 0)
                {
                    sb.AppendLine("  slowest objects (own time / with what they create):");
                    foreach (string l in slow) sb.AppendLine("    " + l);
                }
                // Write errors are caught below, so the measured total is still returned when the
                // log cannot be written.
                Append(LogFile, sb.ToString());
            }
            catch (Exception) { }
            return total;
        }

        /// <summary>Adds <paramref name="block"/>, keeping the newest starts.</summary>
        public static void Append(string file, string block)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Splitting on the block header and putting it back gives one string per earlier
            // start.
            var all = (File.Exists(file) ? File.ReadAllText(file) : "").Split(new[] { "==== " }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(s => "==== " + s).ToList();
            all.Add(block);
            // Only the last KeepStarts blocks are written back. With 20 stored starts plus the new
            // one there are 21 blocks, and the oldest is skipped.
            File.WriteAllText(file, string.Concat(all.Skip(Math.Max(0, all.Count - KeepStarts))));
        }

        public static void ResetForTests()
        {
            lock (Gate) { Marks.Clear(); Objects.Clear(); }
            _done = false;
            // The clock restarts at the reset, so Elapsed counts from here instead of from process
            // creation.
            _processStartUtc = DateTime.UtcNow;
        }
    }
}
