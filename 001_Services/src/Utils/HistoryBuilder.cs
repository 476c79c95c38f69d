/*
 * Collects the app's records from six stores, turns them into timeline rows and dated counts, and
 * shapes those for the history page. ReadAll loads every store into a Sources object, and a store
 * that fails leaves its list empty. Build then walks the stores in a fixed order, turning scan
 * runs, blocker decisions, stopped ransomware, rescue entries and old-app scans into HistoryEvent
 * rows, and appends HistoryCount records to one shared list. Activity entries and old-app scans
 * that fall close in time to a recorded scan run are skipped, so the same work is not counted
 * twice. Totals and Tiles sum the counts into all-time and current-month figures, Timeline sorts
 * the rows newest first and folds cancellations, and Filter narrows a timeline that is already
 * built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Blocker;
using Services.Localization;
using Services.Ransomware;
using Services.Reputation;
using Services.Rescue;
using Services.SecurityExtras;
using Services.TrustRating;

namespace Services.Utils
{
    /// <summary>
    /// Turns the app's finished work - scans, fixes, blocked programs, ransomware stopped, things put
    /// back - into one timeline plus all-time and monthly totals.
    ///
    /// Sources are de-duplicated: an activity entry that lies close to a recorded scan run is taken to be
    /// part of that run, and an old app's scan close to one of our runs is skipped.
    /// </summary>
    public static class HistoryBuilder
    {
        // Totals keys. Every finding carries one of these; the LABEL is data and may be localized.
        public const string Junk = "junk";
        /// <summary>
        /// Junk, Cookies, Registry, Defrag, Software, Drivers and Dlls also serve as case labels in
        /// TotalKeyOfScanCategory, which lowercases its input first, so these values must stay
        /// lowercase.
        /// </summary>
        public const string Cookies = "cookies";
        public const string Registry = "registry";
        public const string Defrag = "defrag";
        public const string Software = "software";
        public const string Drivers = "drivers";
        public const string Dlls = "dlls";
        public const string Optimizations = "optimizations";
        public const string Security = "security";
        public const string SpywareRemoved = "spyware-removed";
        public const string SpywareBlocked = "spyware-blocked";
        public const string Ransomware = "ransomware";
        public const string AppsSlept = "apps-slept";
        public const string Extensions = "extensions";
        public const string SpamSites = "spam-sites";
        public const string Uninstalls = "uninstalls";
        public const string Space = "space";
        /// <summary>
        /// These three keys have no entry in TotalLabels, so Totals never makes a row for them;
        /// only Tiles reads them, together with spyware-blocked.
        /// </summary>
        public const string ScansRun = "scans-run";
        public const string JunkFound = "junk-found";
        public const string ProgramsAllowed = "programs-allowed";

        /// <summary>The totals there are, in the order they are shown. Labels are localized.</summary>
        public static List<KeyValuePair<string, string>> TotalLabels
        {
            get
            {
                // A new list is built on every read, so the labels are looked up again each time;
                // the order here is the row order that Totals produces.
                return new List<KeyValuePair<string, string>>
                {
                    P(Junk, Loc.T("Engine.History.Total.Junk")),
                    P(Space, Loc.T("Engine.History.Total.Space")),
                    P(Cookies, Loc.T("Engine.History.Total.Cookies")),
                    P(Registry, Loc.T("Engine.History.Total.Registry")),
                    P(Defrag, Loc.T("Engine.History.Total.Defrag")),
                    P(Software, Loc.T("Engine.History.Total.Software")),
                    P(Drivers, Loc.T("Engine.History.Total.Drivers")),
                    P(Dlls, Loc.T("Engine.History.Total.Dlls")),
                    P(Optimizations, Loc.T("Engine.History.Total.Optimizations")),
                    P(Security, Loc.T("Engine.History.Total.Security")),
                    P(SpywareRemoved, Loc.T("Engine.History.Total.SpywareRemoved")),
                    P(SpywareBlocked, Loc.T("Engine.History.Total.SpywareBlocked")),
                    P(Ransomware, Loc.T("Engine.History.Total.Ransomware")),
                    P(AppsSlept, Loc.T("Engine.History.Total.AppsSlept")),
                    P(Extensions, Loc.T("Engine.History.Total.Extensions")),
                    P(SpamSites, Loc.T("Engine.History.Total.SpamSites")),
                    P(Uninstalls, Loc.T("Engine.History.Total.Uninstalls")),
                };
            }
        }
        static KeyValuePair<string, string> P(string k, string v) { return new KeyValuePair<string, string>(k, v); }

        /// <summary>The current wording for a totals key - the row keeps the key only as its identity.</summary>
        public static string LabelOf(string totalKey)
        {
            // A linear search over a freshly built list. An unknown key, or a label that came back
            // null, yields the key itself, so callers always get some text.
            foreach (var l in TotalLabels) if (l.Key == totalKey) return l.Value ?? totalKey;
            return totalKey;
        }

        /// <summary>The totals key a scan category (by key or by its display name) counts under, or null.</summary>
        public static string TotalKeyOfScanCategory(string scanKeyOrName)
        {
            // Input is trimmed and lowercased, so both a key and a display name match: "  Junk
            // Files " becomes "junk files" and maps to Junk, while null becomes empty and returns
            // null. Several keys share one total; sysopt and netopt both count as optimizations.
            switch ((scanKeyOrName ?? "").Trim().ToLowerInvariant())
            {
                case Junk:
                case "junk files":
                    return Junk;
                case Cookies:
                case "tracking cookies":
                    return Cookies;
                case Registry:
                case "registry cleaner":
                    return Registry;
                case Defrag:
                case "registry defrag":
                    return Defrag;
                case Software:
                case "software updater":
                    return Software;
                case Drivers:
                case "driver updates":
                    return Drivers;
                case Dlls:
                case "missing dlls":
                    return Dlls;
                case "sysopt":
                case "netopt":
                case "system optimizations":
                case "internet optimizations":
                    return Optimizations;
                case "holes":
                case "antivirus":
                case "firewall":
                case "security holes":
                case "antivirus check":
                case "firewall check":
                    return Security;
                case "quickcheck":
                case "spyware":
                case "spyware scanner":
                case "spyware quick check":
                    return SpywareRemoved;
                default:
                    return null;
            }
        }

        /// <summary>The label a scan category is shown under.</summary>
        static string ScanCategoryLabel(string scanKey)
        {
            // Keys that share a total get their own label here, so a sysopt row is not shown under
            // the general optimizations label. Any other key falls back to its total's label, or
            // to the raw key when it has no total. Unlike TotalKeyOfScanCategory, this match is
            // case-sensitive.
            switch (scanKey)
            {
                case "quickcheck": return Loc.T("Engine.History.Cat.QuickCheck");
                case "spyware": return Loc.T("Engine.History.Cat.Spyware");
                case "sysopt": return Loc.T("Engine.History.Cat.SysOpt");
                case "netopt": return Loc.T("Engine.History.Cat.NetOpt");
                case "holes": return Loc.T("Engine.History.Cat.Holes");
                case "antivirus": return Loc.T("Engine.History.Cat.Antivirus");
                case "firewall": return Loc.T("Engine.History.Cat.Firewall");
                default:
                    var tk = TotalKeyOfScanCategory(scanKey);
                    return tk != null ? LabelOf(tk) : scanKey;
            }
        }

        /// <summary>
        /// How close an old-app scan must be to one of our runs to be skipped as the same scan.
        /// </summary>
        static readonly TimeSpan SameScan = TimeSpan.FromMinutes(20);
        /// <summary>
        /// How close an activity entry must be to a run to count as part of it: a cleaned entry two
        /// minutes after a run is skipped, and one five minutes after is counted.
        /// </summary>
        static readonly TimeSpan SameMoment = TimeSpan.FromMinutes(3);

        /// <summary>What every store holds, as read by ReadAll.</summary>
        public class Sources
        {
            /// <summary>
            /// Every list starts empty, so a store whose read throws in ReadAll stays an empty
            /// list.
            /// </summary>
            public List<ScanRun> Runs = new List<ScanRun>();
            public List<ActivityLog.Entry> Activity = new List<ActivityLog.Entry>();
            public List<BlockerActivity> Blocker = new List<BlockerActivity>();
            public List<ShieldEvent> Shield = new List<ShieldEvent>();
            public List<RescueEntry> Rescue = new List<RescueEntry>();
            public List<OldHistory.OldScan> Old = new List<OldHistory.OldScan>();
        }

        /// <summary>The title of a finished scan, by its type.</summary>
        static string ScanTitle(string type)
        {
            // Known run types have their own titles; any other type string is placed into a
            // general title, so an unlisted type still shows.
            switch (type)
            {
                case "Manual": return Loc.T("Engine.History.ScanTitle.Manual");
                case "Automatic": return Loc.T("Engine.History.ScanTitle.Automatic");
                case "Quick Check": return Loc.T("Engine.History.ScanTitle.QuickCheck");
                case "After update": return Loc.T("Engine.History.ScanTitle.AfterUpdate");
                default: return Loc.F("Engine.History.ScanTitle", type);
            }
        }

        /// <summary>The all-time and this month's totals, one row per key that has anything.</summary>
        public static List<HistoryTotalRow> Totals(IEnumerable<HistoryCount> counts, DateTime nowLocal)
        {
            // Local midnight on the first of the current month, converted to UTC so it compares
            // directly with the UTC stamps on the counts.
            var monthStartUtc = new DateTime(nowLocal.Year, nowLocal.Month, 1, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();
            // Null counts, null keys and counts of zero or less are dropped before summing.
            var all = (counts ?? Enumerable.Empty<HistoryCount>()).Where(c => c != null && c.N > 0 && c.Key != null).ToList();
            var rows = new List<HistoryTotalRow>();
            foreach (var p in TotalLabels)
            {
                // Each labelled key is summed over all its counts; keys outside TotalLabels never
                // become rows.
                var mine = all.Where(c => c.Key == p.Key).ToList();
                var tot = mine.Sum(c => c.N);
                // A key with nothing recorded gets no row, so the table lists only kinds of work
                // that happened.
                if (tot <= 0) continue;
                // Month sums only entries at or after the month start; Space is flagged as bytes
                // so the page can format it with Bytes.
                rows.Add(new HistoryTotalRow
                {
                    Key = p.Key, Label = p.Value,
                    AllTime = tot,
                    Month = mine.Where(c => c.WhenUtc >= monthStartUtc).Sum(c => c.N),
                    IsBytes = p.Key == Space,
                });
            }
            return rows;
        }

        /// <summary>The finished groups, newest first, without those about monitoring software and with
        /// runs of cancellations folded together.</summary>
        public static List<HistoryEvent> Timeline(IEnumerable<HistoryEvent> events)
        {
            // Rows are checked for monitoring first, which also trims items out of scan rows. They
            // are then sorted by UTC time, newest first, which MergeCancelled relies on.
            return MergeCancelled((events ?? Enumerable.Empty<HistoryEvent>()).
                Where(e => e != null && !IsAboutMonitoring(e)).
                OrderByDescending(e => e.WhenUtc).ToList());
        }

        /// <summary>Consecutive "scan cancelled" rows on the same local day become one row that says how
        /// many times the scan was cancelled.</summary>
        public static List<HistoryEvent> MergeCancelled(List<HistoryEvent> newestFirst)
        {
            var rows = new List<HistoryEvent>();
            for (int i = 0; i < newestFirst.Count; i++)
            {
                var e = newestFirst[i];
                // Anything that is not a cancellation passes through unchanged.
                if (e.Source != "cancelled") { rows.Add(e); continue; }
                // Consecutive cancellations the same day are one row, stamped with the newest.
                int k = 1;
                // Looks ahead while the next rows are also cancellations on the same local
                // calendar day; any other row in between ends the group. Example: three
                // cancellations today followed by one yesterday give k = 3 for today's group and a
                // separate row for yesterday.
                while (i + k < newestFirst.Count && newestFirst[i + k].Source == "cancelled" &&
                       newestFirst[i + k].WhenUtc.ToLocalTime().Date == e.WhenUtc.ToLocalTime().Date) k++;
                // A single cancellation keeps its original row. A group gets a new row with the
                // count in the title, keeping the newest row's time and summary.
                if (k > 1) e = new HistoryEvent
                {
                    WhenUtc = e.WhenUtc, Kind = e.Kind, Source = e.Source,
                    Title = Loc.F("Options.History.CancelledTimes", Loc.N(k)), Summary = e.Summary,
                };
                rows.Add(e);
                // Skips the rows folded into this one; the loop's own increment then moves past
                // the last of them.
                i += k - 1;
            }
            return rows;
        }

        /// <summary>The four tiles at the top: scans run, junk found, programs blocked, programs allowed -
        /// this month or all time.</summary>
        public static long[] Tiles(IEnumerable<HistoryCount> counts, DateTime nowLocal, bool allTime)
        {
            // The same month start as in Totals: local midnight on the first, as UTC.
            var monthStartUtc = new DateTime(nowLocal.Year, nowLocal.Month, 1, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();
            // With allTime the date test is skipped; otherwise only counts from the month start on
            // are kept. Unlike Totals, counts are not filtered by N here.
            var all = (counts ?? Enumerable.Empty<HistoryCount>()).Where(c => c != null && (allTime || c.WhenUtc >= monthStartUtc)).ToList();
            Func<string, long> sum = k => all.Where(c => c.Key == k).Sum(c => c.N);
            // The array order is the tile order; the programs-blocked tile reads the
            // spyware-blocked key.
            return new[] {
                sum(ScansRun), sum(JunkFound), sum(SpywareBlocked), sum(ProgramsAllowed),
            };
        }

        /// <summary>Whether a row is about monitoring software and so leaves the timeline. A scan row itself
        /// always stays; only its monitoring items are taken out of it.</summary>
        public static bool IsAboutMonitoring(HistoryEvent e)
        {
            // For a scan row this is a cleanup step rather than a pure test. It replaces each
            // category's Items and the row's Names with lists that leave out monitoring names, so
            // the event passed in is changed.
            if (e.Kind == "scan")
            {
                foreach (var c in e.Categories) c.Items = c.Items.Where(i => !Stalkerware.IsMonitoring(i)).ToList();
                e.Names = e.Names.Where(n => !Stalkerware.IsMonitoring(n)).ToList();
                return false; // the scan itself is never monitoring
            }
            // Any other row leaves the timeline when its title or any of its names is about
            // monitoring.
            return Stalkerware.IsMonitoring(e.Title) || e.Names.Any(Stalkerware.IsMonitoring);
        }

        /// <summary>Text search and the small filters. The caller passes the timeline it already has, so
        /// switching a filter does not read the disk.</summary>
        public static List<HistoryEvent> Filter(IEnumerable<HistoryEvent> timeline, string query, string filter)
        {
            // An empty or whitespace-only query matches every row that passes the kind filter.
            var q = (query ?? "").Trim();
            return (timeline ?? Enumerable.Empty<HistoryEvent>()).Where(e =>
            {
                // scans keeps scan rows; protection keeps protection rows except rescue ones;
                // changes keeps rescue and uninstall rows whatever their kind. Any other filter
                // value, null included, keeps all kinds.
                if (filter == "scans" && e.Kind != "scan") return false;
                if (filter == "protection" && (e.Kind != "protection" || e.Source == "rescue")) return false;
                if (filter == "changes" && e.Source != "rescue" && e.Source != "uninstall") return false;
                if (q.Length == 0) return true;
                // Matching is an ordinal, case-insensitive substring test across title, summary,
                // scan type, names, and each category's label and items.
                Func<string, bool> has = s => s != null && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                return has(e.Title) || has(e.Summary) || has(e.ScanType) || e.Names.Any(has) || e.Categories.Any(c => has(c.Label) || c.Items.Any(has));
            }).ToList();
        }

        /// <summary>Reads every source at once. A missing or broken source is simply empty - the page has to
        /// be able to show what there is.</summary>
        public static Sources ReadAll(string localAppData = null)
        {
            // Each store is read in its own try block, so one that throws leaves only its own list
            // empty and the rest still load.
            var s = new Sources();
            try { s.Runs = new ScanRunStore(null).Load(); } catch (Exception) { }
            try { s.Activity = ActivityLog.Load(); } catch (Exception) { }
            try { s.Blocker = new BlockerStore(null).LoadActivity(); } catch (Exception) { }
            try { s.Shield = new RansomwareShield().LoadEvents(); } catch (Exception) { }
            try { s.Rescue = new RescueCenter((string)null).List(); } catch (Exception) { }
            // localAppData is passed only to the old-version reader.
            try { s.Old = OldHistory.Read(localAppData); } catch (Exception) { }
            return s;
        }

        /// <summary>A count in the local number format.</summary>
        static string N(long n) { return Loc.N(n); }

        /// <summary>Bytes as KB MB GB, counted in 1024s. A positive finding is never shown as 0 KB.</summary>
        public static string Bytes(long b)
        {
            // Thresholds are checked largest first. A GB figure shows one decimal, while 5,000,000
            // bytes is about 4.77 MB and shows as 5 MB with no decimals.
            if (b >= 1024L * 1024 * 1024) return Loc.F("Common.Units.GB", (b / (1024.0 * 1024 * 1024)).ToString("0.0", Loc.Culture));
            if (b >= 1024L * 1024) return Loc.F("Common.Units.MB", (b / (1024.0 * 1024)).ToString("0", Loc.Culture));
            // Zero or negative input shows as 0 MB.
            if (b <= 0) return Loc.F("Common.Units.MB", (0).ToString(Loc.Culture));
            // Below 1 MB the whole KB count is used with a floor of 1, so 500 bytes and 1536 bytes
            // both show as 1 KB.
            return Loc.F("Common.Units.KB", Math.Max(1, b / 1024).ToString(Loc.Culture));
        }

        /// <summary>Whether a timeline row has details to open.</summary>
        public static bool Expands(HistoryEvent e)
        {
            // A row expands when it points at a reopenable run, carries detections, has more than
            // one category, or has a category that holds items or detections; a single empty
            // category alone does not expand.
            if (e == null) return false;
            if (e.RunId != null) return true;
            if (e.Detections != null && e.Detections.Count > 0) return true;
            var cats = e.Categories ?? new List<HistoryEventCategory>();
            if (cats.Count > 1) return true;
            return cats.Any(c => (c.Items != null && c.Items.Count > 0) || (c.Detections != null && c.Detections.Count > 0));
        }

        public static HistoryData Build(Sources s)
        {
            // Rows are appended in source order and sorted only at the end by Timeline; because
            // that sort is stable, rows with equal times keep this order.
            var d = new HistoryData();
            // A null Sources is treated as all stores being empty.
            s = s ?? new Sources();
            foreach (var r in s.Runs)
            {
                // RunId is set only when the run recorded removed or not-removed findings, and
                // that is what makes Expands open the row.
                var ev = new HistoryEvent
                {
                    WhenUtc = r.WhenUtc, Kind = "scan", ScanType = r.Type, Title = ScanTitle(r.Type), Source = "scan-history",
                    RunId = (r.Removed != null || r.NotRemoved != null) ? r.Id : null, // the run's findings to reopen
                };
                long found = 0, cleanedN = 0;
                foreach (var c in r.Cats)
                {
                    if (c.Found <= 0 && c.Cleaned <= 0) continue; // a class that returned nothing is not a step of this work
                    found += c.Found; cleanedN += c.Cleaned;
                    // Detections for monitoring names are left out. Each kept DetectionRef has its
                    // Source set to history in place, so the object the run holds is changed as
                    // well.
                    ev.Categories.Add(new HistoryEventCategory
                    {
                        Key = c.Key, Label = ScanCategoryLabel(c.Key), Found = c.Found, Cleaned = c.Cleaned,
                        Items = c.Items.ToList(),
                        // the remediation records, for the "Reopen for removal" path (names also kept above for display)
                        Detections = (c.Detections ?? new List<DetectionRef>()).Where(x => x != null && !IsMonitoringName(x.Name)).
                            Select(x => { x.Source = "history"; return x; }).ToList(),
                    });
                    // Names gathers every item of every shown category for text search;
                    // IsAboutMonitoring later trims monitoring names from it.
                    ev.Names.AddRange(c.Items);
                    var tk = TotalKeyOfScanCategory(c.Key);
                    // A category adds to its total only when it maps to a total key and something
                    // was cleaned.
                    if (tk != null && c.Cleaned > 0) d.Counts.Add(new HistoryCount(r.WhenUtc, tk, c.Cleaned));
                }
                if (r.BytesCleaned > 0) d.Counts.Add(new HistoryCount(r.WhenUtc, Space, r.BytesCleaned));
                // Every run counts as one scan, whether or not it found or cleaned anything.
                d.Counts.Add(new HistoryCount(r.WhenUtc, ScansRun, 1));
                // junk found is counted even when it was never cleaned
                if (r.BytesFound > 0) d.Counts.Add(new HistoryCount(r.WhenUtc, JunkFound, r.BytesFound));
                // found and cleanedN cover only the categories kept above.
                ev.Summary = ScanSummary(found, cleanedN, r.Cleaned);
                // a run that left things unchecked says which
                if (r.NotChecked != null && r.NotChecked.Count > 0)
                    ev.Summary = Loc.F("Engine.History.WithNotChecked", ev.Summary, string.Join(", ", r.NotChecked));
                // Size shows cleaned bytes after a clean and found bytes otherwise; zero leaves
                // Size null.
                long bytes = r.Cleaned ? r.BytesCleaned : r.BytesFound;
                ev.Size = bytes > 0 ? Loc.F("Options.History.SizeJunk", Bytes(bytes)) : null;
                d.Events.Add(ev);
            }
            // True when any run lies within the given span of t, before or after it, since
            // Duration gives the absolute difference.
            Func<DateTime, TimeSpan, bool> hasScanNear = (t, within) =>
                s.Runs.Any(r => (r.WhenUtc - t).Duration() <= within);

            foreach (var a in s.Activity)
            {
                if (a == null || a.Kind == null) continue;
                // Category entries are stored as cat: followed by the key, so Substring(4) takes
                // the key; cat:registry gives registry.
                if (a.Kind.StartsWith("cat:"))
                {
                    var k = TotalKeyOfScanCategory(a.Kind.Substring(4));
                    if (k == null || k == SpywareRemoved) continue; // spyware is counted from its own entries
                    if (hasScanNear(a.WhenUtc, SameMoment)) continue; // the run's own record has it
                    d.Counts.Add(new HistoryCount(a.WhenUtc, k, a.Count));
                    continue;
                }
                // Kinds not listed below are ignored. Apps slept and spam removals are counted
                // even next to a run, because the run loop above never counts those two.
                switch (a.Kind)
                {
                    case SpywareRemoved:
                        if (hasScanNear(a.WhenUtc, SameMoment)) continue;
                        d.Counts.Add(new HistoryCount(a.WhenUtc, SpywareRemoved, a.Count));
                        continue;
                    case "cleaned":
                        // Freed bytes go to Space only when no run is near and the entry carries
                        // bytes.
                        if (hasScanNear(a.WhenUtc, SameMoment) || a.Bytes <= 0) continue;
                        d.Counts.Add(new HistoryCount(a.WhenUtc, Space, a.Bytes));
                        continue;
                    case AppsSlept:
                        d.Counts.Add(new HistoryCount(a.WhenUtc, AppsSlept, a.Count));
                        continue;
                    case "spam-removed":
                        d.Counts.Add(new HistoryCount(a.WhenUtc, SpamSites, a.Count));
                        continue;
                    case "scan-cancelled":
                        // Cancellations become timeline rows but add no count; MergeCancelled
                        // later folds same-day runs of them.
                        d.Events.Add(new HistoryEvent { WhenUtc = a.WhenUtc, Kind = "other", Source = "cancelled",
                            Title = Loc.T("Engine.History.ScanCancelled.Title"),
                            Summary = Loc.T("Engine.History.ScanCancelled.Summary") });
                        continue;
                    case "uninstalled":
                        if (Stalkerware.IsMonitoring(a.Text)) continue; // monitoring software is never a counted uninstall
                        // An uninstall counts at least once, even when the entry's count is zero.
                        d.Counts.Add(new HistoryCount(a.WhenUtc, Uninstalls, Math.Max(1, a.Count)));
                        d.Events.Add(new HistoryEvent { WhenUtc = a.WhenUtc, Kind = "other", Source = "uninstall",
                            Title = Loc.F("Engine.History.Uninstalled.Title", a.Text ?? Loc.T("Engine.History.AProgram")),
                            Summary = Loc.T("Engine.History.Uninstalled.Summary"), Names = { a.Text ?? "" } });
                        continue;
                }
            }

            foreach (var b in s.Blocker)
            {
                // Entries whose program, reason or path names monitoring software are left out
                // entirely.
                if (b == null || IsMonitoringName(b.Program) || IsMonitoringName(b.Reason) || IsMonitoringName(b.Path)) continue;
                // A result starting with Blocked counts as blocked; any other result, a missing
                // one included, counts as allowed.
                var stop = b.Result != null && b.Result.StartsWith("Blocked");
                var lockMode = b.Reason == "Lock Mode";
                if (stop) d.Counts.Add(new HistoryCount(b.WhenUtc, SpywareBlocked, 1));
                else d.Counts.Add(new HistoryCount(b.WhenUtc, ProgramsAllowed, 1));
                var prog = b.Program ?? Loc.T("Engine.History.AProgram");
                // Lock Mode rows get their own titles and show only the result. Other rows that
                // have a reason show the result and the reason together.
                d.Events.Add(new HistoryEvent
                {
                    WhenUtc = b.WhenUtc, Kind = "protection", Source = "blocker",
                    Title = lockMode ? (stop ? Loc.F("Engine.History.LockModeBlocked", prog) : Loc.F("Engine.History.LockModeAllowed", prog))
                          : (stop ? Loc.F("Engine.History.BlockerBlocked", prog) : Loc.F("Engine.History.BlockerAllowed", prog)),
                    Summary = string.IsNullOrEmpty(b.Reason) || lockMode ? TrustDisplay.Text(b.Result ?? "") : Loc.F("Engine.History.BlockerSummary", TrustDisplay.Text(b.Result ?? ""), TrustDisplay.Text(b.Reason)),
                    Names = { b.Program ?? "", b.Path ?? "" },
                    Detections = new[] { DetectionRef.FromBlocker(b) }.Where(x => x != null).
                        Select(x => { x.Source = "history"; return x; }).ToList(),
                });
            }

            foreach (var e in s.Shield)
            {
                // Only events from one specific tripwire source whose result is Stopped are used;
                // all other shield events are ignored.
                if (e == null || e.Source != "DraleRel tripwire" || e.Result != "Stopped" || IsMonitoringName(e.Program)) continue;
                d.Counts.Add(new HistoryCount(e.WhenUtc, Ransomware, 1));
                // The summary shows only the file name of the target, not its folder.
                d.Events.Add(new HistoryEvent
                {
                    WhenUtc = e.WhenUtc, Kind = "protection", Source = "shield",
                    Title = Loc.F("Engine.History.RansomwareStopped", e.Program ?? Loc.T("Engine.History.AProgram")),
                    Summary = string.IsNullOrEmpty(e.Target) ? Loc.T("Engine.History.RansomwareTriedFiles") : Loc.F("Engine.History.RansomwareTriedFile", System.IO.Path.GetFileName(e.Target)),
                    Names = { e.Program ?? "", e.Path ?? "" },
                });
            }

            foreach (var r in s.Rescue)
            {
                if (r == null || IsMonitoringName(r.Title)) continue;
                // Only browser extensions and uninstalls are counted and shown; a rescue entry of
                // any other category adds nothing here except an undo row.
                if (r.Category == "Browser extension") d.Counts.Add(new HistoryCount(r.WhenUtc, Extensions, 1));
                else if (r.Category == "Uninstall") d.Counts.Add(new HistoryCount(r.WhenUtc, Uninstalls, 1));
                if (r.Category == "Browser extension") d.Events.Add(new HistoryEvent { WhenUtc = r.WhenUtc, Kind = "protection", Source = "rescue", Title = r.DisplayTitle, Summary = Loc.T("Engine.History.ExtensionRemoved") });
                else if (r.Category == "Uninstall") d.Events.Add(new HistoryEvent { WhenUtc = r.WhenUtc, Kind = "other", Source = "rescue", Title = r.DisplayTitle, Summary = Loc.T("Engine.History.UninstalledWithSpyZooka") });
                // An undone entry adds a second row at the time it was undone, falling back to the
                // original time when no undo time was recorded.
                if (r.Undone) d.Events.Add(new HistoryEvent { WhenUtc = r.UndoneUtc ?? r.WhenUtc, Kind = "other", Source = "rescue",
                    Title = Loc.F("Engine.History.Undone", r.DisplayTitle), Summary = Loc.T("Engine.History.UndoneSummary") });
            }

            foreach (var o in s.Old)
            {
                // Old-app scans within 20 minutes of any of our runs are taken to be the same scan
                // and skipped.
                if (hasScanNear(o.WhenUtc, SameScan)) continue;
                var v = OldHistory.ShortVersion(o.Version);
                var ev = new HistoryEvent { WhenUtc = o.WhenUtc, Kind = "scan", ScanType = "SpyZooka " + v,
                    Title = Loc.F("Engine.History.OldScan", v), Source = "old" };
                long f = 0, c = 0;
                foreach (var cat in o.Cats)
                {
                    // Monitoring names are removed and at most 25 items are kept for display,
                    // while Found and Cleaned keep the full numbers.
                    var items = cat.Items.Where(i => !IsMonitoringName(i)).ToList();
                    long fd = cat.Found, cd = cat.Cleaned;
                    if (fd <= 0 && cd <= 0) continue;
                    f += fd; c += cd;
                    ev.Categories.Add(new HistoryEventCategory { Key = cat.Key, Label = ScanCategoryLabel(cat.Key), Found = fd, Cleaned = cd,
                        Items = items.Take(25).ToList() });
                    var tk = TotalKeyOfScanCategory(cat.Key);
                    // Old scans add only per-category cleaned counts; they add nothing to scans
                    // run, space or junk found.
                    if (tk != null && cd > 0) d.Counts.Add(new HistoryCount(o.WhenUtc, tk, cd));
                }
                ev.Summary = ScanSummary(f, c, o.Cleaned);
                // Size here is the bare byte figure of what was found, without the junk wording
                // used for new runs.
                ev.Size = o.BytesFound > 0 ? Bytes(o.BytesFound) : null;
                d.Events.Add(ev);
            }

            // Monitoring removal, sorting and cancellation folding all happen here, after every
            // source has been added.
            d.Events = Timeline(d.Events);
            return d;
        }

        /// <summary>
        /// Null and empty strings are never monitoring, so fields that may be missing can be passed
        /// straight in.
        /// </summary>
        static bool IsMonitoringName(string s) { return !string.IsNullOrEmpty(s) && Stalkerware.IsMonitoring(s); }

        /// <summary>The one-line description of a scan for the timeline.</summary>
        public static string ScanSummary(long found, long cleaned, bool cleanClicked)
        {
            // Nothing found and nothing cleaned reads as a clean scan.
            if (found <= 0 && cleaned <= 0) return Loc.T("Engine.History.Summary.Clean");
            // A scan where anything was cleaned counts as cleaned even if cleanClicked is false.
            // Math.Max keeps the total from falling below the cleaned figure: found 3 and cleaned
            // 5 is passed as 5 and 5.
            if (cleanClicked || cleaned > 0) return Loc.P("Engine.History.Summary.Cleaned", Math.Max(found, cleaned), cleaned);
            // Found but not cleaned reports only the found count.
            return Loc.P("Engine.History.Summary.NotCleaned", found);
        }
    }
}
