/*
 * Holds one row's verdict: the label shown, the evidence time, flags for dim and red styling, and
 * the reason text.
 */
using System;

namespace Services.Usage
{
    // Label is what the list shows. IsUnknown drives the dim "unknown"
    // styling. At is the evidence timestamp when there is one. Unused60
    // flags a trust-label row where the app did NOT start with Windows and
    // hasn't run in the last 60 days — the one case the overview tints red.
    public class LastUsedResult
    {
        public string Label { get; set; }
        public bool IsUnknown { get; set; }
        public DateTime? At { get; set; }
        public bool Unused60 { get; set; }
        // Why the verdict is what it is ("running", "usage log", "no
        // evidence"...) — shown as a tooltip so a user can read the
        // reasoning instead of trusting the word alone.
        public string Source { get; set; }
        /// <summary>
        /// True only for these four exact, case-sensitive source strings, so a null Source, "no
        /// evidence" or any other reason counts as not known.
        /// </summary>
        public bool Known { get { return Source == "running" || Source == "usage log" || Source == "prefetch" || Source == "userassist"; } }
    }
}
