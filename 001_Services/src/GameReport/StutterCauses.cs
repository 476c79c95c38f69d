/*
 * Turns a session's per-second samples into at most five likely reasons for lost frames. Find
 * takes the median of the positive frame rates as the typical rate and marks a second slow when it
 * falls below three quarters of that or holds any stutter. It then runs five independent checks: a
 * CPU-heavy program, a disk-heavy program, GPU heat or throttling, a Windows CPU cap and high
 * memory load. The code treats each entry as one second, since 60 entries make a minute. The
 * causes found are sorted by the time each was first seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.GameReport {
    public static class StutterCauses {
        public static List<StutterCause> Find(IList<SessionSecond> secs) {
            var causes = new List<StutterCause>();
            // With fewer than ten samples there is too little to compare against, so the result is
            // an empty list, never null.
            if (secs == null || secs.Count < 10) return causes;
            double typical = FrameStats.Median(secs.Select(s => s.Fps).Where(f => f > 0).ToList());
            if (typical <= 0) return causes;
            // With a typical rate of 80, any second below 60 fps counts as slow, as does a second
            // at 0 fps that logged a stutter.
            Func<SessionSecond, bool> slow = s => (s.Fps > 0 && s.Fps < typical * 0.75) || s.Stutters > 0;

            // A program that burns CPU while you are losing frames.
            foreach (var group in secs.Where(s => slow(s) && s.TopOtherCpu >= 15 && !string.IsNullOrEmpty(s.TopOtherProgram))
                                      .GroupBy(s => s.TopOtherProgram, StringComparer.OrdinalIgnoreCase)) {
                // A program must be the top CPU user in at least three slow seconds, and At and
                // FpsDuring come from its lowest-fps second.
                if (group.Count() < 3) continue;
                var worst = group.OrderBy(s => s.Fps).First();
                causes.Add(new StutterCause {
                    Kind = "program-cpu", Program = group.Key, At = worst.Time,
                    Value = Math.Round(group.Max(s => s.TopOtherCpu)),
                    FpsDuring = Math.Round(worst.Fps), FpsTypical = Math.Round(typical), Fix = "sleep"
                });
            }

            // Disk is different from CPU: a program can use little CPU and still cost frames.
            foreach (var group in secs.Where(s => slow(s) && s.TopDiskBytes >= 20000000 && !string.IsNullOrEmpty(s.TopDiskProgram))
                                      .GroupBy(s => s.TopDiskProgram, StringComparer.OrdinalIgnoreCase)) {
                // A program already blamed for CPU is not listed again for disk. Value is the peak
                // bytes in millions, so 45,000,000 becomes 45.
                if (group.Count() < 3 || causes.Any(c => string.Equals(c.Program, group.Key, StringComparison.OrdinalIgnoreCase))) continue;
                var worst = group.OrderBy(s => s.Fps).First();
                causes.Add(new StutterCause {
                    Kind = "program-disk", Program = group.Key, At = worst.Time,
                    Value = Math.Round(group.Max(s => s.TopDiskBytes) / 1e6),
                    FpsDuring = Math.Round(worst.Fps), FpsTypical = Math.Round(typical), Fix = "sleep"
                });
            }

            // The GPU itself – not a program – running hot or dropping its own clocks.
            var hot = secs.Where(s => s.GpuThrottled == true || s.GpuTemp >= 85).ToList();
            // Hot seconds need not be slow or consecutive, and an unknown temperature (-1) or
            // throttle state (null) never counts. Minutes rounds half to even, so 150 seconds
            // gives 2.
            if (hot.Count >= 60) causes.Add(new StutterCause {
                Kind = "gpu-heat", At = hot[0].Time, Value = Math.Round(hot.Max(s => s.GpuTemp)),
                Minutes = Math.Max(1, (int)Math.Round(hot.Count / 60.0)),
                FpsTypical = Math.Round(typical), FpsDuring = Math.Round(hot.Average(s => s.Fps)), Fix = "heat"
            });

            // Windows capping the CPU while frames are lost.
            var capped = secs.Where(s => s.CpuLimit >= 0 && s.CpuLimit < 90 && slow(s)).ToList();
            // A limit of -1 means the counter was missing, so the lower bound keeps unknown
            // seconds out of this check.
            if (capped.Count >= 60) causes.Add(new StutterCause {
                Kind = "cpu-limit", At = capped[0].Time, Value = Math.Round(capped.Min(s => s.CpuLimit)),
                Minutes = Math.Max(1, (int)Math.Round(capped.Count / 60.0)),
                FpsTypical = Math.Round(typical), FpsDuring = Math.Round(capped.Average(s => s.Fps)), Fix = "heat"
            });

            // Memory pressure while frames are lost.
            var full = secs.Where(s => s.MemoryPercent >= 92 && slow(s)).ToList();
            // Unlike the heat and CPU-cap checks, ten slow seconds are enough here, and no minute
            // count is given.
            if (full.Count >= 10) causes.Add(new StutterCause {
                Kind = "memory", At = full[0].Time, Value = Math.Round(full.Max(s => s.MemoryPercent)),
                FpsTypical = Math.Round(typical), FpsDuring = Math.Round(full.Average(s => s.Fps)), Fix = "modes"
            });

            // Causes are ordered by first occurrence and cut to five, so a late cause can be
            // dropped even when it covers more seconds.
            return causes.OrderBy(c => c.At).Take(5).ToList();
        }
    }
}
