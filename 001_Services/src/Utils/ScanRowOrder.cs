/*
 * Works out the progress-stripe state of each scan row from the raw states the scanner reports.
 * ForRow masks Pro-locked rows as pending, Finished says which raw states are final, and TopDown
 * walks the rows in order so that at most one unlocked, unfinished row is active at a time.
 */
using System.Collections.Generic;

namespace Services.Utils
{
    public static class ScanRowOrder
    {
        // The raw stripe a row shows during leg one: Pro-locked rows show as pending.
        // The scanner itself never reports locked-ness, so the dialog passes it in per row.
        public static string ForRow(string raw, bool locked) => locked ? "pending" : raw;

        // A raw stripe state is final once its row's leg has finished. Skipped counts:
        // the leg ended, the row just didn't find anything.
        public static bool Finished(string state) => state == "done" || state == "skipped";

        // Stripe states top-down: a finished row keeps its own outcome (done or
        // skipped), the first row not yet finished is "active", everything after it
        // "pending". Driven by what actually finished, never a counter, so it can't
        // drift. A locked row keeps its raw state and doesn't hold up the rows below it.
        public static string[] TopDown(IList<string> raw, IList<bool> locked)
        {
            var eff = new string[raw.Count];
            // Set once the first active row is assigned. From then on every unlocked row is
            // pending, even one whose raw state is done. For example, raw [done, running, done]
            // with no locks gives [done, active, pending].
            var before = false;
            for (var i = 0; i < raw.Count; i++)
            {
                // If the locked list is shorter than raw, or null, the extra rows are treated as
                // unlocked.
                if (locked != null && i < locked.Count && locked[i]) eff[i] = raw[i];
                else if (before) eff[i] = "pending";
                else if (Finished(raw[i])) eff[i] = raw[i];
                else { eff[i] = "active"; before = true; }
            }
            return eff;
        }
    }
}
