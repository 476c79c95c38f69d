/*
 * Plain data records for a game session report: one sample per second of frame rate, load and
 * temperature, and one suspected cause of a stutter with its effect on fps.
 */
using System;

namespace Services.GameReport
{
    public class SessionSecond
    {
        public DateTime Time { get; set; }
        public double Fps { get; set; }
        /// <summary>
        /// Like GpuTemp and CpuLimit, this starts at -1 rather than 0, so a value never set can be
        /// told apart from a real zero.
        /// </summary>
        public double GpuBusy { get; set; } = -1;
        public int Stutters { get; set; }
        public string TopOtherProgram { get; set; }   // not the game
        public double TopOtherCpu { get; set; }
        public string TopDiskProgram { get; set; }
        public double TopDiskBytes { get; set; }
        public double GpuTemp { get; set; } = -1;
        public double GameCpu { get; set; }
        public double TotalCpu { get; set; }
        public double CpuLimit { get; set; } = -1;
        /// <summary>
        /// Null means throttling is unknown, as distinct from a reported false.
        /// </summary>
        public bool? GpuThrottled { get; set; }
        public double MemoryPercent { get; set; }
    }

    public class StutterCause
    {
        public DateTime At { get; set; }
        public string Kind { get; set; }
        public string Program { get; set; }
        public double Value { get; set; }
        public double FpsDuring { get; set; }
        public double FpsTypical { get; set; }
        public int Minutes { get; set; }
        public string Fix { get; set; }
    }
}
