/*
 * Holds the records and rules for compacting registry hives. Targets lists the hive files that may
 * be rewritten, and Blockers gathers the conditions that stop a run. CheckCopy compares key and
 * value counts from walks of the live hive, the compacted copy and an optional second survey,
 * using critical subtrees and CountsMatch to decide whether the copy can be used. Worth and
 * SavedPercent judge the size gain, the result classes carry the outcome to the caller, and
 * CompactState is the record that NextAllowedUtc and the undo rules read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;

namespace Services.Tuneup
{
    // One hive we may rewrite.
    public class HiveTarget
    {
        /// <summary>
        /// Id is the short lowercase name that CriticalSubtrees matches exactly, such as "system"
        /// or "software"; KeyPath is where the hive is mounted and FilePath is the file on disk.
        /// </summary>
        public string Id { get; set; } = "";
        public string KeyPath { get; set; } = "";
        public string FilePath { get; set; } = "";
    }

    public class HiveSkip
    {
        /// <summary>
        /// Targets records each user hive it could not name with Reason "unknown".
        /// </summary>
        public string Id { get; set; } = "";
        public string Reason { get; set; } = "";
    }

    // One pass over a hive: every key and value that survived the walk.
    public class HiveCounts
    {
        public long Keys;
        public long Values;
        public long Denied;   // access denied — skipped, never fatal
        public long Errors;   // hive unreadable — the copy cannot be trusted

        // Critical subtrees (name-relative paths) and the count under each,
        // gathered during the same walk.
        public Dictionary<string, int> Collected = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public override string ToString()
        {
            return Keys + " keys, " + Values + " values, " + Denied + " denied, " + Errors + " errors, "
                + Collected.Count + " critical keys";
        }
    }

    // The outcome of a hive comparison, in permille of the expected count.
    public class CopyVerdict
    {
        // null = usable; otherwise missing / counts / unreadable
        public string Reason { get; set; }
        /// <summary>
        /// Derived from Reason alone. CheckCopy leaves Reason null only when the copy is readable,
        /// keeps every critical subtree and passes CountsMatch.
        /// </summary>
        public bool Ok { get { return Reason == null; } }

        /// <summary>
        /// 1000 means the copy holds exactly the expected count. CheckCopy caps both figures at
        /// 9999.
        /// </summary>
        public int KeysPermille { get; set; }
        public int ValuesPermille { get; set; }
        /// <summary>
        /// Taken from the copy walk's Errors; any non-zero value makes the verdict unreadable.
        /// </summary>
        public long UnreadableValues { get; set; }
        public List<string> Missing { get; set; } = new List<string>();

        // Critical subtrees missing from the copy that the second survey
        // did not see either.
        public List<string> Volatile { get; set; } = new List<string>();

        public string Detail { get; set; }
    }

    // One hive's share: its size now, its size after, and the verdict.
    public class HiveResult
    {
        public HiveTarget Target { get; set; } = new HiveTarget();
        public long Before { get; set; }
        /// <summary>
        /// Null when no copy was produced, which SavedPercent and CompactResult.UsedAfter treat as
        /// no saving.
        /// </summary>
        public long? After { get; set; }
        public bool Used { get; set; }
        public CopyVerdict Check { get; set; }

        /// <summary>
        /// A result that was never checked (Check null) is not refused.
        /// </summary>
        public bool Refused { get { return Check != null && !Check.Ok; } }

        // percent saved — 0 unless a smaller copy was produced
        public int SavedPercent
        {
            get { return !After.HasValue ? 0 : CompactRules.SavedPercent(Before, After.Value); }
        }
    }

    // Everything the confirmation dialog needs.
    public class CompactPreview
    {
        public List<HiveResult> Hives { get; set; } = new List<HiveResult>();
        public List<HiveSkip> Skipped { get; set; } = new List<HiveSkip>();
        public List<CompactBlocker> Blockers { get; set; } = new List<CompactBlocker>();
        public CompactState State { get; set; } = new CompactState();
        public string Drive { get; set; } = "";
        public long NeededBytes { get; set; }
        public DateTime? NextAllowedUtc { get; set; }

        public long TotalBytes
        {
            // Sums Before over every listed hive, whether or not it was used.
            get { return Hives.Sum(h => h.Before); }
        }

        public bool CanRun
        {
            get { return Blockers.Count == 0; }
        }

        public bool CompactWaitingForRestart
        {
            get
            {
                // True only when WaitingForRestart is the first blocker and no undo is scheduled.
                // Blockers adds NothingToCompact ahead of it, so this also means there are hives
                // to compact; the test relies on that order.
                return Blockers.Count > 0
                    && Blockers[0] == CompactBlocker.WaitingForRestart
                    && (State == null || !State.UndoScheduledUtc.HasValue);
            }
        }
    }

    // The full-path outcome.
    public class CompactResult
    {
        public CompactOutcome Outcome { get; set; }
        public List<HiveResult> Hives { get; set; } = new List<HiveResult>();
        public CompactBlocker? Blocker { get; set; }
        public string FailedHive { get; set; }
        public string Detail { get; set; }

        public List<string> ScheduledIds { get; set; } = new List<string>();
        public string RescueId { get; set; }

        public long UsedBefore
        {
            get { return Hives.Where(h => h.Used).Sum(h => h.Before); }
        }

        public long UsedAfter
        {
            // A used hive without an After size counts at its Before size and adds nothing to the
            // saving.
            get { return Hives.Where(h => h.Used).Sum(h => h.After ?? h.Before); }
        }
    }

    // --- The durable record. ---
    public class CompactState
    {
        /// <summary>
        /// LastScheduledUtc is the point that NextAllowedUtc measures the monthly limit from.
        /// </summary>
        public DateTime? LastScheduledUtc { get; set; }
        public DateTime? LastCheckUtc { get; set; }
        public string RescueId { get; set; }
        public DateTime? UndoScheduledUtc { get; set; }
        public List<CompactStateHive> Hives { get; set; } = new List<CompactStateHive>();
        public List<string> WaitFiles { get; set; } = new List<string>();
    }

    public class CompactStateHive
    {
        public string Id { get; set; } = "";
        public string FilePath { get; set; } = "";
        public long Before { get; set; }
        public long After { get; set; }
    }

    public static class CompactRules
    {
        /// <summary>
        /// The threshold that Worth applies.
        /// </summary>
        public const int MinSavedPercent = 10;
        public const long SpaceMargin = 64L * 1024 * 1024;
        public const int MinReadBackPercent = 99;

        /// <summary>
        /// Undo returns TooOld only once strictly more than this has passed, so exactly seven days
        /// is still Available.
        /// </summary>
        public static readonly TimeSpan UndoWindow = TimeSpan.FromDays(7);

        // Never rewritten.
        public static readonly string[] NeverTouched = { "sam", "security", "bcd", "components", "drivers", "elam", "otherusers" };

        public enum UndoStatus
        {
            WaitingForRestart,
            Available,
            TooOld,
            FilesGone,
        }

        // The hives we may rewrite, as HiveTarget entries. A hive that cannot
        // be named for certain is skipped itemised (reason "unknown") instead
        // of being guessed.
        public static List<HiveTarget> Targets(
            string userSid, string userProfile, string localAppData,
            string configDir, List<HiveSkip> skipped = null)
        {
            var t = new List<HiveTarget>();
            // The user hives need the SID and their folder. A SID X gives keys HKU\X and
            // HKU\X_Classes.
            if (!string.IsNullOrEmpty(userSid) && !string.IsNullOrEmpty(userProfile))
            {
                t.Add(new HiveTarget
                {
                    Id = "ntuser",
                    KeyPath = "HKU\\" + userSid,
                    FilePath = Path.Combine(userProfile, "NTUSER.DAT"),
                });
            }
            else { skipped?.Add(new HiveSkip { Id = "ntuser", Reason = "unknown" }); }

            if (!string.IsNullOrEmpty(userSid) && !string.IsNullOrEmpty(localAppData))
            {
                t.Add(new HiveTarget
                {
                    Id = "usrclass",
                    KeyPath = "HKU\\" + userSid + "_Classes",
                    FilePath = Path.Combine(localAppData, @"Microsoft\Windows\UsrClass.dat"),
                });
            }
            else { skipped?.Add(new HiveSkip { Id = "usrclass", Reason = "unknown" }); }

            // The three machine hives are always added and configDir is combined unchecked, so it
            // must not be null.
            t.Add(new HiveTarget
            {
                Id = "software", KeyPath = @"HKLM\SOFTWARE",
                FilePath = Path.Combine(configDir, "SOFTWARE"),
            });
            t.Add(new HiveTarget
            {
                Id = "system", KeyPath = @"HKLM\SYSTEM",
                FilePath = Path.Combine(configDir, "SYSTEM"),
            });
            t.Add(new HiveTarget
            {
                Id = "default", KeyPath = @"HKU\.DEFAULT",
                FilePath = Path.Combine(configDir, "DEFAULT"),
            });
            return t;
        }

        // Percent of the space a hive saved. 100 * (Before - After) / Before,
        // 0 when nothing was saved.
        public static int SavedPercent(long before, long after)
        {
            // Non-positive sizes and growth report 0. Integer division truncates: 1000 bytes
            // shrunk to 905 saves 9.5%, reported as 9.
            if (before <= 0 || after >= before) return 0;
            return (int)((before - after) * 100 / before);
        }

        // Is a candidate worth swapping in? True only when it is a real
        // smaller copy, by at least 10% of the original. A copy of 0 bytes
        // reports NO saving, not a total one.
        public static bool Worth(long before, long after)
        {
            // Cross-multiplied to avoid division: 1000 to 900 gives 10000 >= 10000 and is worth
            // it, while 1000 to 901 gives 9900 and is not.
            return before > 0 && after > 0 && (before - after) * 100 >= before * MinSavedPercent;
        }

        // Null when there is no prior run to measure the month against — the
        // first run is always allowed.
        public static DateTime? NextAllowedUtc(CompactState st)
        {
            // AddMonths keeps the day and clamps it to the month's end, so a run on the 31st of a
            // month whose next month has 30 days allows the next run on the 30th.
            if (st?.LastScheduledUtc == null) return null;
            return st.LastScheduledUtc.Value.AddMonths(1);
        }

        public static bool SameVolume(string a, string b)
        {
            // Compares the roots without a trailing backslash and ignores case, so C:\a and c:\b
            // are on one volume. A malformed path gives false.
            try
            {
                return string.Equals(Path.GetPathRoot(a)?.TrimEnd('\\'),
                                     Path.GetPathRoot(b)?.TrimEnd('\\'),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // The pre-run conditions, in order:
        //
        //   NothingToCompact      no eligible hive
        //   WaitingForRestart     a previous run's change has not taken effect yet
        //   UpdateRestartPending  Windows is waiting on a reboot for an update
        //   OnBattery             running on battery power
        //   AlreadyThisMonth      a previous run is less than a month old
        //   NoSpace               below the needed free space
        //   NotAdmin              not running elevated
        public static List<CompactBlocker> Blockers(
            bool admin, bool waitingForRestart, bool updateRestartPending,
            bool onBattery, CompactState st, DateTime nowUtc,
            long? freeBytes, long neededBytes, int hiveCount)
        {
            // Each condition is tested on its own, so several blockers can be returned, always in
            // this order.
            var r = new List<CompactBlocker>();
            if (hiveCount == 0) r.Add(CompactBlocker.NothingToCompact);
            if (waitingForRestart) r.Add(CompactBlocker.WaitingForRestart);
            if (updateRestartPending) r.Add(CompactBlocker.UpdateRestartPending);
            if (onBattery) r.Add(CompactBlocker.OnBattery);
            var next = NextAllowedUtc(st);
            // The run is blocked strictly before the boundary and allowed at or after it.
            if (next != null && nowUtc < next.Value) r.Add(CompactBlocker.AlreadyThisMonth);
            // A null freeBytes means the free space is unknown and adds no NoSpace blocker.
            if (freeBytes != null && freeBytes.Value < neededBytes) r.Add(CompactBlocker.NoSpace);
            if (!admin) r.Add(CompactBlocker.NotAdmin);
            return r;
        }

        // Does the compacted copy hold what the live tree has, within 99%..101%
        // of the expected count, given how many keys and values the surveys
        // show coming and going?
        public static bool CountsMatch(HiveCounts live, HiveCounts copy,
            long volatileKeys = 0, long volatileValues = 0)
        {
            if (live == null || copy == null) return false;
            // A copy walk with any error, or a walk with no keys, fails outright.
            if (copy.Errors > 0 || copy.Keys <= 0 || live.Keys <= 0) return false;

            // Volatility (the two surveys disagree) widens the band.
            var expected = Math.Max(1, live.Keys - volatileKeys);
            // Expected keys never drop below 1, but expected values may be 0.
            var expectedValues = Math.Max(0, live.Values - volatileValues);

            // A count passes from 99% of expected up to 101% plus 100 items. For 50000 expected
            // keys the copy may hold 49500 to 50600.
            bool Within(long l, long c) { return c * 100 >= l * 99 && c * 100 <= l * 101 + 10000; }
            if (!Within(expected, copy.Keys)) return false;
            // When no values are expected, any non-negative value count passes.
            return expectedValues == 0 ? copy.Values >= 0 : Within(expectedValues, copy.Values);
        }

        // The subtrees a compacted copy must never lose, per hive.
        public static List<string> CriticalSubtrees(string hiveId, int? currentControlSet)
        {
            var r = new List<string>();
            if (hiveId == "system")
            {
                // A positive control set number n becomes ControlSet00n, so 1 gives ControlSet001.
                // Without one only Select and MountedDevices are required, and hive ids other than
                // system and software require nothing.
                if (currentControlSet.HasValue && currentControlSet.Value > 0)
                {
                    var set = "ControlSet" + currentControlSet.Value.ToString("D3", CultureInfo.InvariantCulture);
                    r.Add(set + "\\Services");
                    r.Add(set + "\\Control");
                    r.Add(set + "\\Enum");
                }
                r.Add("Select");
                r.Add("MountedDevices");
            }
            else if (hiveId == "software")
            {
                r.Add("Microsoft\\Windows NT\\CurrentVersion");
                r.Add("Microsoft\\Windows\\CurrentVersion");
            }
            return r;
        }

        // Compares the copy's walk with the live walk. A critical subtree
        // absent from the copy counts as volatile when the second survey did
        // not see it either, and as missing otherwise.
        public static CopyVerdict CheckCopy(HiveCounts live, HiveCounts copy, HiveCounts second)
        {
            var verdict = new CopyVerdict();
            // live and copy are read without null checks. second may be null, and then every
            // absent subtree counts as missing. Sorting keeps both lists in a stable order.
            var absent = live.Collected.Keys
                .Where(k => !copy.Collected.ContainsKey(k))
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var k in absent)
            {
                if (second != null && !second.Collected.ContainsKey(k))
                    verdict.Volatile.Add(k);
                else
                    verdict.Missing.Add(k);
            }

            // Each volatile subtree lowers the expected keys by one and the expected values by the
            // count recorded for it. A usable second survey raises both to how far it fell below
            // the live walk, if that is more.
            long volatileKeys = verdict.Volatile.Count;
            long volatileValues = verdict.Volatile.Sum(k => (long)live.Collected[k]);
            if (second != null && second.Errors == 0 && second.Keys > 0)
            {
                volatileKeys = Math.Max(volatileKeys, live.Keys - second.Keys);
                volatileValues = Math.Max(volatileValues, live.Values - second.Values);
            }

            var expectedKeys = Math.Max(1, live.Keys - volatileKeys);
            var expectedValues = Math.Max(1, live.Values - volatileValues);
            // Example: 1000 live keys, no volatility and 990 copied gives 990 permille. Expected
            // values are floored at 1 here, unlike CountsMatch, so the division stays valid.
            verdict.KeysPermille = (int)Math.Min(9999, copy.Keys * 1000 / expectedKeys);
            verdict.ValuesPermille = (int)Math.Min(9999, copy.Values * 1000 / expectedValues);
            verdict.UnreadableValues = copy.Errors;

            // Reasons are ranked: unreadable first, then missing, then counts.
            if (copy.Errors > 0) verdict.Reason = "unreadable";
            else if (verdict.Missing.Count > 0) verdict.Reason = "missing";
            else if (!CountsMatch(live, copy, volatileKeys, volatileValues)) verdict.Reason = "counts";
            return verdict;
        }

        public static UndoStatus Undo(DateTime compactedUtc, DateTime nowUtc, bool originalsExist, bool anyOriginalInUse)
        {
            // The checks run in this order, so a missing original outranks everything and an
            // original in use outranks age. Eight days after compacting, with a file still in use,
            // the status is WaitingForRestart, not TooOld.
            if (!originalsExist) return UndoStatus.FilesGone;
            if (anyOriginalInUse) return UndoStatus.WaitingForRestart;
            if (nowUtc - compactedUtc > UndoWindow) return UndoStatus.TooOld;
            return UndoStatus.Available;
        }
    }
}
