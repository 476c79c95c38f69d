/*
 * Holds plain data about modes. ModeState records what an active mode changed so it can be undone
 * after a restart. ModeOptions holds user settings, clamps the battery threshold, and merges
 * per-mode keep-running lists keyed by Key. ModeResult summarises one run.
 */
using System;
using System.Collections.Generic;
using Services.BackgroundApps;

namespace Services.Modes
{
    /// <summary>
    /// What's saved between runs about the mode that is on, so that after a restart it still knows what it slept,
    /// what it stopped and which settings it changed.
    /// </summary>
    public class ModeState
    {
        /// <summary>Which mode (or none) is on right now.</summary>
        public Mode Active { get; set; }

        /// <summary>True when DraleRel put the mode on by itself, rather than the user switching it on.</summary>
        public bool Auto { get; set; }

        /// <summary>The power plan that was active before the mode switched plans (so that the same one can be put back), or null if nothing was switched.</summary>
        public string PreviousPowerPlan { get; set; }

        /// <summary>How many copies had to be closed completely (not just put to sleep).</summary>
        public int ClosedCopies { get; set; }

        /// <summary>The processes the mode put to sleep.</summary>
        public List<Services.BackgroundApps.SleptProcess> Slept { get; set; } = new List<Services.BackgroundApps.SleptProcess>();

        /// <summary>
        /// Initialised to empty lists so a new state can be added to without null checks.
        /// </summary>
        public List<int> SleptPids { get; set; } = new List<int>();
        public List<string> SleptNames { get; set; } = new List<string>();
        public List<string> StoppedServices { get; set; } = new List<string>();

        /// <summary>Values the mode changed, as they were before; a null value = that setting wasn't there before.</summary>
        public Dictionary<string, int?> PreviousRestartValues { get; set; } = new Dictionary<string, int?>();

        /// <summary>Settings the mode changed, to be put back when it goes off.</summary>
        public int? PreviousBrightness { get; set; }
        /// <summary>
        /// Recorded separately from PreviousToasts, so a null PreviousToasts does not by itself say
        /// whether the setting was changed.
        /// </summary>
        public bool ToastsChanged { get; set; }
        public int? PreviousToasts { get; set; }

        /// <summary>When the mode went on.</summary>
        public DateTime SinceUtc { get; set; }

        public bool RestartHeld { get; set; }
    }

    /// <summary>
    /// Mode settings saved between runs.
    /// </summary>
    public class ModeOptions
    {
        /// <summary>
        /// A value of 0 or below falls back to 30, and the result is clamped to between 10 and 80.
        /// For example, 5 gives 10, 45 gives 45, and 95 gives 80.
        /// </summary>
        public int BatteryLevel { get { return Math.Max(10, Math.Min(80, BatteryAutoPercent <= 0 ? 30 : BatteryAutoPercent)); } }

        /// <summary>Apps the modes must not put to sleep.</summary>
        public List<string> KeepRunning { get; set; } = new List<string>();

        /// <summary>
        /// Extra apps to keep running, per mode key.
        /// </summary>
        public Dictionary<string, List<string>> KeepFor { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Whether battery mode turns on by itself, and the battery level to start it at (30% if unset).
        /// </summary>
        public int BatteryAutoPercent { get; set; } = 30;
        public bool BatteryAuto { get; set; }

        /// <summary>Whether game mode turns on by itself.</summary>
        public bool GameAuto { get; set; }

        /// <summary>When the low-memory offer was last shown (null if never).</summary>
        public DateTime? LowMemoryShownUtc { get; set; }

        /// <summary>
        /// These strings are the keys KeepList looks up in KeepFor. Any other mode maps to "", so
        /// it gets only an entry stored under an empty key.
        /// </summary>
        public static string Key(Mode m)
        {
            switch (m)
            {
                case Mode.Focus:   return "focus";
                case Mode.Game:    return "game";
                case Mode.Battery: return "battery";
                default:           return "";
            }
        }

        /// <summary>
        /// What a mode keeps running: KeepRunning plus that mode's KeepFor list.
        /// </summary>
        public List<string> KeepList(Mode m)
        {
            // Builds a new list, so changes to the result never alter KeepRunning. A null
            // KeepRunning, KeepFor or per-mode list is treated as empty.
            var lst = new List<string>(KeepRunning ?? new List<string>());
            List<string> more;
            // Duplicates between the shared and per-mode lists are kept. For example, KeepRunning
            // ["a"] with KeepFor["game"] = ["a", "b"] gives ["a", "a", "b"] for Game.
            if (KeepFor != null && KeepFor.TryGetValue(Key(m), out more) && more != null) lst.AddRange(more);
            return lst;
        }
    }

    /// <summary>
    /// The result of one mode run: how many apps it slept, how many copies it closed, and the app names.
    /// </summary>
    public class ModeResult
    {
        public Mode Mode;
        public int AppsSlept;
        public int CopiesClosed;
        /// <summary>
        /// Starts empty, so a result with no apps still has a usable list.
        /// </summary>
        public List<string> Names = new List<string>();
    }
}
