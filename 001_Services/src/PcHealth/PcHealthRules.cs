/*
 * Grades already-measured PC readings into status cards. Each public rule takes plain values and
 * returns a HealthResult with a card name, a level, and localized pill and phrase texts; no state
 * is shared between calls, so the rules can run in any order. Median and WindowAverage reduce
 * sample lists to the single nullable numbers the rules accept. BuildVerdict then folds a set of
 * results into one two-part sentence, ordering flagged cards by severity and then by CardOrder.
 * TopMemory and Gb format the largest memory users for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Localization;

namespace Services.PcHealth
{
    // Pure rule layer: every input is a value measured elsewhere, so each reading and threshold is testable.
    public static class PcHealthRules
    {
        /// <summary>The OS facts the Security Updates rule needs. A null means unread.</summary>
        public class OsFacts
        {
            /// <summary>
            /// Zero means the version was not read, and SecurityUpdates then returns Unknown; below
            /// 10 always grades Bad, and 11 or more goes through the end-of-service table.
            /// </summary>
            public int Major { get; set; }
            public int Build { get; set; }
            /// <summary>
            /// Matched by substring, ignoring case, for Enterprise and Education, plus an ordinal
            /// trailing "S"; null is read as an empty string.
            /// </summary>
            public string EditionId { get; set; }
            /// <summary>null = the enrolment state was unreadable.</summary>
            public bool? EsuEnrolled { get; set; }
            /// <summary>When the enrolment lapses. Only compared once enrolled.</summary>
            public DateTime EsuEnd { get; set; }
            /// <summary>End-of-service date per Windows 11 build. A build that is not listed reads as green.</summary>
            public Dictionary<int, DateTime> Win11EndOfService { get; set; }
        }

        /// <summary>`today` is injected so the day boundaries can be tested.</summary>
        public static HealthResult SecurityUpdates(OsFacts os, DateTime today)
        {
            // Checked before any other field is read, so a null object never reaches the member
            // accesses below.
            if (os == null || os.Major == 0)
            {
                return HealthResult.Unknown("Security Updates");
            }

            // Turning null into "" lets the IndexOf and EndsWith calls below run without their own
            // null checks.
            var edition = os.EditionId ?? "";

            if (os.Major < 10)
            {
                return new HealthResult { Card = "Security Updates", Level = HealthLevel.Bad,
                    Pill = Loc.T("Engine.Health.Pill.NotProtected"), Phrase = Loc.T("Engine.Health.Phrase.NoSecurityUpdates") };
            }

            // The Windows 11 path never looks at the enrolment fields, and a null table or an
            // unlisted build falls through to Good.
            if (os.Major >= 11)
            {
                // Enterprise and Education editions get one further year.
                DateTime eos;
                if (os.Win11EndOfService != null && os.Win11EndOfService.TryGetValue(os.Build, out eos))
                {
                    if (edition.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0
                        || edition.IndexOf("Education", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The year is added to a local copy of the looked-up date, so the table
                        // itself is unchanged; a day past the listed date still reads Good for
                        // these editions.
                        eos = eos.AddYears(1);
                    }
                    // Both sides are cut to the date, so the end day itself still counts as
                    // covered and Bad starts the day after.
                    if (today.Date > eos.Date)
                    {
                        return new HealthResult { Card = "Security Updates", Level = HealthLevel.Bad,
                            Pill = Loc.T("Engine.Health.Pill.NotProtected"), Phrase = Loc.T("Engine.Health.Phrase.Win11Ended") };
                    }
                }
                return HealthResult.Good("Security Updates", null);
            }

            // The case-sensitive "S" suffix is combined with a case-insensitive Enterprise match,
            // and because this return comes before the build check, such editions skip the build
            // and enrolment tests entirely.
            if (edition.EndsWith("S", StringComparison.Ordinal)
                && edition.IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return HealthResult.Good("Security Updates", null);
            }

            // Builds below this number grade Bad whatever the enrolment state says.
            if (os.Build < 19044)
            {
                return new HealthResult { Card = "Security Updates", Level = HealthLevel.Bad,
                    Pill = Loc.T("Engine.Health.Pill.NotProtected"), Phrase = Loc.T("Engine.Health.Phrase.Win10Ended") };
            }

            // An unreadable enrolment grades Unknown rather than Bad.
            if (os.EsuEnrolled == null)
            {
                return HealthResult.Unknown("Security Updates");
            }
            // Because of short-circuiting, EsuEnd is compared only when enrolment is true.
            if (os.EsuEnrolled == false || today.Date > os.EsuEnd.Date)
            {
                return new HealthResult { Card = "Security Updates", Level = HealthLevel.Bad,
                    Pill = Loc.T("Engine.Health.Pill.NotProtected"), Phrase = Loc.T("Engine.Health.Phrase.NoSecurityUpdates") };
            }
            // Subtracting whole dates leaves no fractional day. An end 60 days away gives 60 and
            // Warn, 61 gives Good, and an end falling today gives Warn with 0.
            var daysLeft = (int)(os.EsuEnd.Date - today.Date).TotalDays;
            if (daysLeft <= 60)
            {
                return new HealthResult { Card = "Security Updates", Level = HealthLevel.Warn,
                    Pill = Loc.P("Engine.Health.Pill.DaysLeft", daysLeft),
                    Phrase = Loc.P("Engine.Health.Phrase.UpdatesEndIn", daysLeft) };
            }
            return HealthResult.Good("Security Updates", Loc.T("Engine.Health.Pill.Protected"));
        }

        /// <summary>Names the Windows 11 blockers found in the reason tokens, joined as a list. Null when there
        /// is no reason at all; the generic text when no token is recognised.</summary>
        public static string Win11Blocker(string redReason)
        {
            // Null and whitespace-only reasons collapse to empty, and the check below then returns
            // null for them.
            var reason = (redReason ?? "").Trim();
            // The literal None, in any case, is treated the same as having no reason at all.
            if (reason.Length == 0 || reason.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var parts = new List<string>();
            // Splitting on space, comma and semicolon with empty entries removed keeps runs such
            // as ",," from producing tokens.
            foreach (var raw in reason.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var token = raw.ToLowerInvariant();
                // The first matching test wins, so a token such as "uefidisk" maps to the secure
                // boot text only because that test comes before the disk test.
                var part = token.StartsWith("cpu") ? Loc.T("Engine.Health.Win11.Cpu")
                    : token.StartsWith("tpm") ? Loc.T("Engine.Health.Win11.Tpm")
                    : token.Contains("secureboot") || token.Contains("uefi") ? Loc.T("Engine.Health.Win11.SecureBoot")
                    : token.StartsWith("memory") ? Loc.T("Engine.Health.Win11.Memory")
                    : token.Contains("drive") || token.Contains("disk") ? Loc.T("Engine.Health.Win11.Disk")
                    : null;
                // Duplicates are dropped and first-seen order is kept: "TPM tpm2 CPU" yields the
                // TPM text and then the CPU text.
                if (part != null && !parts.Contains(part))
                {
                    parts.Add(part);
                }
            }
            // When tokens exist but none is recognised, the generic text is returned instead of
            // null, so a caller can still tell this case apart from having no reason.
            return parts.Count == 0 ? Loc.T("Engine.Health.Win11.Generic")
                : String.Join(Loc.T("Engine.Trust.JoinList"), parts);
        }

        public static HealthResult WindowsUpdate(int? daysSinceLastInstall, bool updatesWaiting)
        {
            if (daysSinceLastInstall == null)
            {
                // Without a day count, waiting updates still read as "updates are waiting".
                if (updatesWaiting)
                {
                    return new HealthResult { Card = "Windows Update", Level = HealthLevel.Warn,
                        Pill = Loc.T("Engine.Health.Pill.Waiting"), Phrase = Loc.T("Engine.Health.Phrase.UpdatesWaiting") };
                }
                return HealthResult.Unknown("Windows Update");
            }
            // A negative count is clamped to 0, so it grades as freshly updated.
            var d = Math.Max(0, daysSinceLastInstall.Value);
            // Age is checked before the waiting flag. 61 days gives Bad and 31 gives Warn, both
            // with a day-count pill even if updates wait; 30 or fewer falls through to the waiting
            // check.
            if (d > 60)
            {
                return new HealthResult { Card = "Windows Update", Level = HealthLevel.Bad,
                    Pill = Loc.P("Engine.Health.Pill.Days", d), Phrase = Loc.P("Engine.Health.Phrase.NotUpdated", d) };
            }
            if (d > 30)
            {
                return new HealthResult { Card = "Windows Update", Level = HealthLevel.Warn,
                    Pill = Loc.P("Engine.Health.Pill.Days", d), Phrase = Loc.P("Engine.Health.Phrase.NotUpdated", d) };
            }
            if (updatesWaiting)
            {
                return new HealthResult { Card = "Windows Update", Level = HealthLevel.Warn,
                    Pill = Loc.T("Engine.Health.Pill.Waiting"), Phrase = Loc.T("Engine.Health.Phrase.UpdatesWaiting") };
            }
            return HealthResult.Good("Windows Update", null);
        }

        public static HealthResult Startup(double? latestSeconds, double? usualSeconds)
        {
            if (latestSeconds == null)
            {
                return HealthResult.Unknown("Startup Time");
            }
            var latest = latestSeconds.Value;
            // Over 120 seconds is Bad no matter what the usual time is.
            if (latest > 120)
            {
                return new HealthResult { Card = "Startup Time", Level = HealthLevel.Bad,
                    Pill = Loc.T("Engine.Health.Pill.Slow"), Phrase = Loc.T("Engine.Health.Phrase.StartsSlow") };
            }
            // Good when the latest time is at most 30 seconds or at most 20% above usual. With
            // usual 50, the limit is 60, so 58 is Good and 65 is Warn; with no usual value,
            // anything from 30 to 120 seconds is Warn.
            if (latest <= 30 || (usualSeconds != null && latest <= usualSeconds.Value * 1.2))
            {
                return HealthResult.Good("Startup Time", null);
            }
            return new HealthResult { Card = "Startup Time", Level = HealthLevel.Warn,
                Pill = Loc.T("Engine.Health.Pill.Slower"), Phrase = Loc.T("Engine.Health.Phrase.StartsSlower") };
        }

        public static double? Median(IEnumerable<double> values)
        {
            // A null sequence counts as empty, and sorting works on a new list, so the caller's
            // order is untouched.
            var v = (values ?? Enumerable.Empty<double>()).OrderBy(x => x).ToList();
            if (v.Count == 0)
            {
                return null;
            }
            // An odd count takes the middle value and an even count averages the two middle ones:
            // {4,1,3,2} sorts to 1,2,3,4 and gives 2.5.
            return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2.0;
        }

        public static HealthResult Stability(int crashesThisWeek, int blueScreensThisWeek, double? daysSinceRestart)
        {
            // Precedence runs from blue screens to crash count to uptime, so one blue screen plus
            // ten crashes reports only the blue screen.
            if (blueScreensThisWeek > 0)
            {
                return new HealthResult { Card = "Stability", Level = HealthLevel.Bad,
                    Pill = Loc.T("Engine.Health.Pill.BlueScreen"), Phrase = Loc.P("Engine.Health.Phrase.BlueScreens", blueScreensThisWeek) };
            }
            if (crashesThisWeek >= 6)
            {
                return new HealthResult { Card = "Stability", Level = HealthLevel.Bad,
                    Pill = Loc.P("Engine.Health.Pill.Crashes", crashesThisWeek), Phrase = Loc.P("Engine.Health.Phrase.Crashes", crashesThisWeek) };
            }
            if (crashesThisWeek >= 2)
            {
                return new HealthResult { Card = "Stability", Level = HealthLevel.Warn,
                    Pill = Loc.P("Engine.Health.Pill.Crashes", crashesThisWeek), Phrase = Loc.P("Engine.Health.Phrase.Crashes", crashesThisWeek) };
            }
            // Only a strict excess over 14 days warns; the shown count is truncated, so 14.9 days
            // warns with a pill of 14.
            if (daysSinceRestart != null && daysSinceRestart.Value > 14)
            {
                return new HealthResult { Card = "Stability", Level = HealthLevel.Warn,
                    Pill = Loc.P("Engine.Health.Pill.Days", (int)daysSinceRestart.Value), Phrase = Loc.P("Engine.Health.Phrase.NoRestart", (int)daysSinceRestart.Value) };
            }
            return HealthResult.Good("Stability", null);
        }

        public static HealthResult Battery(long designCapacity, long fullChargeCapacity)
        {
            // A zero or negative value on either side grades Unknown, which also rules out
            // dividing by zero.
            if (designCapacity <= 0 || fullChargeCapacity <= 0)
            {
                return HealthResult.Unknown("Battery");
            }
            // Full charge is capped at design, so health never exceeds 100. With design 50000, a
            // full charge of 41000 gives 82 and Good, 35000 gives 70 and Warn, and 29000 gives 58
            // and Bad.
            var health = 100.0 * Math.Min(fullChargeCapacity, designCapacity) / designCapacity;
            if (health >= 80)
            {
                return HealthResult.Good("Battery", null);
            }
            if (health >= 60)
            {
                return new HealthResult { Card = "Battery", Level = HealthLevel.Warn, Pill = Loc.T("Engine.Health.Pill.Worn"), Phrase = Loc.T("Engine.Health.Phrase.BatteryWorn") };
            }
            return new HealthResult { Card = "Battery", Level = HealthLevel.Bad, Pill = Loc.T("Engine.Health.Pill.Weak"), Phrase = Loc.T("Engine.Health.Phrase.BatteryWeak") };
        }

        /// <summary>The battery's remaining capacity as a whole percent, (full÷design)×100 capped at 100;
        /// 0 when the design capacity is unknown.</summary>
        public static int BatteryPercent(long design, long full)
        {
            // This rounds to the nearest percent while Battery compares the unrounded ratio, so
            // 79.6% shows as 80 yet still grades Warn.
            return design > 0 ? (int)Math.Round(100.0 * Math.Min(full, design) / design) : 0;
        }

        public static HealthResult Drives(IEnumerable<string> verdicts)
        {
            // Verdict strings must match exactly, case included, and the worst one wins; an empty
            // list or one with only unrecognised strings grades Unknown.
            var v = (verdicts ?? Enumerable.Empty<string>()).ToList();
            if (v.Any(x => x == "Bad"))
            {
                return new HealthResult { Card = "Drives", Level = HealthLevel.Bad,
                    Pill = Loc.T("Engine.Health.Pill.Failing"), Phrase = Loc.T("Engine.Health.Phrase.DriveFailing") };
            }
            if (v.Any(x => x == "Caution"))
            {
                return new HealthResult { Card = "Drives", Level = HealthLevel.Warn,
                    Pill = Loc.T("Engine.Health.Pill.Caution"), Phrase = Loc.T("Engine.Health.Phrase.DriveWear") };
            }
            if (v.Any(x => x == "Good"))
            {
                return HealthResult.Good("Drives", null);
            }
            return HealthResult.Unknown("Drives");
        }

        /// <summary>A 5-minute average of 90 or more is very high; 70–90 is high.</summary>
        public static HealthResult Processor(double? avg5Min)
        {
            if (avg5Min == null)
            {
                return HealthResult.Unknown("Processor");
            }
            // Boundaries are inclusive: exactly 90 is Bad and exactly 70 is Warn.
            if (avg5Min.Value >= 90)
            {
                return new HealthResult { Card = "Processor", Level = HealthLevel.Bad,
                    Pill = Loc.T("Engine.Health.Pill.VeryHigh"), Phrase = Loc.T("Engine.Health.Phrase.CpuVeryBusy") };
            }
            if (avg5Min.Value >= 70)
            {
                return new HealthResult { Card = "Processor", Level = HealthLevel.Warn,
                    Pill = Loc.T("Engine.Health.Pill.High"), Phrase = Loc.T("Engine.Health.Phrase.CpuBusy") };
            }
            return HealthResult.Good("Processor", null);
        }

        public static HealthResult Memory(double? avg15Min)
        {
            if (avg15Min == null)
            {
                return HealthResult.Unknown("Memory");
            }
            // Memory uses its own inclusive limits, 92 for Bad and 80 for Warn, on a 15-minute
            // average rather than the processor's 5-minute one.
            if (avg15Min.Value >= 92)
            {
                return new HealthResult { Card = "Memory", Level = HealthLevel.Bad,
                    Pill = Loc.T("Engine.Health.Pill.VeryHigh"), Phrase = Loc.T("Engine.Health.Phrase.MemoryFull") };
            }
            if (avg15Min.Value >= 80)
            {
                return new HealthResult { Card = "Memory", Level = HealthLevel.Warn,
                    Pill = Loc.T("Engine.Health.Pill.High"), Phrase = Loc.T("Engine.Health.Phrase.MemoryHigh") };
            }
            return HealthResult.Good("Memory", null);
        }

        // 8.5 GiB: PCs with more memory than this are never told they need more.
        private const long ByteSaturationBar = 9126805504L;

        /// <summary>True when the PC has no more than 8.5 GiB of memory and memory was high on each of the
        /// last seven days, today included.</summary>
        public static bool NeedsMoreMemory(IEnumerable<DateTime> highDays, DateTime today, long totalBytes)
        {
            // A total of zero or less never asks for more memory; exactly 8.5 GiB still qualifies.
            if (totalBytes <= 0 || totalBytes > ByteSaturationBar)
            {
                return false;
            }
            // Times are cut to dates and put in a set, so several readings on one day count as a
            // single high day.
            var days = new HashSet<DateTime>((highDays ?? Enumerable.Empty<DateTime>()).Select(d => d.Date));
            // Today and the six days before it must all be present; a single missing day, such as
            // yesterday, returns false.
            for (var i = 0; i < 7; i++)
            {
                if (!days.Contains(today.Date.AddDays(-i)))
                {
                    return false;
                }
            }
            return true;
        }

        public static HealthResult Storage(long totalBytes, long freeBytes)
        {
            if (totalBytes <= 0)
            {
                return HealthResult.Unknown("Storage");
            }
            // Either the percent limit or the absolute free-space limit triggers. A 1000 GB drive
            // with 40 GB free is 96% used and grades Bad, while a 64 GiB drive with 15 GiB free is
            // only about 77% used but still warns for being under 20 GiB.
            var used = 100.0 * (totalBytes - freeBytes) / totalBytes;
            if (used >= 95 || freeBytes < 5368709120L) // 5 GiB
            {
                return new HealthResult { Card = "Storage", Level = HealthLevel.Bad,
                    Pill = Loc.T("Engine.Health.Pill.AlmostFull"), Phrase = Loc.T("Engine.Health.Phrase.DiskFull") };
            }
            if (used >= 85 || freeBytes < 21474836480L) // 20 GiB
            {
                return new HealthResult { Card = "Storage", Level = HealthLevel.Warn,
                    Pill = Loc.T("Engine.Health.Pill.LowSpace"), Phrase = Loc.T("Engine.Health.Phrase.DiskLow") };
            }
            return HealthResult.Good("Storage", null);
        }

        /// <summary>
        /// Breaks ties in BuildVerdict by this order. The names are matched with Array.IndexOf, so
        /// they must equal the Card strings exactly; unlisted cards sort last.
        /// </summary>
        public static readonly string[] CardOrder = new[]
        {
            "Security Updates", "Windows Update", "Stability", "Drives", "Storage", "Memory", "Processor", "Startup Time", "Battery",
        };

        /// <summary>One composed verdict: a bold lead-in and a regular tail that together read as a single
        /// sentence, or AllGood when no card is flagged.</summary>
        public class Verdict
        {
            public bool AllGood { get; set; }
            public string Bold { get; set; }
            public string Rest { get; set; }
        }

        public static Verdict BuildVerdict(IEnumerable<HealthResult> results)
        {
            // Null sequences and null entries are dropped before anything is counted.
            var all = (results ?? Enumerable.Empty<HealthResult>()).Where(r => r != null).ToList();
            // Bad cards come before the rest, then CardOrder applies, so a Warn for Storage is
            // listed after a Bad for Battery.
            var flagged = all.Where(r => r.Flagged)
                .OrderBy(r => r.Level == HealthLevel.Bad ? 0 : 1)
                .ThenBy(r => { var i = Array.IndexOf(CardOrder, r.Card); return i >= 0 ? i : 99; })
                .ToList();
            if (flagged.Count == 0)
            {
                // Rest stays empty when no card graded Good, for example when every card is
                // Unknown.
                return new Verdict
                {
                    AllGood = true,
                    Bold = Loc.T("Engine.Health.Verdict.AllGood"),
                    Rest = all.Count(r => r.Level == HealthLevel.Good) > 0 ? Loc.T("Engine.Health.Verdict.EveryCheckPassed") : ""
                };
            }
            // A flagged card without a phrase gets a generic sentence that uses its lower-cased
            // card name.
            var phrases = flagged.Select(r => r.Phrase ?? Loc.F("Engine.Health.Phrase.CardNeedsAttention", r.Card.ToLowerInvariant())).ToList();
            string worn;
            // One phrase is used as is, two use the pair template, and three or more join all but
            // the last with the list separator, then pass the last one separately to the many
            // template.
            if (phrases.Count == 1)
            {
                worn = phrases[0];
            }
            else if (phrases.Count == 2)
            {
                worn = Loc.F("Engine.Health.Verdict.ListTwo", phrases[0], phrases[1]);
            }
            else
            {
                worn = Loc.F("Engine.Health.Verdict.ListMany", String.Join(Loc.T("Engine.Trust.JoinList"), phrases.Take(phrases.Count - 1)), phrases.Last());
            }
            // The tail that says the other checks are fine is chosen only when at least one card
            // actually graded Good.
            var anyHealthy = all.Any(r => r.Level == HealthLevel.Good);
            return new Verdict
            {
                Bold = Loc.P("Engine.Health.Verdict.NeedAttention", flagged.Count),
                Rest = anyHealthy ? Loc.F("Engine.Health.Verdict.RestOthersGood", Capitalize(worn)) : Loc.F("Engine.Health.Verdict.Rest", Capitalize(worn))
            };
        }

        private static string Capitalize(string s)
        {
            // Only the first character is upper-cased, using Loc.Culture, and null or empty
            // strings are returned unchanged.
            return String.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], Loc.Culture).ToString() + s.Substring(1);
        }

        public static string TopMemory(
            IEnumerable<Tuple<string /*name*/, long /*bytes*/, int /*instances*/>> programs, int top = 3)
        {
            // Null tuples and nameless entries are dropped. Names group without regard to case and
            // keep the first spelling, bytes are summed, and instance counts below 1 count as 1:
            // entries (app, 500 MB, 3) and (App, 300 MB, 0) merge into app with 800 MB and 4
            // copies.
            var entries = (programs ?? Enumerable.Empty<Tuple<string, long, int>>())
                .Where(p => p != null && !String.IsNullOrEmpty(p.Item1))
                .GroupBy(p => p.Item1, StringComparer.OrdinalIgnoreCase)
                .Select(g => new
                {
                    Name = g.First().Item1,
                    Bytes = g.Sum(p => p.Item2),
                    Copies = g.Sum(p => Math.Max(1, p.Item3)),
                })
                .OrderByDescending(x => x.Bytes)
                .Take(top)
                .Select(x => x.Copies > 1
                    ? Loc.P("Engine.Health.TopMemory.Copies", x.Copies, x.Name, Gb(x.Bytes))
                    : Loc.F("Engine.Health.TopMemory.One", x.Name, Gb(x.Bytes)))
                .ToList();
            // With no usable entries, the join gives an empty string.
            return String.Join(" · ", entries);
        }

        public static string Gb(long bytes)
        {
            // Below 0.95 GiB the size is shown in whole MiB, never less than 1. For example,
            // 1,000,000,000 bytes is about 0.93 GiB and shows as 954 MB.
            var gib = bytes / 1073741824.0;
            return gib >= 0.95 ? Loc.F("Engine.Health.Gb", gib) : Loc.F("Engine.Health.Mb", Math.Max(1, (int)Math.Round(bytes / 1048576.0)));
        }

        /// <summary>Average of the samples inside the window. Null when the buffer does not reach back to the
        /// window's start, when no sample falls inside it, or when the samples have a gap of more than two minutes.</summary>
        public static double? WindowAverage(
            IList<KeyValuePair<DateTime, double>> samples, DateTime now, TimeSpan window, TimeSpan? slack = null)
        {
            if (samples == null || samples.Count == 0)
            {
                return null;
            }
            var from = now - window;
            var tolerance = slack ?? TimeSpan.FromSeconds(45);
            // The oldest sample must fall no later than 45 seconds after the window start by
            // default: with a 5-minute window, a buffer only 4 minutes deep returns null.
            if (samples.Min(s => s.Key) > from + tolerance)
            {
                return null;
            }
            // Both ends are inclusive, and samples stamped after now are ignored.
            var inWindow = samples.Where(s => s.Key >= from && s.Key <= now).Select(s => s.Value).ToList();
            if (inWindow.Count == 0)
            {
                return null;
            }
            // An old average must not keep the verdict alive through a later pause in sampling.
            var times = samples.Where(s => s.Key >= from - tolerance && s.Key <= now).Select(s => s.Key).OrderBy(t => t).ToList();
            // The gap scan includes samples up to one tolerance before the window start, so a
            // pause that crosses the start is still caught; only gaps longer than two minutes
            // reject.
            for (var i = 1; i < times.Count; i++)
            {
                if (times[i] - times[i - 1] > TimeSpan.FromMinutes(2))
                {
                    return null;
                }
            }
            // The times list cannot be empty here, because the in-window samples are a subset of
            // it. The newest sample must still be within two minutes of now.
            if (now - times.Last() > TimeSpan.FromMinutes(2))
            {
                return null;
            }
            // This is a plain mean of the in-window values, not weighted by the time between
            // samples.
            return inWindow.Average();
        }
    }
}
