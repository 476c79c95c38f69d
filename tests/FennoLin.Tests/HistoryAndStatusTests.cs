/*
 * Exercises the history, status and startup helpers against throwaway state: a per-instance
 * TestRegistry and a Guid-named temp folder are created for each test and torn down in Dispose.
 * Every static a test swaps (log and status file paths, the counter writer, the shortcut reader,
 * the admin-split switch) is put back in a finally block, so later tests see the real values. The
 * history tests fill stores and sources, pass them through HistoryBuilder and check the timeline,
 * totals and tiles it derives. The other tests drive small decision helpers with input tables and
 * compare their answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Blocker;
using Services.Ransomware;
using Services.Utils;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The history page's timeline and totals, the all-time counters, the status and wording
    /// helpers, and the helpers a program start and an uninstall run.
    /// </summary>
    [Collection("registry")]
    public class HistoryAndStatusTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own registry state,
        /// released in Dispose.
        /// </summary>
        private readonly TestRegistry _registry = new TestRegistry();
        /// <summary>
        /// The Guid keeps this folder apart from leftovers of earlier runs and from other test
        /// classes' folders.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "history-" + Guid.NewGuid().ToString("N"));

        public HistoryAndStatusTests()
        {
            Directory.CreateDirectory(_temp);
        }

        public void Dispose()
        {
            _registry.Dispose();
            // Failures are swallowed so that a file still held open cannot turn a passed test into
            // a failed cleanup.
            try { Directory.Delete(_temp, true); } catch (Exception) { }
        }

        [Fact]
        public void TheTimelineTotalsAndTilesComeFromTheStoresWithoutCountingOneJobTwice()
        {
            var now = DateTime.UtcNow;
            var store = new ScanRunStore(Path.Combine(_temp, "runs.json"));
            // The run is 30 minutes old and cleaned: 12 junk items found and 10 cleaned, 6000000
            // bytes found and 5000000 cleaned.
            store.Save(new ScanRun
            {
                Id = "run1", WhenUtc = now.AddMinutes(-30), Type = "smart", Cleaned = true, BytesFound = 6000000, BytesCleaned = 5000000,
                Cats = { new HistoryEventCategory { Key = "junk", Found = 12, Cleaned = 10, Items = { "Temporary files" } } },
            });
            // The runs are read back through the store, so the test also covers saving and loading
            // them.
            var sources = new HistoryBuilder.Sources { Runs = store.Load() };
            // The run's own activity entry, an uninstall, a blocked program, a stopped attack.
            sources.Activity.Add(new ActivityLog.Entry { Kind = "cat:junk", WhenUtc = now.AddMinutes(-30).AddSeconds(5), Count = 10 });
            sources.Activity.Add(new ActivityLog.Entry { Kind = "uninstalled", WhenUtc = now.AddMinutes(-5), Count = 1, Text = "Old Toolbar" });
            sources.Blocker.Add(new BlockerActivity { Program = "bad.exe", Path = @"C:\bad.exe", Result = "Blocked", Reason = "Known spyware", WhenUtc = now.AddMinutes(-20) });
            sources.Shield.Add(new ShieldEvent { Program = "locker.exe", Source = "DraleRel tripwire", Result = "Stopped", WhenUtc = now.AddMinutes(-10) });

            var data = HistoryBuilder.Build(sources);
            var timeline = HistoryBuilder.Timeline(data.Events);
            // The uninstall, 5 minutes ago, is the newest event, so the timeline is ordered newest
            // first.
            Assert.Equal("uninstall", timeline.First().Source);
            var scan = timeline.Single(e => e.Kind == "scan");
            Assert.Contains("Temporary files", scan.Names);

            // Totals are keyed by the HistoryBuilder constants, and only the all-time column is
            // compared here.
            var totals = HistoryBuilder.Totals(data.Counts, DateTime.Now).ToDictionary(t => t.Key, t => t.AllTime);
            // 10 is the run's Cleaned count, not its Found count of 12.
            Assert.Equal(10, totals[HistoryBuilder.Junk]);
            Assert.Equal(1, totals[HistoryBuilder.Uninstalls]);
            Assert.Equal(1, totals[HistoryBuilder.Ransomware]);
            // The Space total takes BytesCleaned (5000000), not BytesFound.
            Assert.Equal(5000000, totals[HistoryBuilder.Space]);
            // The second tile carries 6000000, the run's BytesFound, while the Space total above
            // used the cleaned bytes.
            Assert.Equal(new long[] { 1, 6000000, 1, 0 }, HistoryBuilder.Tiles(data.Counts, DateTime.Now, true));
            // A lower-case "toolbar" matches the uninstall's text "Old Toolbar", so the filter
            // ignores case and finds only that event.
            Assert.Single(HistoryBuilder.Filter(timeline, "toolbar", null));
        }

        [Fact]
        public void TheOldBuildsCleanHistoryAndScanLogsJoinTheTimeline()
        {
            // OldHistory.Read is given the parent folder (_temp) and is expected to find the
            // DraleRel folder, with its ScanLogs and database, below it.
            string dir = Path.Combine(_temp, "DraleRel");
            Directory.CreateDirectory(Path.Combine(dir, "ScanLogs"));
            var when = new DateTime(2025, 5, 6, 10, 0, 0, DateTimeKind.Local);
            // The report time is written with the invariant culture, so the parsed date does not
            // depend on the machine's culture.
            File.WriteAllLines(Path.Combine(dir, "ScanLogs", "scan.log"), new[] {
                "Report generated on " + when.ToString("M/d/yyyy H:mm:ss", System.Globalization.CultureInfo.InvariantCulture), "Version 5.3.7",
                "Type: Temporary Files", "Folder Name: C:\\Temp", "Files Number: 37", "Files Size: 4096",
                "Type: Tracking Cookies", "Type: Adware", "Spyware Name: Bad.Toolbar", "Total error(s) count: 3" });
            // The CleanHistory table stores its timestamps as day-first text, in the same shape as
            // the @t parameter below.
            using (var cn = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(dir, "FennoLin.CH.db") + ";Version=3;"))
            {
                cn.Open();
                using (var cmd = cn.CreateCommand())
                {
                    cmd.CommandText = "CREATE TABLE CleanHistory (Name TEXT, Type INTEGER, Timestamp TEXT, ScanId TEXT, Category TEXT);"
                        + "INSERT INTO CleanHistory VALUES ('a.tmp', 0, @t, 's1', 'Temporary Files'), ('b.tmp', 0, @t, 's1', 'Temporary Files'),"
                        + " ('HKCU\\Run\\x', 1, @t, 's1', 'Run keys'), ('c.tmp', 0, '01-01-2024 09:00:00', 's2', 'Temporary Files')";
                    // The three s1 rows are stamped five minutes after the report, which lets them
                    // join that scan. The s2 row carries an unrelated older time.
                    cmd.Parameters.AddWithValue("@t", when.AddMinutes(5).ToString("dd-MM-yyyy HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
            }
            // Pooled connections keep the database file open, so releasing them lets OldHistory
            // read the file and Dispose delete it.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();

            var old = OldHistory.Read(_temp);
            Assert.Equal(2, old.Count);   // the cleanup 5 minutes after the report joins it; the 2024 one stands alone
            var scan = old[0];
            Assert.True(scan.Cleaned);
            Assert.Equal("5.3.7", scan.Version);
            // BytesFound comes from the report's "Files Size: 4096" line.
            Assert.Equal(4096, scan.BytesFound);
            var cats = scan.Cats.ToDictionary(c => c.Key);
            // Found (37) comes from the report's "Files Number" line.
            Assert.Equal(37, cats["junk"].Found);
            // Cleaned (2) counts the two type-0 s1 rows. The s2 row belongs to the other event.
            Assert.Equal(2, cats["junk"].Cleaned);
            // The single type-1 row is counted under the registry category.
            Assert.Equal(1, cats["registry"].Cleaned);
            // The "Spyware Name" line adds one found item, and its name is listed in Items.
            Assert.Equal(1, cats["spyware"].Found);
            Assert.Contains("Bad.Toolbar", cats["spyware"].Items);
            // Built from old entries alone, each of the two entries becomes one event.
            Assert.Equal(2, HistoryBuilder.Build(new HistoryBuilder.Sources { Old = old }).Events.Count);
        }

        [Fact]
        public void AFinishedScanIsRecordedAndTheAllTimeCountersAddUp()
        {
            string activity = ActivityLog.File;
            // Points the activity log at the temp folder so the record that Completed writes does
            // not touch the real log.
            ActivityLog.File = Path.Combine(_temp, "activity.json");
            DateTime? raised = null;
            Action<DateTime> handler = t => raised = t;
            ScanRecord.ScanCompleted += handler;
            try
            {
                // The count is compared with its earlier value because the counter need not start
                // at zero.
                int before = ScanRecord.CompletedCount();
                ScanRecord.Completed();
                Assert.Equal(before + 1, ScanRecord.CompletedCount());
                Assert.NotNull(raised);
                // A time one day before now is worded as "Yesterday".
                Assert.Equal("Yesterday", ScanRecord.Format(DateTime.Now.AddDays(-1), DateTime.Now));
            }
            finally { ScanRecord.ScanCompleted -= handler; ActivityLog.File = activity; }

            var written = new List<IDictionary<string, ulong>>();
            var writer = AllTimeStats.Writer;
            // Writes go to a list instead of their destination, so the test can see each flushed
            // snapshot.
            AllTimeStats.Writer = written.Add;
            try
            {
                AllTimeStats.Add("junk", 3);
                AllTimeStats.Add("junk", 4);
                // A zero add must not create a key, as the last assertion checks.
                AllTimeStats.Add("cookies", 0);
                AllTimeStats.Flush();
                // The second Flush has nothing new to write, so only one snapshot is recorded.
                AllTimeStats.Flush();
                // The two adds sum to 3 + 4 = 7.
                Assert.Equal(7UL, Assert.Single(written)["junk"]);
                Assert.False(written[0].ContainsKey("cookies"));
            }
            finally { AllTimeStats.Writer = writer; }
        }

        [Fact]
        public void StatusAndWordingHelpersGiveTheirAnswers()
        {
            // A fixed UTC time keeps the definition ages exact.
            var now = new DateTime(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc);
            // Keeps only each reported problem's Action, in the order Check returns them.
            Func<ProtectionStatus.Inputs, ProtectionStatus.Fix[]> fixes = i => ProtectionStatus.Check(i).Select(p => p.Action).ToArray();
            // A non-Pro user is offered Upgrade and nothing else.
            Assert.Equal(new[] { ProtectionStatus.Fix.Upgrade }, fixes(new ProtectionStatus.Inputs { IsPro = false, NowUtc = now }));
            // BlockerServiceRunning defaults to false and the definitions are 9.6 days old, so the
            // answer is TurnOnBlocker followed by UpdateDefinitions.
            Assert.Equal(new[] { ProtectionStatus.Fix.TurnOnBlocker, ProtectionStatus.Fix.UpdateDefinitions },
                fixes(new ProtectionStatus.Inputs { IsPro = true, BlockerSettingOn = true, NowUtc = now, Definitions = new DefinitionsHealth.Record { LastCurrentUtc = now.AddDays(-9.6) } }));
            // A recent failed update after an old success is only logged.
            Assert.Empty(fixes(new ProtectionStatus.Inputs { IsPro = true, BlockerSettingOn = true, BlockerServiceRunning = true, NowUtc = now,
                Definitions = new DefinitionsHealth.Record { LastCurrentUtc = now.AddDays(-10), LastFailureUtc = now.AddDays(-2) } }));

            string health = DefinitionsHealth.File;
            DefinitionsHealth.File = Path.Combine(_temp, "definitions-status.json");
            try
            {
                // Failed is recorded after Current, and the loaded record still keeps version 42,
                // so a failure does not wipe the version.
                DefinitionsHealth.Current(42);
                DefinitionsHealth.Failed("no answer");
                var record = DefinitionsHealth.Load();
                Assert.Equal(42, record.Version);
                Assert.Equal("no answer", record.LastFailure);
            }
            finally { DefinitionsHealth.File = health; }

            // 6 of 15 gives 0.34 to three decimal places.
            Assert.Equal(0.34, ScanProgress.Within(6, 15, null), 3);
            // 30 of 15 overshoots but still stays between 0.91 and 0.92, short of 1.
            Assert.InRange(ScanProgress.Within(30, 15, null), 0.91, 0.92);
            // With a third argument of 1.0 and zero elapsed, the answer is 0.95.
            Assert.Equal(0.95, ScanProgress.Within(0, 15, 1.0));
            // With no last repair, the text is the localized "Never" string.
            Assert.Equal(Services.Localization.Loc.T("Tuneup.Hub.Repair.Never"), TuneupStatus.Repair(null, now));
            // A repair 3 days old is worded with the number 3 in it.
            Assert.Contains("3", TuneupStatus.Repair(now.AddDays(-3), now));
            // With no flags, "running" becomes "active", and the "done" row after it is shown as
            // "pending". Rows before it keep their states.
            Assert.Equal(new[] { "done", "skipped", "active", "pending" }, ScanRowOrder.TopDown(new[] { "done", "skipped", "running", "done" }, null));
            // With flags, the rows keep their states and only "running" becomes "active".
            Assert.Equal(new[] { "done", "waiting", "active" }, ScanRowOrder.TopDown(new[] { "done", "waiting", "running" }, new[] { false, true, false }));
            // The first and last four-character groups stay readable and the middle two are
            // masked. The result is upper-cased before comparing.
            Assert.Equal("ABCD •••• •••• MNOP", SubscriptionView.Mask("abcd-efgh-ijkl-mnop").ToUpperInvariant());
            // Eight characters without a dash become two masked groups with nothing left readable.
            Assert.Equal("•••• ••••", SubscriptionView.Mask("ABCD1234"));
        }

        [Theory]
        [InlineData(true, true, true, 5, ResultRowState.ProLocked)]
        [InlineData(false, true, true, 5, ResultRowState.NotChecked)]
        [InlineData(false, false, false, 3, ResultRowState.Found)]
        [InlineData(false, false, true, 0, ResultRowState.Clean)]
        [InlineData(false, false, false, 0, ResultRowState.NotChecked)]
        public void AResultRowShowsLockedOffFoundCleanOrNotChecked(bool proLocked, bool turnedOff, bool completed, int count, ResultRowState state)
        {
            // By the rows: a Pro lock wins over everything, and turned-off gives NotChecked. A
            // count above zero gives Found even before completion. A completed zero count gives
            // Clean, and an unfinished zero count gives NotChecked.
            Assert.Equal(state, ResultRows.StateOf(proLocked, turnedOff, completed, count));
            // Only Pro-locked rows are hidden.
            Assert.Equal(state != ResultRowState.ProLocked, ResultRows.IsShown(state));
            // With a Partial outcome, a completed zero-count row is NotChecked instead of Clean.
            if (completed && count == 0) Assert.Equal(ResultRowState.NotChecked, ResultRows.StateOf(proLocked, turnedOff, completed, CategoryOutcome.Partial, count));
        }

        [Fact]
        public void DuplicateDesktopShortcutsGoAndOneStays()
        {
            string user = Path.Combine(_temp, "Desktop"), common = Path.Combine(_temp, "Public");
            Directory.CreateDirectory(user);
            Directory.CreateDirectory(common);
            string app = Path.Combine(_temp, "app", "FennoLin.exe");
            // Three shortcuts point at the app across the two desktops, and Other.lnk points
            // elsewhere.
            File.WriteAllText(Path.Combine(common, "FennoLin.lnk"), app);
            File.WriteAllText(Path.Combine(user, "FennoLin.lnk"), app);
            File.WriteAllText(Path.Combine(user, "FennoLin (2).lnk"), app);
            File.WriteAllText(Path.Combine(user, "Other.lnk"), Path.Combine(_temp, "other.exe"));
            var read = DesktopShortcuts.ReadTarget;
            // Windows reads a shortcut's target through the shell; here the test's .lnk holds it as text.
            DesktopShortcuts.ReadTarget = File.ReadAllText;
            try
            {
                // Two of the three duplicates are removed. Which copy stays is not asserted, only
                // that exactly one remains across both folders.
                var removed = DesktopShortcuts.RemoveDuplicates(app, user, common);
                Assert.Equal(2, removed.Count);
                Assert.Single(Directory.GetFiles(common).Concat(Directory.GetFiles(user)), p => File.ReadAllText(p) == app);
                Assert.True(File.Exists(Path.Combine(user, "Other.lnk")));
            }
            finally { DesktopShortcuts.ReadTarget = read; }
        }

        [Theory]
        [InlineData(true, false, false, false, null, ElevatedStart.Action.Continue)]
        [InlineData(false, false, true, false, null, ElevatedStart.Action.UseTask)]
        [InlineData(false, false, false, true, null, ElevatedStart.Action.Continue)]
        [InlineData(false, false, false, false, "--IDLE", ElevatedStart.Action.Continue)]
        [InlineData(false, false, false, false, "/startscan", ElevatedStart.Action.AskWindows)]
        [InlineData(false, true, false, false, "/startscan", ElevatedStart.Action.Continue)]
        public void AStartIsElevatedByTheTaskOrByWindowsOnlyWhenItMustBe(bool elevated, bool adminSplit, bool settingOn, bool byScheduler, string arg, ElevatedStart.Action action)
        {
            // The switch is saved so the finally block can put it back for other rows.
            bool split = ElevatedStart.AdminSplit;
            ElevatedStart.AdminSplit = adminSplit;
            // A null row argument becomes an empty argument list. By the rows: an elevated start,
            // a start by the scheduler or an "--IDLE" start continues. With the setting on, the
            // start goes through the task. "/startscan" asks Windows unless AdminSplit is set.
            try { Assert.Equal(action, ElevatedStart.Decide(elevated, settingOn, byScheduler, arg == null ? new string[0] : new[] { arg })); }
            finally { ElevatedStart.AdminSplit = split; }
        }

        [Fact]
        public void TheUninstallCleanupRunsEveryStepAndLogsEach()
        {
            // Run can leave this marker behind. It is deleted afterwards only when it did not
            // exist before, so a marker that was already there survives.
            string marker = Path.Combine(new Services.SecurityExtras.SelfProtection().StateFolder, "uninstalling");
            bool had = File.Exists(marker);
            List<string> log;
            try { log = UninstallCleanup.Run(); }
            finally { if (!had) File.Delete(marker); }
            // Each step logs "name: outcome". The "removed " lines are dropped, and the remaining
            // step names must appear in exactly this order.
            Assert.Equal(new[] { "self-protection off", "Lock Mode off", "Ransomware Shield decoys", "Ransomware Shield folder protection",
                "Game/Battery Mode", "wake sleeping apps", "Network Monitor firewall rules", "Secrets Guard decoys" },
                log.Where(l => !l.StartsWith("removed ")).Select(l => l.Substring(0, l.IndexOf(": "))).ToArray());
        }
    }
}
