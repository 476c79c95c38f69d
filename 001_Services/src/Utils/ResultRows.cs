/*
 * Turns per-category scan facts into what the results page shows. StateOf picks each row's state.
 * Order and IsShown rank and filter the rows. ItemsText and RowItems give the number a row shows,
 * and OutcomeDescription explains rows that were left unchecked or unfinished. Sum adds the rows'
 * numbers into two separate totals, what was found and what is ticked, and TotalLines turns the
 * ticked totals into the headline, subtitle and summary strings. The Drivers and Software rows
 * start from the usual state and then adjust it. Every member is a stateless static function, and
 * all wording comes from Loc by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Localization;

namespace Services.Utils
{
    public static class ResultRows
    {
        // Tri-state from how many of a group's boxes are ticked: nothing, checked, or
        // checked with a dash (some but not all on).
        public static Tuple<bool, bool> GroupBox(int ticked, int total) =>
            Tuple.Create(ticked > 0, ticked > 0 && ticked < total);

        // A Spyware location line with its evidence memo.
        public static string SpywareLine(string path, bool suspiciousNew, string protectedReason)
        {
            // A protected reason wins over the suspicious flag, and only the path reaches the
            // text; the reason string itself is never shown.
            if (protectedReason != null) return Loc.F("Scan.Detail.CheckBeforeRemoving", path);
            if (!suspiciousNew) return path;
            return Loc.F("Scan.Detail.SuspiciousNew", path);
        }

        // What a category's row shows, in priority order. Pro-only categories stay
        // locked rather than turning off. "Completed" means the scan reached that
        // category, so a run cancelled halfway doesn't show half its categories as clean.
        public static ResultRowState StateOf(bool proLocked, bool turnedOff, bool completed, int count)
        {
            // Checks run top-down, so the first match wins. For example, a Pro-locked category
            // that is also turned off shows ProLocked. A category with count 3 that didn't
            // complete still shows Found, because its finds are real even from a partial run.
            if (proLocked) return ResultRowState.ProLocked;
            if (turnedOff) return ResultRowState.NotChecked;
            if (count > 0) return ResultRowState.Found;
            // Zero finds reads as Clean only when the scan reached the category; otherwise the row
            // stays NotChecked.
            return completed ? ResultRowState.Clean : ResultRowState.NotChecked;
        }

        // The category outcome decides how a category that found nothing is shown:
        // only a complete outcome counts as completed.
        public static ResultRowState StateOf(bool proLocked, bool turnedOff, bool completed, CategoryOutcome outcome, int count) =>
            StateOf(proLocked, turnedOff, completed && outcome == CategoryOutcome.Complete, count);

        // The first skipped item's name, or null when nothing was skipped.
        public static string SkippedName(IReadOnlyList<ScanSkip> skipped) =>
            skipped != null && skipped.Count > 0 ? skipped[0].Item : null;

        // The note about browsers that were left out of the cookie clean, one sentence
        // per reason, each naming its browsers once.
        public static string OpenBrowsersNote(IEnumerable<string> cookiesNotChecked, IEnumerable<string> nextTime,
            IEnumerable<string> skipped = null, IEnumerable<string> closedAway = null)
        {
            var parts = new List<string>();
            Action<string, IEnumerable<string>> add = (key, names) => {
                // Null and empty names are dropped, and duplicates are removed with the default
                // case-sensitive comparer, so "Edge" and "edge" would both stay. The count is
                // passed to Loc.P so the sentence can pick its plural form.
                var names2 = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
                    (names ?? new string[0]).Where(x => !string.IsNullOrEmpty(x))));
                if (names2.Count > 0) parts.Add(Loc.P(key, names2.Count, string.Join(", ", names2)));
            };
            // The order of these calls, not the order of the parameters, fixes the order of the
            // sentences in the note.
            add("Home.Tray.BrowserClosedAway", closedAway);
            add("Home.Tray.BrowserNextTime", nextTime);
            add("Home.Tray.BrowserSkipped", skipped);
            add("Home.Tray.BrowserCookiesNotChecked", cookiesNotChecked);
            // Returns null rather than an empty string when no browser was left out, so callers
            // can tell there is no note.
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }

        // Browsers out of a list of item names (BrowsersOf reads just the "name cookies" ones).
        public static IEnumerable<string> BrowsersOf(IEnumerable<string> cookieItems) =>
            (cookieItems ?? new string[0]).Where(x => x != null && x.EndsWith(" cookies", StringComparison.Ordinal)).Select(x => x.Substring(0, x.Length - " cookies".Length));

        // The first skip that was a browser holding cookies in use. Null when no such
        // skip happened.
        public static string BrowserInUse(IReadOnlyList<ScanSkip> skipped)
        {
            // Why must equal "in use" exactly. A null Item is compared as empty, so it never
            // matches.
            var s = skipped == null ? null : skipped.FirstOrDefault(x => x.Why == "in use" && (x.Item ?? "").EndsWith(" cookies", StringComparison.Ordinal));
            // Strips the suffix, so "Firefox cookies" gives "Firefox". Item can't be null here,
            // because the match above required the suffix.
            return s == null ? null : s.Item.Substring(0, s.Item.Length - " cookies".Length);
        }

        // How many things those skips cover, at least one per skip.
        public static int SkippedCount(IReadOnlyList<ScanSkip> skipped) =>
            skipped == null ? 0 : Math.Max(1, skipped.Sum(s => Math.Max(1, s.Count)));

        /// <summary>
        /// Binds the two lookups to SQLiteUtils' dictionaries, which are keyed by "&lt;browser&gt;
        /// cookies" item names.
        /// </summary>
        public static string OutcomeDescription(ResultRowState state, bool completed, bool turnedOff,
            CategoryOutcome outcome, IReadOnlyList<ScanSkip> skipped, bool timedOut) =>
            OutcomeDescription(state, completed, turnedOff, outcome, skipped, timedOut,
                item => SQLiteUtils.InBackground.ContainsKey(item), item => SQLiteUtils.OpenUnattended.ContainsKey(item));

        // What the card says under a category that wasn't checked, or that found things
        // without finishing, in priority order: switched off; no verdict at all; a
        // browser open or other skips; otherwise how the run ended.
        public static string OutcomeDescription(ResultRowState state, bool completed, bool turnedOff,
            CategoryOutcome outcome, IReadOnlyList<ScanSkip> skipped, bool timedOut, Func<string, bool> inBackground, Func<string, bool> openUnattended = null)
        {
            var skippedName = SkippedName(skipped);
            // The number of skips beyond the first. Zero means there was exactly one skip, or
            // none.
            var other = skipped == null ? 0 : Math.Max(0, skipped.Count - 1);
            var browser = BrowserInUse(skipped);
            // Looks only at the first skip's reason, unlike BrowserInUse, which searches the whole
            // list.
            var inUse = skipped != null && skipped.Count > 0 && skipped[0].Why == "in use";
            // With a single skip that is a browser's cookies in use, the note names the browser:
            // "was open" beats "running in the background", which beats plain "open". A single
            // in-use skip of anything else gives SkippedInUse. Every other case gives
            // SkippedCount, using the summed count. For example, [Edge cookies, in use] gives the
            // Edge note, while two skips of one item each give SkippedCount with 2.
            var browserNote = skippedName == null ? null
                : browser != null && other == 0
                    ? Loc.F(openUnattended != null && openUnattended(browser + " cookies") ? "Scan.Results.BrowserWasOpen"
                        : inBackground != null && inBackground(browser + " cookies") ? "Scan.Results.BrowserBackground"
                        : "Scan.Results.BrowserOpen", browser)
                : inUse && other == 0
                    ? Loc.P("Scan.Results.SkippedInUse", SkippedCount(skipped))
                    : Loc.P("Scan.Results.SkippedCount", SkippedCount(skipped));

            if (state == ResultRowState.NotChecked)
            {
                if (turnedOff) return Loc.T("Scan.Results.NotChecked.Off");
                // No verdict at all outranks any skip note.
                if (outcome == CategoryOutcome.NotChecked) return Loc.T("Scan.Results.NotChecked.NoResponse");
                // A partial outcome explains itself through its skips when there were any.
                if (outcome == CategoryOutcome.Partial)
                    return browserNote ?? Loc.T("Scan.Results.NotChecked.NoResponse");
                // Any other outcome reaching this point means the run stopped before this category
                // gave an answer.
                return Loc.T(timedOut ? "Scan.Results.NotChecked.TimedOut" : "Scan.Results.NotChecked.Unfinished");
            }
            // A Found row gets a note only when the run didn't complete or its outcome isn't the
            // enum's default value. A Found row from a finished run with the default outcome falls
            // through to null.
            if (state == ResultRowState.Found && (!completed || outcome != default(CategoryOutcome)))
            {
                if (browserNote != null) return browserNote;
                return Loc.T(timedOut ? "Scan.Results.SomeTookTooLong" : "Scan.Results.DidntFinish");
            }
            // Clean, Optional, Separate and ProLocked rows, and fully finished Found rows, carry
            // no description.
            return null;
        }

        // Pro-locked rows stay out of the result list.
        public static bool IsShown(ResultRowState s) => s != ResultRowState.ProLocked;

        // Priority: items that need removing first, optional ones next, then clean,
        // then the rest.
        public static int Order(ResultRowState s)
        {
            // Used as a sort key, so lower comes first. Found and Separate tie at 0, and
            // NotChecked and ProLocked both sort last at 3.
            switch (s)
            {
                case ResultRowState.Found: case ResultRowState.Separate: return 0;
                case ResultRowState.Optional: return 1;
                case ResultRowState.Clean: return 2;
                default: return 3;
            }
        }

        // Found software is shown as its own kind of result; any other state stays as it is.
        public static ResultRowState SoftwareState(ResultRowState usual) =>
            usual == ResultRowState.Found ? ResultRowState.Separate : usual;

        // Windows Update drivers are offered only when the search worked and returned some.
        public static bool ShowWindowsUpdateDrivers(bool turnedOff, bool searchOk, int count) =>
            !turnedOff && searchOk && count > 0;

        /// <summary>
        /// The count passes through only when the drivers are offered. A failed search or a
        /// switched-off category contributes 0, so the Drivers row isn't inflated.
        /// </summary>
        public static int WindowsUpdateDriversShown(bool turnedOff, bool searchOk, int count) =>
            ShowWindowsUpdateDrivers(turnedOff, searchOk, count) ? count : 0;

        // A clean Drivers row with Windows Update drivers on offer becomes optional.
        public static ResultRowState DriversState(ResultRowState usual, int windowsUpdateShown) =>
            usual == ResultRowState.Clean && windowsUpdateShown > 0 ? ResultRowState.Optional : usual;

        /// <summary>
        /// Each count is clamped at zero before adding, so -1 broken and 4 from Windows Update give
        /// 4.
        /// </summary>
        public static int DriversItems(int brokenCount, int windowsUpdateShown) =>
            Math.Max(0, brokenCount) + Math.Max(0, windowsUpdateShown);

        // Only a row with found drivers counts the broken ones in the headline.
        public static int DriversHeadlineCount(ResultRowState state, int brokenCount) =>
            state == ResultRowState.Found ? Math.Max(0, brokenCount) : 0;

        // A driver group is listed only while it has something in it.
        public static bool ShowDriverGroup(int count) => count > 0;

        /// <summary>
        /// Both group titles carry their count as the format argument.
        /// </summary>
        public static string DriversBrokenGroupName(int count) => Loc.F("Scan.Detail.Drivers.Group.Broken", count);
        public static string DriversWindowsUpdateGroupName(int count) => Loc.F("Scan.Detail.Drivers.Group.WindowsUpdate", count);

        /// <summary>
        /// The headline fields hold what was found; the selected fields hold what the current ticks
        /// would remove.
        /// </summary>
        public class Totals { public int HeadlineCount, SelectedCount; public long HeadlineBytes, SelectedBytes; }
        /// <summary>
        /// Shown and Bytes feed the headline totals; Selected and SelectedBytes feed the selected
        /// totals.
        /// </summary>
        public class RowNumbers { public ResultRowState State; public bool Checked, Selectable; public int Shown, Selected; public long Bytes, SelectedBytes; }

        // The two different numbers the results page carries, from the rows'
        // numbers: what was found, and what the ticks would remove.
        public static Totals Sum(IEnumerable<RowNumbers> rows)
        {
            var t = new Totals();
            foreach (var r in rows)
            {
                // One row can add to both totals, and negative values are clamped to zero. For
                // example, a Found row with Shown 10 and Bytes 500 that is ticked with Selected 4
                // and SelectedBytes 200 adds 10/500 to the headline and 4/200 to the selection. A
                // ticked Optional row adds only to the selection.
                if (r.State == ResultRowState.Found || r.State == ResultRowState.Separate)
                {
                    t.HeadlineCount += Math.Max(0, r.Shown);
                    t.HeadlineBytes += Math.Max(0L, r.Bytes);
                }
                // A ticked row adds nothing unless it is also selectable.
                if (r.Checked && r.Selectable)
                {
                    t.SelectedCount += Math.Max(0, r.Selected);
                    t.SelectedBytes += Math.Max(0L, r.SelectedBytes);
                }
            }
            return t;
        }

        // The items line a row shows. A ticked found row with only part of its items
        // selected says how many of them will be removed; every other row keeps its
        // plain count.
        public static string RowItems(ResultRowState s, int shown, bool isChecked, int selected) =>
            isChecked && s == ResultRowState.Found && selected < shown && selected > 0
                ? Loc.F("Scan.Results.Row.SomeSelected", Loc.N(selected), Loc.N(shown))
                : ItemsText(s, shown);

        // The headline count: what the found and separate rows hold.
        public static int Headline(IEnumerable<KeyValuePair<ResultRowState, int>> rows) =>
            rows.Where(r => r.Key == ResultRowState.Found || r.Key == ResultRowState.Separate).Sum(r => r.Value);

        // A clean pass: nothing found, and no category left unchecked.
        public static bool IsCleanPc(IEnumerable<KeyValuePair<ResultRowState, int>> allRows)
        {
            // The list is materialized once, because it is enumerated twice: once by Headline and
            // once by the NotChecked test.
            var all = allRows.ToList();
            return Headline(all) == 0 && !all.Any(r => r.Key == ResultRowState.NotChecked);
        }

        // The lines above the ticked rows, from what is going to be removed.
        public static Lines TotalLines(Totals t, Func<long, string> format, int cookies, IList<string> foundNames, bool anyNotChecked)
        {
            // A null totals object counts as zero bytes and zero items.
            long b = Math.Max(0L, t != null ? t.SelectedBytes : 0L);
            // The size text exists only for positive bytes, so the headline and subtitle leave out
            // space entirely at zero. Size below is still formatted, even for 0.
            var size = b > 0 ? format(b) : null;
            return new Lines
            {
                Headline = size != null ? Loc.F("Scan.Results.FreeUp", size) : null,
                Subtitle = Subtitle(b, size, cookies, foundNames, anyNotChecked),
                Summary = SelectedSummary(b, size, t != null ? t.SelectedCount : 0),
                Size = format(b),
                Count = Loc.N(t != null ? t.SelectedCount : 0)
            };
        }

        public class Lines { public string Headline, Subtitle, Summary, Size, Count; }

        // What the card says under "results are ready", in priority order: space you could
        // win back first (a number you can act on), then cookies, then plain finds. When an
        // engine didn't reach its category there is no "0 found" above to contradict, so the
        // line instead says what couldn't be checked.
        public static string Subtitle(long junkBytes, string junkSize, int cookies, IList<string> foundNames, bool anyNotChecked)
        {
            // Cookies go in as the plural count and the formatted size as the argument, in one
            // combined sentence.
            if (junkBytes > 0 && cookies > 0) return Loc.P("Engine.Results.Subtitle.SpaceAndCookies", cookies, junkSize);
            if (junkBytes > 0) return Loc.F("Engine.Results.Subtitle.Space", junkSize);
            if (cookies > 0) return Loc.P("Engine.Results.Subtitle.Cookies", cookies);
            // Blank names are dropped, so a list holding only blanks falls through to the
            // not-checked or empty line.
            var shown = (foundNames ?? new string[0]).Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (shown.Count > 0) return Loc.F("Engine.Results.Subtitle.FoundIn", JoinAnd(shown));
            // Only claim completeness when the scan reached every category: a run that stopped
            // early hasn't "looked everywhere", so it reads as not satisfied rather than
            // falsely reassuring.
            return anyNotChecked ? Loc.T("Engine.Results.Subtitle.NotChecked") : "";
        }

        // The summary: count what will go, with its size when there is one.
        public static string SelectedSummary(long bytes, string size, int items) =>
            bytes <= 0
                ? Loc.P("Engine.Results.Selected", items)
                : Loc.P("Engine.Results.SelectedSize", items, size);

        /// <summary>
        /// A single name stands alone. Otherwise every name but the last is joined with the
        /// localized separator, and the last is attached through the two-item pattern:
        /// ["A","B","C"] gives "A&lt;sep&gt;B" followed by "C". Subtitle only calls this with at
        /// least one name.
        /// </summary>
        private static string JoinAnd(IList<string> l) => l.Count == 1
            ? l[0] : Loc.F("Engine.Health.Verdict.ListTwo", string.Join(Loc.T("Engine.Trust.JoinList"), l.Take(l.Count - 1)), l[l.Count - 1]);

        // What a category's number stands for.
        public static string ItemsText(ResultRowState s, int count)
        {
            switch (s)
            {
                case ResultRowState.Found:
                case ResultRowState.Optional:
                case ResultRowState.Separate:
                    // Loc.N formats the number for the current culture.
                    return Loc.N(count);
                case ResultRowState.NotChecked: return Loc.T("Engine.Results.NotChecked");
                // A clean row shows a literal zero rather than a formatted count.
                case ResultRowState.Clean: return "0";
                // Any other state, such as ProLocked, shows no number.
                default: return "";
            }
        }

        // A row's section counts as finished when its leg reported a real outcome,
        // so a run stopped part-way can't check off its sections and finish early.
        public static bool CategoryCompleted(string key, bool engineCompleted, bool junkTimedOut, bool softwareOn, bool extraDone)
        {
            // Keys are matched as exact lowercase strings; any other key falls to the default
            // branch.
            switch (key)
            {
                // If junk timed out, its section stays unfinished even though the engine
                // completed.
                case "junk": return engineCompleted && !junkTimedOut;
                case "cookies": case "registry": return engineCompleted;
                // With software checks switched off, the section never counts as completed.
                case "software": return engineCompleted && softwareOn;
                // The section isn't done until the checks that follow the engine are.
                case "spyware": return engineCompleted && extraDone;
                // Rows with no engine behind them go by their own completion.
                default: return extraDone;
            }
        }

        // Only rows with something found start ticked.
        public static bool DefaultChecked(ResultRowState s) => s == ResultRowState.Found;
    }
}
