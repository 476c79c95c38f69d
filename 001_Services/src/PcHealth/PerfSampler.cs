/*
 * Samples processor and memory load on a background timer and keeps about 70 minutes of
 * timestamped readings in two lists that share one lock; the average queries and the Watched
 * property read those lists. On each tick the sampler also checks the 15-minute memory average.
 * When that average is 80 percent or more, the current date is merged into a small text file that
 * keeps only the last 14 days of such dates. Start must be called first; until then the lists stay
 * empty and the averages have no samples to work from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using Services.Admin;

namespace Services.PcHealth
{
    /// <summary>CPU/RAM samples every 20 seconds. CPU load comes from the
    /// "% Processor Time" counter; memory load comes from
    /// GlobalMemoryStatusEx.</summary>
    public static class PerfSampler
    {
        /// <summary>
        /// Created once by Start and never replaced; a non-null value is what makes later Start
        /// calls return early.
        /// </summary>
        static Timer _timer;
        /// <summary>
        /// Created lazily on the first tick, so the first CPU sample is stored only on the second
        /// tick, about 22 seconds after Start.
        /// </summary>
        static PerformanceCounter _cpu;
        /// <summary>
        /// Guards both sample lists and the timer creation; readers copy a list under it before
        /// averaging.
        /// </summary>
        static readonly object Gate = new object();
        static readonly List<KeyValuePair<DateTime, double>> Cpu = new List<KeyValuePair<DateTime, double>>();
        static readonly List<KeyValuePair<DateTime, double>> Mem = new List<KeyValuePair<DateTime, double>>();
        /// <summary>
        /// Date last written to the high-days file, so the file is rewritten at most once per day
        /// while memory stays high; it is only set after a successful write, so a failed write is
        /// retried on the next high sample.
        /// </summary>
        static DateTime _lastMarked;
        public static string HighDaysFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "memory-high-days.txt");

        public static void Start()
        {
            lock (Gate)
            {
                if (_timer != null) return;
                // First tick after 2 seconds, then every 20 seconds, so 70 minutes of history
                // holds about 210 samples per list.
                _timer = new Timer(_ => Sample(), null, TimeSpan.FromSeconds(2),
                                   TimeSpan.FromSeconds(20));
            }
        }

        static void Sample()
        {
            try
            {
                // One timestamp shared by both samples and by the pruning, so a tick's CPU and
                // memory entries carry the same key.
                var now = DateTime.Now;
                double? cpu = null;
                try
                {
                    if (_cpu == null)
                    {
                        // Creating the counter and taking a real reading happen on separate ticks;
                        // cpu stays null on the creating tick, so no reading is stored for it.
                        _cpu = new PerformanceCounter("Processor",
                            "% Processor Time", "_Total");
                        _cpu.NextValue(); // first sample is always 0
                    }
                    else cpu = _cpu.NextValue();
                }
                catch { /* counter not yet ready */ }
                // Read outside the lock because the native call touches no shared state; a null
                // result simply adds no memory sample this tick.
                var mem = MemoryLoad();
                lock (Gate)
                {
                    if (cpu.HasValue) Cpu.Add(new KeyValuePair<DateTime, double>(now, cpu.Value));
                    if (mem.HasValue) Mem.Add(new KeyValuePair<DateTime, double>(now, mem.Value));
                    // Pruning by age keeps each list bounded: a sample 70 minutes and one second
                    // old is dropped, while one exactly 70 minutes old stays.
                    Cpu.RemoveAll(s => now - s.Key > TimeSpan.FromMinutes(70));
                    Mem.RemoveAll(s => now - s.Key > TimeSpan.FromMinutes(70));
                }
                // Uses roughly the last 45 memory samples; a null average marks nothing, so no day
                // can be recorded before WindowAverage returns a value.
                var memAvg = MemoryAverage(TimeSpan.FromMinutes(15));
                if (memAvg.HasValue && memAvg.Value >= 80) MarkHighDay(now.Date);
            }
            catch { /* never crash the sampler */ }
        }

        /// <summary>Average CPU load (0-100) over the window; null when not
        /// enough samples have accumulated yet.</summary>
        public static double? CpuAverage(TimeSpan window)
        {
            // ToList copies the samples under the lock, so the averaging works on a snapshot the
            // timer thread cannot change mid-calculation.
            lock (Gate) return PcHealthRules.WindowAverage(Cpu.ToList(),
                DateTime.Now, window);
        }

        /// <summary>Average memory load (0-100) over the window.</summary>
        public static double? MemoryAverage(TimeSpan window)
        {
            lock (Gate) return PcHealthRules.WindowAverage(Mem.ToList(),
                DateTime.Now, window);
        }

        /// <summary>How much history the sampler has collected (capped at 70
        /// minutes) so windows can say what they actually measured.</summary>
        public static TimeSpan Watched
        {
            get
            {
                // Age of the oldest memory sample: it grows from zero to about 70 minutes and then
                // levels off as pruning removes the head; CPU samples are not consulted.
                lock (Gate) return Mem.Count == 0 ? TimeSpan.Zero
                    : DateTime.Now - Mem[0].Key;
            }
        }

        static void MarkHighDay(DateTime day)
        {
            if (_lastMarked == day) return;
            try
            {
                // Keeps only dates less than 14 days before the marked day and adds the day once;
                // marking the 20th keeps the 7th (13 days back) but drops the 6th (exactly 14).
                var days = HighDays().Where(d => (day - d).TotalDays < 14).ToList();
                if (!days.Contains(day)) days.Add(day);
                // Dates are sorted and written one per line in invariant yyyy-MM-dd, the same
                // format HighDays parses, with a trailing newline.
                DataFiles.WriteAllText(HighDaysFile, string.Join(Environment.NewLine,
                    days.OrderBy(d => d).Select(d => d.ToString("yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture))) + Environment.NewLine);
                _lastMarked = day;
            }
            catch { }
        }

        public static List<DateTime> HighDays()
        {
            try
            {
                // A missing file returns an empty list, lines that do not parse are skipped, and
                // any read error also returns an empty list rather than throwing.
                if (!File.Exists(HighDaysFile)) return new List<DateTime>();
                return File.ReadAllLines(HighDaysFile)
                    .Select(l => { DateTime d; return DateTime.TryParseExact(l.Trim(),
                        "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out d) ? d : (DateTime?)null; })
                    .Where(d => d.HasValue).Select(d => d.Value).ToList();
            }
            catch { return new List<DateTime>(); }
        }

        [StructLayout(LayoutKind.Sequential)]
        class MEMORYSTATUSEX
        {
            /// <summary>
            /// The size field must be filled in before the call, because the native function reads
            /// it to check the structure it was given.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile,
                         ullAvailPageFile, ullTotalVirtual, ullAvailVirtual,
                         ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX m);

        /// <summary>0-100 physical memory load, or null if unavailable.</summary>
        public static double? MemoryLoad()
        {
            try
            {
                var m = new MEMORYSTATUSEX();
                // A false return from the API or a zero total yields null; the zero check also
                // keeps the division below from dividing by zero.
                if (!GlobalMemoryStatusEx(m) || m.ullTotalPhys == 0) return null;
                // Load is used physical memory over total: 16 GiB total with 4 GiB available gives
                // 100 × 12 / 16 = 75.
                return 100.0 * (m.ullTotalPhys - m.ullAvailPhys) / m.ullTotalPhys;
            }
            catch { return null; }
        }
    }
}
