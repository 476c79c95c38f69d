/*
 * Builds a snapshot of running processes with working-set memory, CPU share since the previous
 * snapshot and, optionally, a trust rating, and can end a process by PID. CPU use comes from
 * per-PID samples kept in _lastCpu between calls; Snapshot locks that dictionary so concurrent
 * snapshots don't interleave their samples. Image paths come from QueryFullProcessImageName with
 * limited query rights. Results are ordered by trust sort key, then highest CPU, then name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;

namespace Services.TrustRating
{
    /// <summary>
    /// Live running-process list with name/memory/CPU and a trust rating per process.
    /// </summary>
    public class ProcessMonitorService
    {
        /// <summary>
        /// PID maps to the wall-clock time and total CPU time recorded at the last snapshot that
        /// saw it.
        /// </summary>
        private readonly Dictionary<int, Tuple<DateTime, TimeSpan>> _lastCpu = new Dictionary<int, Tuple<DateTime, TimeSpan>>();
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr h, uint flags, StringBuilder name, ref uint size);

        /// <summary>
        /// Resolves a PID's image path WITHOUT enumerating modules.
        /// </summary>
        public static string GetProcessPath(int pid)
        {
            // Limited-information access is all QueryFullProcessImageName needs, so paths of many
            // processes running under other accounts can still be read.
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                // Buffer size in characters on input; on success the call overwrites it with the
                // length written.
                uint size = (uint)sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// With rateTrust false, Trust stays null and every process sorts under the Checking key.
        /// </summary>
        public List<ProcessInfo> Snapshot(bool rateTrust = true)
        {
            lock (_lastCpu)
            {
                return SnapshotCore(rateTrust);
            }
        }

        private List<ProcessInfo> SnapshotCore(bool rateTrust)
        {
            var list = new List<ProcessInfo>();
            // Track every PID we actually observe so the CPU-sample cache below can
            // be pruned to processes that still exist.  Without this the dictionary
            // grows forever as processes exit and the PID space is reused.
            var seen = new HashSet<int>();
            foreach (var proc in Process.GetProcesses())
            {
                using (proc)
                {
                    try
                    {
                        var info = new ProcessInfo { Pid = proc.Id, Name = proc.ProcessName };
                        seen.Add(proc.Id);
                        // Integer division by 1048576 truncates to whole MiB: 52,428,800 bytes
                        // gives 50.
                        try { info.MemoryMB = proc.WorkingSet64 / 1048576; } catch { }
                        // Path via OpenProcess + QueryFullProcessImageName: no module
                        // enumeration. PID 0/4 (idle/system) are unopenable and yield
                        // no path → classified System.
                        info.Path = proc.Id <= 4 ? null : GetProcessPath(proc.Id);
                        info.CpuPercent = Cpu(proc);
                        if (rateTrust)
                        {
                            // A process with no readable path is labelled System rather than
                            // rated.
                            info.Trust = string.IsNullOrEmpty(info.Path)
                                ? new TrustResult { Level = TrustLevel.System, Publisher = "System" }
                                : TrustRatingService.GetTrustRating(info.Path);
                        }
                        list.Add(info);
                    }
                    catch { }   // process exited mid-inspection
                }
            }
            // Prune CPU-sample cache to the set actually observed this snapshot.
            // Processes that died since the last call will not be re-observed and
            // their stale (DateTime, TimeSpan) entries would otherwise live forever.
            foreach (var gone in _lastCpu.Keys.Where(k => !seen.Contains(k)).ToList())
                _lastCpu.Remove(gone);
            // Processes without a rating sort under the Checking key.
            return list.OrderBy(i => TrustRatingService.SortKey(i.Trust?.Level ?? TrustLevel.Checking))
                       .ThenByDescending(i => i.CpuPercent)
                       .ThenBy(i => i.Name).ToList();
        }

        private float Cpu(Process p)
        {
            try
            {
                var now = DateTime.UtcNow;
                var cpu = p.TotalProcessorTime;
                // The first snapshot of a PID, or of a process that reused it, has no previous
                // sample, so its CPU share shows 0.
                _lastCpu.TryGetValue(p.Id, out var prev);
                _lastCpu[p.Id] = Tuple.Create(now, cpu);
                if (prev == null || p.StartTime.ToUniversalTime() > prev.Item1) return 0;
                double elapsed = (now - prev.Item1).TotalMilliseconds;
                if (elapsed <= 0) return 0;
                // With 4 processors, 1000 ms between samples and 500 ms of extra CPU time, the
                // result is 500 / (4 × 1000) × 100 = 12.5%.
                double pct = (cpu - prev.Item2).TotalMilliseconds / (Environment.ProcessorCount * elapsed) * 100.0;
                // A negative value, possible when a reused PID has less CPU time than the cached
                // sample, is clamped to 0.
                return (float)Math.Max(0, pct);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Attempts to terminate the process: Kill, then wait for it to really exit.
        /// Returns true only if the process is actually gone afterwards.
        /// </summary>
        public static bool EndProcess(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    // Kill only requests termination, so the wait below decides the result.
                    p.Kill();
                    // Returns false when the process is still running after five seconds; an
                    // unknown PID or a refused kill lands in the catch, which also returns false.
                    return p.WaitForExit(5000);
                }
            }
            catch { return false; }
        }
    }
}
