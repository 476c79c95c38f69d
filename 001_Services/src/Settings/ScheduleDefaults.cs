/*
 * Turns saved scan-schedule settings into what the scheduler options offer, and turns choices back
 * into settings. Decide picks the effective scan mode from the saved value and the edition. The
 * action helpers map between dropdown positions and the action codes 1 and 3, treating 2 as 3.
 * ScanTaskArguments turns an action into the scheduled task's command line. ScheduleChoices builds
 * the frequency, start-date and time lists so that a saved value is shown even when it is not a
 * standard step, and converts between minutes since midnight and 12-hour clock parts.
 */
using System;

namespace Services.Settings
{
    /// <summary>
    /// First-run scan-schedule defaults and how they are read back.
    /// The caller passes <paramref name="isPro"/> in, so no locale or UI
    /// lookup is needed here.
    /// </summary>
    public static class ScheduleDefaults
    {
        // ScanMode values: "auto" (app manages the schedule),
        // "custom" (UI drives it), null/""/"manual" (never scheduled).
        public const string Auto = "auto";
        public const string Custom = "custom";

        /// <summary>
        /// Decide the effective ScanMode when loading settings.
        /// <paramref name="savedMode"/> is the raw persisted value; anything other
        /// than "auto" or "custom" means "not set yet". Precedence:
        /// saved "auto"/"custom" always wins; Free = never scheduled;
        /// Pro + a schedule the user already saved = "custom"; Pro fresh = "auto".
        /// </summary>
        public static string Decide(string savedMode, bool isPro, bool userSavedSchedule)
        {
            // Only these two exact, case-sensitive strings are kept; "Auto" or "manual" falls
            // through and is treated as not set.
            if (savedMode == Auto || savedMode == Custom)
                return savedMode;
            if (!isPro)
                return null;                 // Free never auto-schedules
            // Example: Decide("manual", true, true) gives "custom", and Decide(null, true, false)
            // gives "auto".
            return userSavedSchedule ? Custom : Auto;
        }

        // Dropdown entries in order: 1 = scan and fix, 3 = scan only.
        // An index outside the list falls back to the first entry.
        private static readonly int[] Actions = { 1, 3 };

        public static int ActionForIndex(int index)
        {
            // Example: index 1 gives 3, while index 5 or -1 gives 1.
            return index >= 0 && index < Actions.Length ? Actions[index] : Actions[0];
        }

        public static int IndexForAction(int action)
        {
            // 2 (notify) counts as scan only.
            int i = Array.IndexOf(Actions, NotifyAsScanOnly(action));
            // Example: action 2 becomes 3 and lands at index 1; an unknown action such as 4
            // selects index 0.
            return i >= 0 ? i : 0;
        }

        public static int NotifyAsScanOnly(int action)
        {
            return action == 2 ? 3 : action;
        }

        // Command line for the scheduled scan task; any action but 1 only scans.
        // --idle only joins when asked.
        public static string ScanTaskArguments(int action, bool whenIdle)
        {
            string a = "/startscan";
            // Example: action 3 with whenIdle gives "/startscan --scanonly --idle --scan-all", and
            // action 2 also gets --scanonly.
            if (action != 1)
                a += " --scanonly";
            if (whenIdle)
                a += " --idle";
            return a + " --scan-all";       // all drives
        }
    }
    /// <summary>
    /// What the scan-frequency, start-date and time dropdowns offer.
    /// </summary>
    public static class ScheduleChoices
    {
        /// <summary>How often a scan repeats, in days.</summary>
        public static readonly int[] Intervals = { 1, 2, 3, 4, 5, 6, 7, 14, 30 };

        /// <summary>
        /// Binds a value to its display text; ToString returns Label so a list control shows the
        /// label without extra binding.
        /// </summary>
        public class Choice<T>
        {
            public T Value { get; set; }

            /// <summary>Shown as-is, so localised wording belongs in here.</summary>
            public string Label { get; set; } = "";

            public override string ToString() => Label;
        }

        public static System.Collections.Generic.List<Choice<int>> IntervalChoices(int saved)
        {
            var values = System.Linq.Enumerable.ToList(Intervals);
            // Zero and negative saved values are dropped; for example, a saved 10 is inserted
            // between 7 and 14 after the sort.
            if (saved >= 1 && !values.Contains(saved))     // keep a saved value that isn't listed
            {
                values.Add(saved);
                values.Sort();
            }
            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(values, d => new Choice<int> { Value = d, Label = IntervalLabel(d) }));
        }

        public static string IntervalLabel(int days)
        {
            switch (days)
            {
                case 1: return Services.Localization.Loc.T("Options.Scheduler.Every.Day");
                case 7: return Services.Localization.Loc.T("Options.Scheduler.Every.Week");
                case 14: return Services.Localization.Loc.T("Options.Scheduler.Every.TwoWeeks");
                // Every other count, such as 3 or 30, uses the count-based text with the day count
                // passed in.
                default: return Services.Localization.Loc.P("Options.Scheduler.Every.Days", days);
            }
        }

        /// <summary>Today plus the next 14 days, Today and Tomorrow
        /// spelt out, the rest shown as weekday and day of month.</summary>
        public static System.Collections.Generic.List<Choice<System.DateTime>> StartChoices(
            System.DateTime today, System.DateTime saved, System.Globalization.CultureInfo culture)
        {
            // Time of day is stripped so the comparison with today.AddDays(14) works on whole days
            // only.
            today = today.Date; saved = saved.Date;
            var list = new System.Collections.Generic.List<Choice<System.DateTime>>();
            // Offsets 0 to 14 give fifteen consecutive days, so a saved date within that range
            // already has an entry.
            for (int offset = 0; offset < 15; offset++)
            {
                var day = today.AddDays(offset);
                list.Add(new Choice<System.DateTime>
                {
                    Value = day,
                    Label = offset == 0 ? Services.Localization.Loc.T("Options.Scheduler.Start.Today")
                        : offset == 1 ? Services.Localization.Loc.T("Options.Scheduler.Start.Tomorrow")
                        : day.ToString("ddd, ", culture) + day.ToString(culture.DateTimeFormat.MonthDayPattern, culture)
                });
            }
            // A saved date that is today or earlier, or within the fifteen days, adds nothing. A
            // later date is appended last, so the list stays in date order, and it uses the
            // culture's short date format.
            if (saved > today.AddDays(14))          // a saved date past the listed days joins the list
                list.Add(new Choice<System.DateTime> { Value = saved, Label = saved.ToString("d", culture) });
            return list;
        }

        public static System.DateTime StartFor(System.DateTime today, System.DateTime saved)
        {
            // Example: with today the 10th, a saved 8th gives the 10th and a saved 12th stays the
            // 12th; both results have no time of day.
            return saved.Date < today.Date ? today.Date : saved.Date;   // a past date moves to today
        }

        /// <summary>Thirty-minute steps through the day, formatted by the culture.
        /// A saved time off the steps joins the list.</summary>
        public static System.Collections.Generic.List<Choice<int>> TimeChoices(
            int savedMinutes, System.Globalization.CultureInfo culture)
        {
            // 1440 / 30 = 48 entries: 0, 30, … 1410.
            var values = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Range(0, 24 * 60 / 30), i => i * 30));
            // Out-of-range values such as -5 or 1440 are left out. For example, 605 (10:05) is
            // inserted between 600 and 630.
            if (savedMinutes >= 0 && savedMinutes < 24 * 60 && !values.Contains(savedMinutes))
            {
                values.Add(savedMinutes);
                values.Sort();
            }
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(values,
                x => new Choice<int> { Value = x, Label = new System.DateTime().AddMinutes(x).ToString("t", culture) }));
        }

        /// <summary>12-hour clock parts (e.g. 12:00 "PM") to minutes since midnight.</summary>
        public static int ToMinutes(int hour12, int minute, string ampm)
        {
            // Invalid parts give noon (720) rather than an error.
            if (hour12 < 1 || hour12 > 12 || minute < 0 || minute > 59) return 12 * 60;
            // Any text containing "PM" in any letter case counts as afternoon; null, empty or
            // anything else counts as morning.
            bool pm = (ampm ?? "").IndexOf("PM", StringComparison.OrdinalIgnoreCase) >= 0;
            // Hour 12 maps to 0 before the PM offset: (12, 30, "AM") gives 30, (12, 0, "PM") gives
            // 720, and (1, 15, "pm") gives 795.
            return ((hour12 % 12) + (pm ? 12 : 0)) * 60 + minute;
        }

        /// <summary>Minutes since midnight back to (hour12, minute, AM/PM).</summary>
        public static Tuple<int, int, string> FromMinutes(int minutes)
        {
            // Wraps any integer into 0–1439; for example, -30 gives 1410 and 1440 gives 0.
            minutes = ((minutes % (24 * 60)) + 24 * 60) % (24 * 60);
            int h = minutes / 60, m = minutes % 60;
            // Example: 1410 gives (11, 30, "PM"), and 0 gives (12, 0, "AM").
            return Tuple.Create(h % 12 == 0 ? 12 : h % 12, m, h < 12 ? "AM" : "PM");
        }

        /// <summary>"If the scan is missed": 1 = run after startup, 3 = wait for
        /// the next scheduled time.</summary>
        public static int MissedAction(bool runAfterStartup) => runAfterStartup ? 1 : 3;
        /// <summary>
        /// Only 3 means wait; any other code, such as 2 or 0, counts as running after startup.
        /// </summary>
        public static bool RunsAfterStartup(int missedAction) => missedAction != 3;
    }
}
