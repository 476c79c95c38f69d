/*
 * Reduces a list of frame times in milliseconds to summary figures: average fps, 1% low fps, a
 * median, and the indexes of stutter frames. Null or empty input gives 0 or an empty list instead
 * of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.GameReport
{
    // The numbers a frame log is usually reduced to. 
    // The 1% low is the average of the slowest 1% of frames, which is what people mean
    // by "stutters" that the average fps hides.
    public static class FrameStats
    {
        public static double AverageFps(IList<double> frameMs)
        {
            if (frameMs == null || frameMs.Count == 0) return 0;
            double total = frameMs.Sum();
            // Frames over total time, e.g. 3 frames totalling 50 ms give 60 fps; a zero or
            // negative total gives 0.
            return total <= 0 ? 0 : frameMs.Count * 1000.0 / total;
        }

        // 1000 / the average of the slowest 1% of frames.
        public static double OnePercentLowFps(IList<double> frameMs)
        {
            if (frameMs == null || frameMs.Count == 0) return 0;
            // Integer division floored at one: 250 frames use the worst 2, 50 frames the single
            // worst.
            int n = Math.Max(1, frameMs.Count / 100);
            double worst = frameMs.OrderByDescending(x => x).Take(n).Average();
            return worst <= 0 ? 0 : 1000.0 / worst;
        }

        public static double Median(IList<double> v)
        {
            if (v == null || v.Count == 0) return 0;
            var s = v.OrderBy(x => x).ToList();
            int m = s.Count / 2;
            // Even counts average the two middle values, e.g. 10, 20, 30, 40 gives 25.
            return s.Count % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2.0;
        }

        // Frames that take at least two and a half times the typical frame,
        // and never less than 50 ms.
        public static List<int> Stutters(IList<double> frameMs, double typicalMs)
        {
            var found = new List<int>();
            if (frameMs == null) return found;
            // E.g. a 16.7 ms typical frame gives 41.75, raised to 50; a 30 ms one gives 75.
            double pause = Math.Max(50, typicalMs * 2.5);
            for (int i = 0; i < frameMs.Count; i++)
                if (frameMs[i] >= pause) found.Add(i);
            return found;
        }
    }
}
