/*
 * Holds the summary of one game's session: its timing, frame-rate figures, peak GPU temperature,
 * the causes found for lost frames and a frame-rate timeline.
 */
using System;
using System.Collections.Generic;

namespace Services.GameReport {
    /// <summary>One gaming session for one game.</summary>
    public class GameSession {
        public string Id { get; set; }
        public string Game { get; set; }
        public string Exe { get; set; }
        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
        public double Minutes { get; set; }

        public double AverageFps { get; set; }
        public double OnePercentLowFps { get; set; }
        public int Stutters { get; set; }

        /// <summary>Total frames of the session. Not a rate.</summary>
        public long Frames { get; set; }

        public bool GameModeOn { get; set; }
        /// <summary>
        /// Starts at -1, the value Sensors.GpuTemperature returns when no reading is available.
        /// </summary>
        public double MaxGpuTemp { get; set; } = -1;
        /// <summary>
        /// Causes and FpsTimeline start as empty lists, so readers need not check for null unless a
        /// caller assigns null.
        /// </summary>
        public List<StutterCause> Causes { get; set; } = new List<StutterCause>();

        /// <summary>Frame rate over the course of the session.</summary>
        public List<double> FpsTimeline { get; set; } = new List<double>();
        public bool Seen { get; set; }
    }
}
