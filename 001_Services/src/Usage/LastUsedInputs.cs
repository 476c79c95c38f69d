/*
 * Carries one row's evidence for the last-used rule: a running flag, up to three last-run times
 * from separate sources, the startup flag, and usage-log coverage figures.
 */
using System;

namespace Services.Usage
{
    // Everything the rule needs, gathered up front. One question, one place —
    // never re-derived in the view and never answered differently by two
    // callers. Times are local DateTimes; null means that source knows nothing.
    public class LastUsedInputs
    {
        public bool RunningNow { get; set; }
        public DateTime? LogLast { get; set; }
        public DateTime? PrefetchLast { get; set; }
        public DateTime? UserAssistLast { get; set; }
        public bool StartsWithWindows { get; set; }

        // Long-window figures for the 60-day verdict: watched days on record,
        // and watched days inside the last 60. These let the verdict tell
        // "unused" apart from "not watched long enough to know".
        public int LogDays { get; set; }
        /// <summary>
        /// BaseInputs fills these from the loaded log, so they are zero when no log loaded.
        /// </summary>
        public int LogDaysLast60 { get; set; }

        // The first day we have any record of (watched span of the verdict).
        public DateTime? LogFirstDay { get; set; }
    }
}
