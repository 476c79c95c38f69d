/*
 * Turns saved scan results and small per-user marker files into one-line, localised tile notes,
 * returning null wherever nothing was measured so that a tile's note stays blank rather than
 * stating a guess. MarkRepair, MarkDuplicates and MarkFirefoxNotif each store one value in their
 * own file, and the matching readers parse it back, swallowing every I/O or parse error so that a
 * missing or broken file simply means not known. ActivityLog keeps a machine-wide JSON list of
 * actions under one lock and prunes it on every append. Month and year totals are derived by
 * re-summing those entries together with blocker and ransomware-shield events. Those totals feed
 * the headline lines, while the count of finished clean-up runs and a done-flag file decide
 * whether to ask for a review.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Localization;

namespace Services.Utils
{
    /// <summary>What the note under each tile says, as plain words. Kept here so the notes read the same way whether a tile is on the hub
    /// today or somewhere else later, and because every one of these is a sentence.
    ///
    /// Every sentence built here goes through Loc.T / Loc.F / Loc.P (the ICU plural form is what gives "1 thing" / "3 things" from one key).</summary>
    public static class TuneupStatus
    {
        // ===== The notes on the hub's own tiles =====

        /// <summary>Last time Repair ran, if it is recorded.</summary>
        public static string RepairFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "repair-last.txt");

        /// <summary>The drives verdict off the last disk-health pass, or <c>null</c> when the tile's own note should say there is nothing to
        /// say (no drive, or every drive came back NotAvailable). Colour for this one lives on the tile, not in the note, which is why this
        /// returns a string on its own rather than a string and a <see cref="SecureStatus.Tone"/> like Notifications or AntiTrack below do.</summary>
        public static string Disk(IEnumerable<Services.DiskHealth.DiskVerdict> savedVerdicts, out bool warn)
        {
            // Cleared first so every early return, including the null one, leaves the out
            // parameter set.
            warn = false;
            // A null sequence is treated as empty, and NotAvailable drives are dropped, so they
            // count neither as healthy nor as needing attention.
            var drives = (savedVerdicts ?? Enumerable.Empty<Services.DiskHealth.DiskVerdict>())
                .Where(x => x != Services.DiskHealth.DiskVerdict.NotAvailable).ToList();
            // Example: verdicts [NotAvailable, NotAvailable] leave an empty list and give null.
            if (drives.Count == 0) return null; // the note should say nothing at all, not "no drives found"
            // Caution and Bad both count. Example: [NotAvailable, Caution, Bad] keeps two drives,
            // attention is 2, warn becomes true, and the plural key gets 2.
            int attention = drives.Count(x => x == Services.DiskHealth.DiskVerdict.Caution || x == Services.DiskHealth.DiskVerdict.Bad);
            if (attention == 0) return Loc.T("Tuneup.Hub.Disk.AllHealthy");
            warn = true;
            return Loc.P("Engine.Disk.Attention", attention);
        }

        /// <summary>When Repair last ran, in UTC, or null if it never has (or the file is gone / unreadable).</summary>
        public static DateTime? RepairLastUtc()
        {
            // Any read or parse failure falls through to null, so a damaged file reads the same as
            // never having run.
            try
            {
                // RoundtripKind keeps the Utc kind that MarkRepair's "o" format writes, so
                // ToUniversalTime does not shift it, while a string carrying an offset is
                // converted to UTC.
                if (File.Exists(RepairFile) && DateTime.TryParse(File.ReadAllText(RepairFile).Trim(), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out DateTime d)) return d.ToUniversalTime();
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Writes the round-trip "o" form that RepairLastUtc parses back, creating the folder
        /// first. Failures are swallowed, so the last-run note simply stays as it was.
        /// </summary>
        public static void MarkRepair(DateTime utc)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(RepairFile)); File.WriteAllText(RepairFile, utc.ToString("o")); }
            catch (Exception) { }
        }

        /// <summary>
        /// Expects lastUtc as read by RepairLastUtc, with nowUtc in the same UTC basis.
        /// </summary>
        public static string Repair(DateTime? lastUtc, DateTime nowUtc)
        {
            if (lastUtc == null) return Loc.T("Tuneup.Hub.Repair.Never");
            // Counts calendar days in local time, not elapsed hours. Example: a repair at 23:30
            // yesterday and now 00:10 gives 1, so the note says one day ago. A timestamp later
            // than now gives a negative count, which reads as today.
            int days = (int)(nowUtc.ToLocalTime().Date - lastUtc.Value.ToLocalTime().Date).TotalDays;
            return days <= 0 ? Loc.T("Tuneup.Hub.Repair.Today") : Loc.P("Tuneup.Hub.Repair.DaysAgo", days);
        }

        /// <summary>How many programs are installed ("23 programs installed"), or null when that is not known, so the note stays blank
        /// instead of announcing a count nobody measured.</summary>
        public static string Programs(int count) => count > 0 ? Loc.P("Tuneup.Hub.Uninstaller.Count", count) : null;

        /// <summary>The Bloatware note from the number the last scan found, or null when that number isn't known. <paramref name="good"/>
        /// is set when the scan found nothing.</summary>
        public static string Bloatware(int? count, out bool good)
        {
            // Null compared with 0 is false, so an unknown count never reports good. A negative
            // count also leaves good false and falls through to null below.
            good = count == 0;
            if (count == null || count < 0) return null;
            return count == 0 ? Loc.T("Tuneup.Hub.Bloat.None") : Loc.P("Tuneup.Hub.Bloat.Count", count.Value);
        }

        /// <summary>The note under the My PC tile from the number of alerts. Null when that number isn't known, so the note stays blank
        /// instead of reading "All good" for a scan that never happened. Comes with <see cref="SecureStatus.Tone.Warn"/> when there are
        /// any left to look at.</summary>
        public static string MyPc(int? alerts, out SecureStatus.Tone tone)
        {
            // Neutral stays in place when the count is unknown, so no colour is shown with the
            // blank note.
            tone = SecureStatus.Tone.Neutral;
            if (alerts == null || alerts < 0) return null;
            tone = alerts == 0 ? SecureStatus.Tone.Good : SecureStatus.Tone.Warn;
            // The cast is sound because the null check above has already returned.
            return alerts == 0 ? Loc.T("Tuneup.Hub.MyPc.AllGood") : Loc.P("Tuneup.Hub.MyPc.Attention", (int)alerts);
        }

        /// <summary>
        /// A per-user file holding the bytes the last duplicate scan found, as a plain
        /// invariant-culture integer.
        /// </summary>
        public static string DupFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "dupfinder-last.txt");

        /// <summary>
        /// Negative sizes are stored as 0. The invariant culture keeps the text parseable by
        /// DuplicatesLast whatever the user's number format is.
        /// </summary>
        public static void MarkDuplicates(long bytes)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(DupFile));
                  File.WriteAllText(DupFile, Math.Max(0, bytes).ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            catch (Exception) { }
        }

        /// <summary>
        /// Null means the file is absent, unreadable or not an integer, which Duplicates turns into
        /// a blank note.
        /// </summary>
        public static long? DuplicatesLast()
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, and Trim also
            // removes a trailing newline.
            try { if (File.Exists(DupFile) && long.TryParse(File.ReadAllText(DupFile).Trim(),
                  System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long b)) return b; }
            catch (Exception) { }
            // Reached when the file is missing or its text does not parse.
            return null;
        }

        /// <summary>
        /// The caller supplies formatBytes, so the size text follows whatever unit style the
        /// calling page uses.
        /// </summary>
        public static string Duplicates(long? bytes, Func<long, string> formatBytes)
        {
            if (bytes == null) return null; // never looked, the note stays blank
            // Zero, and any negative value read back from an edited file, gives the "none found"
            // note.
            return bytes > 0 ? Loc.F("Tuneup.Hub.Dup.Found", formatBytes(bytes.Value)) : Loc.T("Tuneup.Hub.Dup.None");
        }
    }

    /// <summary>What the Secure hub page says on its tiles, in one place, as plain words: the tile should show a little of what it
    /// does and then where it is now, not make someone click through to find out. Kept here rather than in the page's code-behind
    /// so every one of these is easy to find and reword from the one place.
    ///
    /// Every sentence built here goes through Loc.T / Loc.F / Loc.P.</summary>
    public static class SecureStatus
    {
        /// <summary>
        /// The colour a Secure or My PC tile note should be drawn in, returned through an out
        /// parameter beside the note text.
        /// </summary>
        public enum Tone
        {
            Neutral,  // no colour, just the words in the tile's own note slot
            Good,     // nothing needs doing right now
            Warn      // something turned up since the user last looked, in which case there is something to do on this tile
        }

        // ===== Camera =====

        /// <summary>Where the webcam stands. Live use wins over yesterday's news: if something is holding it right now the tile should
        /// say that, not what it was doing last week. Needs the app's name, and the last-use time if one exists at all (null = nothing
        /// recorded yet, in which case there is no line to show rather than an empty "used X"). UTC in, the date part compared in
        /// local time.</summary>
        public static string Camera(string app, DateTime? lastUtc, bool inUse, DateTime nowUtc)
        {
            // With no app name there is nothing to say, even if the camera is in use.
            if (string.IsNullOrEmpty(app)) return null;
            // Live use is checked before the timestamp, so it wins even when no past use has been
            // recorded.
            if (inUse) return Loc.F("Secure.Hub.Camera.InUse", app);
            if (lastUtc == null) return null;
            // Both moments are reduced to local calendar days, so "today" follows the user's clock
            // rather than UTC midnight.
            DateTime day = lastUtc.Value.ToLocalTime().Date, today = nowUtc.ToLocalTime().Date;
            // Greater-or-equal also catches a last-use time later than now and shows it as today.
            if (day >= today) return Loc.F("Secure.Hub.Camera.Today", app);
            if (day == today.AddDays(-1)) return Loc.F("Secure.Hub.Camera.Yesterday", app);
            // Older uses show a month-and-day date taken from the local time.
            return Loc.F("Secure.Hub.Camera.OnDate", app, Loc.MonthDay(lastUtc.Value.ToLocalTime()));
        }

        // ===== Notifications =====

        /// <summary>The Firefox notification sites as saved when Secure found them: sites plus spam, on one line.</summary>
        public static string FirefoxNotifFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "notif-firefox.txt");

        /// <summary>
        /// Stored as "sites,spam" on one line, the exact two-field shape FirefoxNotifLast expects.
        /// </summary>
        public static void MarkFirefoxNotif(int sites, int spam)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(FirefoxNotifFile));
                  File.WriteAllText(FirefoxNotifFile, sites + "," + spam); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns true only when the file holds exactly two comma-separated integers. On false,
        /// callers should ignore the out values, because a valid first field can leave sites set
        /// while spam is 0.
        /// </summary>
        public static bool FirefoxNotifLast(out int sites, out int spam)
        {
            // Zeroed first so every path that returns false, including the exception path, leaves
            // both out parameters defined.
            sites = 0; spam = 0;
            try
            {
                if (!File.Exists(FirefoxNotifFile)) return false;
                var p = File.ReadAllText(FirefoxNotifFile).Trim().Split(',');
                // The && short-circuits: with the wrong number of fields neither TryParse runs and
                // both values stay 0.
                return p.Length == 2 && int.TryParse(p[0], out sites) && int.TryParse(p[1], out spam);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// True only when the roaming Firefox Profiles folder exists and holds at least one
        /// subfolder. Any access error reads as false.
        /// </summary>
        public static bool HasFirefoxProfiles()
        {
            try
            {
                // Looks in roaming ApplicationData, not in the local folder used for this class's
                // marker files.
                string profiles = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
                return System.IO.Directory.Exists(profiles) && System.IO.Directory.GetDirectories(profiles).Length > 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Notification permissions sites have taken: a count, or the spam among them. Stays in the normal colour until spam
        /// shows up, after which the tile wants Tone.Warn to say there is something to review.</summary>
        public static string Notifications(int sites, int spam, out Tone tone)
        {
            // Spam is checked first, so any spam wins over the plain count. Example: 12 sites and
            // 2 spam gives the spam note with Warn.
            tone = Tone.Neutral;
            if (spam > 0) { tone = Tone.Warn; return Loc.P("Secure.Hub.Notif.Spam", spam); }
            // Zero or negative sites with no spam counts as a good state.
            if (sites <= 0) { tone = Tone.Good; return Loc.T("Secure.Hub.Notif.None"); }
            // Some sites and no spam keeps Neutral. Example: 5 sites gives the plural count note
            // in the normal colour.
            return Loc.P("Secure.Hub.Notif.Count", sites);
        }

        // ===== Anti-Track =====

        /// <summary>Anti-Track switches on per browser. The note says how many of them are on (`on`) against how many browsers this
        /// looks at (`total`).</summary>
        public static string AntiTrack(int on, int total, out Tone tone)
        {
            // Neutral also covers the partial case returned at the end.
            tone = Tone.Neutral;
            // A total of zero means no browser was looked at, so there is no ratio to show.
            if (total <= 0) return null; // nothing measured, the note says nothing rather than a count nobody read
            // Greater-or-equal also treats an on count above total as all on.
            if (on >= total) { tone = Tone.Good; return Loc.T("Secure.Hub.AntiTrack.AllOn"); }
            // Example: 1 of 3 browsers on gives "SomeOn" with 1 and 3 and a Neutral tone. Zero on
            // takes this same path.
            return Loc.F("Secure.Hub.AntiTrack.SomeOn", on, total);
        }
    }

    /// <summary>The plain-language wording for the Alerts page tiles: no jargon, just what the alert is about.</summary>
    public static class AlertWording
    {
        /// <summary>"Today", "Yesterday" or a date in place of a bare timestamp (null = never recorded).</summary>
        public static string Arrived(DateTime? createdUtc, DateTime nowUtc)
        {
            // Dates before 1990 are treated as never recorded, which catches default DateTime
            // values stored in place of a real time.
            if (createdUtc == null || createdUtc.Value.Year < 1990) return null;
            DateTime day = createdUtc.Value.ToLocalTime().Date, today = nowUtc.ToLocalTime().Date;
            // Comparing local calendar days means a time later than now also reads as today.
            if (day >= today) return Loc.T("Alerts.Installed.Today");
            if (day == today.AddDays(-1)) return Loc.T("Alerts.Installed.Yesterday");
            // Anything older than yesterday shows a full localised date, not the month-and-day
            // form that Camera uses.
            return Loc.F("Alerts.Installed.OnDate", Loc.Date(createdUtc.Value.ToLocalTime()));
        }

        /// <summary>The "Sending to United States" headline from a two-letter country code, or null when the code isn't one.</summary>
        public static string SendingTo(string countryCode)
        {
            // Only exactly two ASCII letters pass, so three-letter or numeric region codes return
            // null before RegionInfo is tried.
            if (string.IsNullOrEmpty(countryCode) || !System.Text.RegularExpressions.Regex.IsMatch(countryCode, @"^[A-Za-z]{2}$")) return null;
            string name;
            // Upper-cased first so "us" and "US" resolve alike. RegionInfo throws for letter pairs
            // it does not know, and that exception becomes null.
            try { name = new System.Globalization.RegionInfo(countryCode.ToUpperInvariant()).DisplayName; }
            catch (Exception) { return null; }
            // DisplayName is the region name in the current UI language.
            return Loc.F("Alerts.NetMon.SendingTo", name);
        }
    }

    /// <summary>A running log of what DraleRel actually did. One local file, one append per real action, totals computed from
    /// those entries rather than kept as separate ever-growing counters: a single append owns it, a bug in one kind of event can never drift
    /// the others, and the file is small enough that re-reading all of it whenever the totals are wanted is not worth optimising away.</summary>
    public static class ActivityLog
    {
        /// <summary>
        /// These Kind strings are saved into the log file. Renaming one stops older entries from
        /// matching it in Since and ShouldAskForReview.
        /// </summary>
        public const string SpywareRemoved = "spyware-removed";
        public const string Cleaned = "cleaned";
        public const string SpamSitesRemoved = "spam-removed";
        public const string AppsSlept = "apps-slept";
        public const string CleanRuns = "clean-run";
        public const string ScanCancelled = "scan-cancelled";
        public const string ScanDone = "scan-completed";
        public const string Uninstalled = "uninstalled";

        /// <summary>How many finished clean-ups before the review prompt considers asking.</summary>
        public const int ReviewAfterCleans = 5;

        /// <summary>
        /// A machine-wide data folder, so every user account on the PC shares one log, unlike the
        /// per-user marker files above.
        /// </summary>
        public static string File = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "activity.json");

        /// <summary>
        /// Add holds this lock across its own Load and write. Monitor locks are re-entrant, so the
        /// nested lock inside Load does not deadlock on the same thread.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>One logged action.</summary>
        public class Entry
        {
            /// <summary>
            /// Set by Add to the UTC clock. Pruning, and the fromUtc filter in Since, compare
            /// against this field.
            /// </summary>
            public DateTime WhenUtc;
            public string Kind;
            /// <summary>
            /// Which of Count or Bytes matters depends on Kind: Since sums Bytes only for Cleaned
            /// and Count for the other summed kinds.
            /// </summary>
            public long Count;
            public long Bytes;
            public string Text;
        }

        /// <summary>
        /// Filled only by Since. The two blocker and shield fields come from their own stores, and
        /// the rest come from log entries.
        /// </summary>
        public class Totals
        {
            public long SpywareBlocked;
            public long RansomwareStopped;
            public long SpywareRemoved;
            public long BytesCleaned;
            public long SpamSitesRemoved;
            public long AppsSlept;
        }

        /// <summary>
        /// A missing file, unreadable JSON, or a file whose JSON is null all give an empty list, so
        /// callers never receive null.
        /// </summary>
        public static List<Entry> Load()
        {
            lock (Gate)
            {
                try
                {
                    return System.IO.File.Exists(File)
                        ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<Entry>>(System.IO.File.ReadAllText(File)) ?? new List<Entry>()
                        : new List<Entry>();
                }
                catch (Exception) { return new List<Entry>(); }
            }
        }

        /// <summary>Logs one action that actually happened. Never throws, and skips calls with zeroes where there is nothing to record.</summary>
        public static void Add(string kind, long count, long bytes = 0, string text = null)
        {
            // An entry is kept if either number is positive. Example: Cleaned with count 0 and
            // 5,000 bytes is still logged.
            if (count <= 0 && bytes <= 0) return; // nothing real happened, not even worth a line
            lock (Gate)
            {
                // Reads the whole file and rewrites it in full, so each append costs one full read
                // and one full write of the log.
                List<Entry> all;
                try
                {
                    all = System.IO.File.Exists(File)
                        ? Newtonsoft.Json.JsonConvert.DeserializeObject<List<Entry>>(System.IO.File.ReadAllText(File)) ?? new List<Entry>()
                        : new List<Entry>();
                }
                // Unparseable text is replaced; a file that can't be read just now is kept as it is.
                catch (Newtonsoft.Json.JsonException) { all = new List<Entry>(); }
                catch (Exception) { return; }
                all.Add(new Entry { WhenUtc = DateTime.UtcNow, Kind = kind, Count = count, Bytes = bytes, Text = text });
                // A year is far longer than the past-month line ever looks; clean the old history up rather than letting the file grow without bound.
                all = all.Where(e => e.WhenUtc > DateTime.UtcNow.AddMonths(-13)).ToList();
                // Write errors are swallowed to keep the no-throw promise, and the new entry is
                // then lost.
                try { Admin.DataFiles.WriteAllText(File, Newtonsoft.Json.JsonConvert.SerializeObject(all)); }
                catch (Exception) { }
            }
        }

        /// <param name="blocker">Blocker activity to count; loaded from the blocker store when not supplied.</param>
        public static Totals Since(DateTime fromUtc, IEnumerable<Entry> log = null,
                                   IEnumerable<Services.Blocker.BlockerActivity> blocker = null,
                                   IEnumerable<Services.Ransomware.ShieldEvent> shield = null)
        {
            // Tests and callers can pass their own log, blocker and shield sequences, and Since
            // loads only the ones left null.
            log = log ?? Load();
            if (blocker == null)
            {
                // A failing blocker store counts as no blocker activity, not as an error.
                try { blocker = new Services.Blocker.BlockerStore(null).LoadActivity(); } catch (Exception) { blocker = new Services.Blocker.BlockerActivity[0]; }
            }
            // The shield falls back the same way: a failed load counts as no events.
            if (shield == null) { try { shield = new Services.Ransomware.RansomwareShield().LoadEvents(); } catch (Exception) { shield = new Services.Ransomware.ShieldEvent[0]; } }
            // Materialised once so the four sums below do not re-run the filter over a lazy
            // sequence.
            var recent = log.Where(e => e.WhenUtc >= fromUtc).ToList();
            // Only the tripwire's own "Stopped" events count as ransomware stopped.
            return new Totals
            {
                SpywareBlocked = blocker.Count(a => a.WhenUtc >= fromUtc && a.Result?.StartsWith("Blocked") == true),
                RansomwareStopped = shield.Count(e => e.WhenUtc >= fromUtc && e.Source == "DraleRel tripwire" && e.Result == "Stopped"),
                SpywareRemoved = recent.Where(e => e.Kind == SpywareRemoved).Sum(e => e.Count),
                BytesCleaned = recent.Where(e => e.Kind == Cleaned).Sum(e => e.Bytes),
                SpamSitesRemoved = recent.Where(e => e.Kind == SpamSitesRemoved).Sum(e => e.Count),
                AppsSlept = recent.Where(e => e.Kind == AppsSlept).Sum(e => e.Count),
            };
        }

        /// <summary>Space as "123 MB"/"1.2 GB", picked by size.</summary>
        private static string Gb(long b) => b >= 1073741824
            ? Loc.F("Common.Units.GB", (b / 1073741824.0).ToString("0.#", Localization.Loc.Culture))
            : Loc.F("Common.Units.MB", Math.Max(1, b >> 20).ToString(Localization.Loc.Culture));

        /// <summary>The month's headline: threats blocked, ransomware stopped, spyware removed, space recovered, spam sites removed and apps
        /// put to sleep, at most four of them.</summary>
        public static string MonthLine(Totals t)
        {
            // Parts are added in a fixed order, and Take(4) keeps the first four non-zero ones.
            // With all six non-zero, spam sites and apps slept are dropped.
            var parts = new System.Collections.Generic.List<string>();
            if (t.SpywareBlocked > 0) parts.Add(Loc.P("Engine.Activity.Month.Blocked", t.SpywareBlocked));
            if (t.RansomwareStopped > 0) parts.Add(Loc.P("Engine.Activity.Month.Ransomware", t.RansomwareStopped));
            if (t.SpywareRemoved > 0) parts.Add(Loc.P("Engine.Activity.Month.Removed", t.SpywareRemoved));
            if (t.BytesCleaned > 0) parts.Add(Loc.F("Engine.Activity.Month.Cleaned", Gb(t.BytesCleaned)));
            if (t.SpamSitesRemoved > 0) parts.Add(Loc.P("Engine.Activity.Month.SpamSites", t.SpamSitesRemoved));
            if (t.AppsSlept > 0) parts.Add(Loc.P("Engine.Activity.Month.AppsSlept", t.AppsSlept));
            // With nothing to report, a "nothing yet" sentence is returned, never null, unlike
            // YearLine.
            return parts.Count == 0 ? Loc.T("Engine.Activity.Month.Nothing") : Loc.F("Engine.Activity.Month.Line", string.Join(" · ", parts.Take(4)));
        }

        /// <summary>
        /// The first day of the current local month at midnight, converted to UTC, is the cut-off
        /// for this month's totals.
        /// </summary>
        public static string MonthLine() => MonthLine(Since(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).ToUniversalTime()));

        /// <summary>The longer-span line ("72 threats blocked, 1.4 GB cleaned this year"): summed over the last twelve months when
        /// <paramref name="t"/> isn't supplied, otherwise the totals already computed for something else. Null when there is nothing to say.</summary>
        public static string YearLine(Totals t = null)
        {
            // A log entry lasts only until an append after it is 13 months old, so a one-year
            // window always falls inside the kept history.
            t = t ?? Since(DateTime.UtcNow.AddYears(-1));
            var parts = new System.Collections.Generic.List<string>();
            // Blocked and removed spyware are merged into one figure. Ransomware, spam sites and
            // apps slept never appear on this line.
            if (t.SpywareBlocked + t.SpywareRemoved > 0) parts.Add(Loc.P("Engine.Activity.Year.Blocked", t.SpywareBlocked + t.SpywareRemoved));
            if (t.BytesCleaned > 0) parts.Add(Loc.F("Engine.Activity.Year.Cleaned", Gb(t.BytesCleaned)));
            // Example: 70 blocked, 2 removed and 1.4 GB cleaned gives two parts and the two-part
            // sentence with 72 and the size.
            return parts.Count == 0 ? null : parts.Count == 1 ? Loc.F("Engine.Activity.Year.Line", parts[0]) : Loc.F("Engine.Activity.Year.LineTwo", parts[0], parts[1]);
        }

        // ==================== small "been asked already" flag files ====================

        public static string ReviewFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "review-ask.json");

        /// <summary>
        /// Read by callers as the review page to open. Nothing in this class opens it.
        /// </summary>
        public static string ReviewUrl = "https://www.trustpilot.com/review/dralerel.com";

        /// <summary>
        /// A done-flag file for the note card, stored in the same JSON shape as the review flag.
        /// </summary>
        public static string CarlsNoteFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "owner-note.json");

        /// <summary>Has the person dealt with the note card for good?</summary>
        public static bool CarlsNoteDone()
        {
            // A missing file, bad JSON or a null object all read as not done. The null case throws
            // inside the try and is caught.
            try { return System.IO.File.Exists(CarlsNoteFile) && Newtonsoft.Json.JsonConvert.DeserializeObject<ReviewState>(System.IO.File.ReadAllText(CarlsNoteFile)).Done; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Only ever writes Done = true. Nothing here clears the flag.
        /// </summary>
        public static void MarkCarlsNoteDone()
        {
            try { Admin.DataFiles.WriteAllText(CarlsNoteFile, Newtonsoft.Json.JsonConvert.SerializeObject(new ReviewState { Done = true })); }
            catch (Exception) { }
        }

        /// <summary>
        /// The one JSON shape shared by both flag files.
        /// </summary>
        private class ReviewState { public bool Done; }

        /// <summary>
        /// Uses the same read rules as the note-card check: any failure counts as not asked yet.
        /// </summary>
        public static bool ReviewDone()
        {
            try { return System.IO.File.Exists(ReviewFile) &&
                    Newtonsoft.Json.JsonConvert.DeserializeObject<ReviewState>(System.IO.File.ReadAllText(ReviewFile)).Done; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Once this writes, ShouldAskForReview returns false unless a caller passes alreadyAsked
        /// explicitly.
        /// </summary>
        public static void MarkReviewDone()
        {
            try { Admin.DataFiles.WriteAllText(ReviewFile, Newtonsoft.Json.JsonConvert.SerializeObject(new ReviewState { Done = true })); }
            catch (Exception) { }
        }

        /// <summary>The rule for asking at all: five or more finished clean-ups and never asked before.</summary>
        public static bool ShouldAskForReview(IEnumerable<Entry> log = null, bool? alreadyAsked = null)
        {
            // A supplied alreadyAsked replaces the file check entirely. Example: passing false
            // asks even if the flag file says done.
            if (alreadyAsked ?? ReviewDone()) return false;
            log = log ?? Load();
            // Counts entries, not their Count values, and only entries still kept after pruning.
            // Example: five clean-run entries give true, whatever numbers they carry.
            return log.Count(e => e.Kind == CleanRuns) >= ReviewAfterCleans;
        }
    }
}
