/*
 * Tests the service's protection hosts and the engines behind them: the blocker policy and lock
 * mode, the licence recheck schedule, the ransomware tripwire, the secrets rules, and the network
 * monitor's rules and traffic counter. The hosts are started through a subclass of the service
 * that reaches its protected OnStart and OnStop. All files live in a per-instance temp folder.
 * DataTrust.DataRoot is pointed at a "data" folder inside it for the test's duration, which is
 * where lock mode finds lockmode.json. Processes started to act as culprits are tracked and killed
 * in Dispose if they still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Services.Blocker;
using Services.NetworkMonitor;
using Services.Ransomware;
using Services.SecretsGuard;
using Services.TrustRating;
using Services.Utils;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The protection hosts as the service starts them (no licence: their Pro parts stay off), and the engines and
    /// rules they run by, on folders, files and processes the tests make. ETW, WMI and the start in the user's
    /// session are Windows-only.
    /// </summary>
    [Collection("registry")]
    public class ProtectionTests : IDisposable
    {
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "fennolin-protect-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// DataRoot is static and shared by every test, so the original factory is saved here and
        /// put back in Dispose.
        /// </summary>
        private readonly Func<string> _dataRoot = DataTrust.DataRoot;
        private readonly List<Process> _started = new List<Process>();

        public ProtectionTests()
        {
            Directory.CreateDirectory(_temp);
            DataTrust.DataRoot = () => Path.Combine(_temp, "data");
        }

        public void Dispose()
        {
            DataTrust.DataRoot = _dataRoot;
            // Kill errors are swallowed because a process can exit between the HasExited check and
            // Kill.
            foreach (var p in _started) { try { if (!p.HasExited) p.Kill(); } catch (Exception) { } }
            Directory.Delete(_temp, true);
        }

        /// <summary>
        /// Exposes the service's protected start and stop so a test can run the real startup path.
        /// </summary>
        private class StartedService : FennoLinUninstaller
        {
            public void Start() => OnStart(new string[0]);
            public void Halt() => OnStop();
        }

        /// <summary>
        /// Creates any missing parent folders, writes the content, and returns the full path.
        /// </summary>
        private string Make(string relative, string content = "MZ test program")
        {
            var path = Path.Combine(_temp, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// UseShellExecute false makes the returned Id that of the sleep process itself. Each
        /// process is recorded so Dispose can kill it.
        /// </summary>
        private Process Sleeper()
        {
            var p = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            _started.Add(p);
            return p;
        }

        [Fact]
        public void TheServiceStartsTheFourHostsAndWithoutALicenceTheirProPartsStayOff()
        {
            var service = new StartedService();
            service.Start();
            try
            {
                // Single fails if a host type is missing or started twice, so each of the four
                // kinds exists exactly once.
                var hosts = service.protectionHosts;
                var ransomware = hosts.OfType<RansomwareHost>().Single();
                var secrets = hosts.OfType<SecretsGuardHost>().Single();
                var netmon = hosts.OfType<NetMonHost>().Single();
                Assert.Single(hosts.OfType<BlockerHost>());
                // The network monitor host registers itself in the static Current when it starts.
                Assert.Same(netmon, NetMonHost.Current);

                ransomware.Check();
                // With no licence, Check leaves the ransomware host watching no folders.
                Assert.Empty(ransomware.Watching);
                secrets.Check();
                Assert.False(secrets.Wanted());
                // Handle returns a pair whose second item is the reply text shown for the request.
                Assert.Equal("Pro only", secrets.Handle("allow", "any").Item2);
                Assert.False(netmon.Wanted());
                Assert.Equal("Outgoing Firewall is off", netmon.Handle("block", Make("tool.exe")).Item2);
                // The snapshot is free: no traffic is counted without the trace.
                var snapshot = JsonConvert.DeserializeObject<NetMonSnapshot>(netmon.Handle("snapshot", null).Item2);
                Assert.False(snapshot.Counting);
                // Without a licence the blocker watches remote access tools only, or nothing.
                Assert.Equal(BlockerHost.WatchMode.RemoteAccessOnly, BlockerHost.WantedMode(false, true, true, true, false));
                Assert.Equal(BlockerHost.WatchMode.Off, BlockerHost.WantedMode(true, true, true, true, true));
            }
            finally
            {
                // Halt runs in finally so the hosts stop even when an assert fails.
                service.Halt();
            }
        }

        /// <summary>
        /// Reading the rows: a path on Blocked is stopped even when Safe, and a path on Allowed
        /// passes even as known spyware. Unknown trust asks when the file is 2 hours old but is
        /// allowed at 500 hours. Suspicious always asks. A Safe file is allowed even when it is
        /// new.
        /// </summary>
        [Theory]
        // path, trust, known spyware, on Allowed, on Blocked, created hours ago, verdict
        [InlineData(@"C:\Users\a\Downloads\x.exe", TrustLevel.Unknown, true, false, false, 500, BlockerVerdict.BlockSilently)]
        [InlineData(@"C:\Users\a\Downloads\x.exe", TrustLevel.Unknown, true, true, false, 500, BlockerVerdict.Allow)]
        [InlineData(@"C:\Tools\x.exe", TrustLevel.Safe, false, false, true, 500, BlockerVerdict.BlockSilently)]
        [InlineData(@"C:\Users\a\Downloads\x.exe", TrustLevel.Unknown, false, false, false, 2, BlockerVerdict.Ask)]
        [InlineData(@"C:\Users\a\Downloads\x.exe", TrustLevel.Unknown, false, false, false, 500, BlockerVerdict.Allow)]
        [InlineData(@"C:\Tools\x.exe", TrustLevel.Suspicious, false, false, false, 500, BlockerVerdict.Ask)]
        [InlineData(@"C:\Users\a\AppData\x.exe", TrustLevel.Safe, false, false, false, 2, BlockerVerdict.Allow)]
        public void BlockerVerdictsFollowDefinitionsListsAndTrust(string path, TrustLevel trust, bool known, bool allowed, bool blocked, int hoursOld, BlockerVerdict verdict)
        {
            // AskInsteadOfBlocking returns false, so known spyware is blocked silently instead of
            // raising a question.
            var policy = new BlockerPolicy { AskInsteadOfBlocking = () => false };
            if (allowed) policy.Allowed.Add(path);
            if (blocked) policy.Blocked.Add(path);
            var d = policy.Decide(new BlockerInput { Path = path, Trust = trust, KnownSpyware = known, FileCreatedUtc = DateTime.UtcNow.AddHours(-hoursOld) });
            Assert.Equal(verdict, d.Verdict);
            // A program once asked about is not asked about again the same day.
            if (verdict == BlockerVerdict.Ask)
                Assert.Equal(BlockerVerdict.Allow, policy.Decide(new BlockerInput { Path = path, Trust = trust, FileCreatedUtc = DateTime.UtcNow.AddHours(-hoursOld) }).Verdict);
        }

        [Fact]
        public void LockModeAsksAboutEveryProgramNotOnItsListAndKnowsAListedOneByItsContent()
        {
            var tool = Make("tools/tool.exe");
            // Lock mode on with an empty hash list: at first no program is listed.
            Make("data/Blocker/lockmode.json", "{\"On\": true, \"AllowedHashes\": []}");
            var guard = new LockModeGuard();
            var policy = new BlockerPolicy { Lock = guard };
            Func<BlockerVerdict> decide = () => policy.Decide(new BlockerInput { Path = tool, Trust = TrustLevel.Safe, Publisher = "Someone" }).Verdict;

            // In lock mode even a Safe program with a publisher is asked about.
            Assert.Equal(BlockerVerdict.Ask, decide());
            guard.Allow(tool);
            Assert.Equal(BlockerVerdict.Allow, decide());
            File.AppendAllText(tool, " changed");
            // Appending to the file changes its content, so the earlier Allow no longer matches
            // and the question returns.
            Assert.Equal(BlockerVerdict.Ask, decide());
            guard.TurnOff("test");
            // Once lock mode is off, the normal rules allow the Safe program again.
            Assert.Equal(BlockerVerdict.Allow, decide());
        }

        [Fact]
        public void TheBlockerStopsAProgramOnTheBlockedListAndRecordsIt()
        {
            // The watch as BlockerHost makes it, on a store of its own.
            var store = new BlockerStore(Path.Combine(_temp, "blocker"));
            var program = Make("apps/unwanted.exe");
            store.SaveBlocked(new[] { program });
            // The lookup returns null for every path, so only the saved lists decide the verdict.
            var svc = new SpywareBlockerService(store) { KnownSpywareLookup = p => null };
            // The list saved just above is picked up only after this reload.
            svc.ReloadLists();
            var process = Sleeper();

            var d = svc.Handle(process.Id, program);

            Assert.Equal(BlockerVerdict.BlockSilently, d.Verdict);
            // The blocked verdict must end the running process. Five seconds is allowed for it to
            // exit.
            Assert.True(process.WaitForExit(5000), "the blocked program still runs");
            var activity = store.LoadActivity().Single();
            // The activity record holds the file name without its folder, together with a result
            // text.
            Assert.Equal("unwanted.exe", activity.Program);
            Assert.Equal("Blocked by you", activity.Result);
        }

        /// <summary>
        /// Reading the rows: with no earlier check, a check is due from 30 seconds after start (29
        /// s no, 30 s yes). A check made just after start counts for that day, even after the
        /// 600-minute slot has passed. A check at the previous day's slot makes the next day's slot
        /// due. A check made after the slot keeps the rest of that day quiet.
        /// </summary>
        [Theory]
        // seconds after the service start or the last check; offset minutes (600 = 10:00 UTC); due
        [InlineData(null, "2026-01-05 09:00:29", 600, false)]
        [InlineData(null, "2026-01-05 09:00:30", 600, true)]
        [InlineData("2026-01-05 09:00:30", "2026-01-05 10:05:00", 600, false)]
        [InlineData("2026-01-04 10:00:00", "2026-01-05 10:01:00", 600, true)]
        [InlineData("2026-01-05 10:01:00", "2026-01-05 23:00:00", 600, false)]
        public void TheLicenceIsRecheckedOnceADayAtTheInstallsSlot(string last, string now, int offset, bool due)
        {
            // The start is at 09:00 UTC, so "09:00:30" is exactly 30 seconds after it.
            var start = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);
            // DateTime.Parse gives an Unspecified kind, and SpecifyKind marks the value as UTC
            // without shifting the clock time.
            DateTime? lastUtc = last == null ? (DateTime?)null : DateTime.SpecifyKind(DateTime.Parse(last), DateTimeKind.Utc);
            Assert.Equal(due, ServiceLicenseSchedule.Due(lastUtc, DateTime.SpecifyKind(DateTime.Parse(now), DateTimeKind.Utc), start, offset));
            // The offset is a minute of the day, so it falls in 0 to 1439 (24 × 60 − 1). The next
            // line checks that it is the same on every call for the same install.
            Assert.InRange(ServiceLicenseSchedule.OffsetMinutes("install-a"), 0, 1439);
            Assert.Equal(ServiceLicenseSchedule.OffsetMinutes("install-a"), ServiceLicenseSchedule.OffsetMinutes("install-a"));
        }

        [Fact]
        public void TheTripwireLaysDecoysAndCatchesAndRecordsAChangeToOne()
        {
            var docs = Path.Combine(_temp, "Documents");
            Directory.CreateDirectory(docs);
            var culprit = Sleeper();
            var exe = Make("apps/locker.exe");
            var caught = new List<ShieldEvent>();
            // FindCulprit always reports the sleeper's pid, and ProcessPath maps any pid to
            // locker.exe, so the event's Program name is known in advance.
            var shield = new RansomwareShield { StateFolder = Path.Combine(_temp, "shield"), Prime = false, FindCulprit = () => culprit.Id, ProcessPath = pid => exe };
            // As RansomwareHost wires it when it arms the shield.
            shield.Alert = e => { shield.AddEvent(e); lock (caught) caught.Add(e); };

            // Starting the tripwire lays decoy files in the folder, and IsDecoy picks them out
            // from the ordinary files.
            shield.StartTripwire(new[] { docs });
            try
            {
                var decoys = Directory.GetFiles(docs).Where(RansomwareShield.IsDecoy).ToList();
                Assert.NotEmpty(decoys);
                // A write to an ordinary file must not raise an event. The next assert relies on
                // every caught event naming the decoy.
                File.WriteAllText(Make("Documents/notes.txt", "ordinary"), "still ordinary");
                File.WriteAllText(decoys[0], "encrypted");
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (caught.Count == 0 && DateTime.UtcNow < deadline) Thread.Sleep(100);

                // A loaded machine may deliver the one write as two watcher events.
                Assert.NotEmpty(caught);
                var e = caught[0];
                Assert.All(caught.ToList(), c => Assert.Equal(decoys[0], c.Target));
                Assert.Equal("locker.exe", e.Program);
                Assert.Equal("DraleRel tripwire", e.Source);
                // The Alert callback stored the event through AddEvent, so LoadEvents must return
                // it from the state folder.
                Assert.Contains(shield.LoadEvents(), x => x.Path == e.Path);
            }
            finally
            {
                // The watcher is stopped before the decoys are removed below.
                shield.StopTripwire();
            }
            shield.RemoveDecoys(new[] { docs });
            // The tripwire's decoys are gone from the folder after RemoveDecoys.
            Assert.DoesNotContain(Directory.GetFiles(docs), RansomwareShield.IsDecoy);
        }

        /// <summary>
        /// Reading the rows: 23 earlier changes plus this one stay quiet, but with 24 earlier
        /// changes this one strikes. A rename away from a decoy's name strikes at once, but only
        /// when a culprit process is found.
        /// </summary>
        [Theory]
        // changes just before the one looked at; whether it renames a decoy away; whether a culprit is found; strike
        [InlineData(0, false, true, false)]
        [InlineData(23, false, true, false)]
        [InlineData(24, false, true, true)]
        [InlineData(0, true, true, true)]
        [InlineData(0, true, false, false)]
        public void TheTripwireStrikesOnADecoyOrABurstOfChanges(int before, bool decoy, bool culpritFound, bool strike)
        {
            // A fixed clock puts every change in the same instant, so the burst count does not
            // depend on how fast the loop runs.
            var now = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
            var exe = Make("apps/locker.exe");
            var shield = new RansomwareShield { StateFolder = Path.Combine(_temp, "shield"), Now = () => now, FindCulprit = () => culpritFound ? 4242 : (int?)null, ProcessPath = pid => exe };
            // Each change is to a different file below the burst size, so each returns no event.
            for (int i = 0; i < before; i++) Assert.Null(shield.OnChange(Path.Combine(_temp, "doc" + i + ".txt"), null));

            var e = decoy ? shield.OnChange(Path.Combine(_temp, "x.locked"), Path.Combine(_temp, "0003 Passwords.txt~"))
                          : shield.OnChange(Path.Combine(_temp, "doc.txt"), null);

            Assert.Equal(strike, e != null);
            // Within a second of a strike nothing strikes again.
            if (strike) Assert.Null(shield.OnChange(Path.Combine(_temp, "0003 Passwords.txt~"), null));
        }
        /// <summary>
        /// Paths are relative to the profile folder. wallet.dat counts as a wallet under Games but
        /// not under AppData\Local\Temp.
        /// </summary>
        [Theory]
        // path under the profile, kind of secret the shipped data file gives it (null: none)
        [InlineData(@".aws\credentials", "cloud")]
        [InlineData(@".git-credentials", "devtoken")]
        [InlineData(@"AppData\Roaming\Exodus\exodus.wallet\seed.seco", "wallet")]
        [InlineData(@"Games\wallet.dat", "wallet")]
        [InlineData(@"AppData\Local\Temp\wallet.dat", null)]
        [InlineData(@"Documents\notes.txt", null)]
        public void TheShippedSecretsDataFileKnowsTheSecretsUnderAProfile(string relative, string kind)
        {
            // ?.Kind gives null when Classify finds no secret for the path.
            Assert.Equal(kind, SecretTargets.Classify(@"C:\Users\ann\" + relative, @"C:\Users\ann")?.Kind);
        }

        /// <summary>
        /// Reading the rows: an Unknown stranger reading a password store alerts, but the store's
        /// owner firefox.exe does not. A Safe reader alerts only on a decoy, and then only in the
        /// powershell.exe row. A program on the allowed list never alerts.
        /// </summary>
        [Theory]
        // program, its trust, whether the file read is a decoy, alert
        [InlineData("/home/ann/Downloads/stealer.exe", TrustLevel.Unknown, false, true)]
        [InlineData("/opt/firefox/firefox.exe", TrustLevel.Unknown, false, false)]
        [InlineData("/opt/editor/editor.exe", TrustLevel.Safe, false, false)]
        [InlineData("/opt/editor/editor.exe", TrustLevel.Safe, true, false)]
        [InlineData("/opt/powershell/powershell.exe", TrustLevel.Safe, true, true)]
        [InlineData("/home/ann/Downloads/stealer.exe", TrustLevel.Suspicious, true, true)]
        [InlineData("/home/ann/Downloads/allowed.exe", TrustLevel.Unknown, false, false)]
        public void TheSecretsGuardAlertsOnAnUntrustedReaderThatDoesNotOwnTheSecret(string program, TrustLevel trust, bool decoy, bool alert)
        {
            // A decoy read carries no secret target. A real one is a passwords store owned by
            // firefox.exe.
            var target = decoy ? null : new SecretTarget { Kind = "passwords", Owners = { "firefox.exe" } };
            // The last list holds allowed.exe, which keeps the final row from alerting despite
            // Unknown trust.
            Assert.Equal(alert, SecretsRules.ShouldAlert(target, decoy, program, trust, new string[0], new[] { "/home/ann/Downloads/allowed.exe" }));
        }

        /// <summary>
        /// Only Unknown or Suspicious senders alert. Alerts turned off, the Blocked list, an
        /// earlier question from the blocker, or the Allowed list each silence the alert. An alert
        /// 29 days ago silences it, but at 30 days the sender is asked about again.
        /// </summary>
        [Theory]
        // trust, alerts on, blocked, asked by the blocker, allowed, days since its last alert (-1: never), alert
        [InlineData(TrustLevel.Unknown, true, false, false, false, -1, true)]
        [InlineData(TrustLevel.Suspicious, true, false, false, false, -1, true)]
        [InlineData(TrustLevel.Safe, true, false, false, false, -1, false)]
        [InlineData(TrustLevel.Unknown, false, false, false, false, -1, false)]
        [InlineData(TrustLevel.Unknown, true, true, false, false, -1, false)]
        [InlineData(TrustLevel.Unknown, true, false, true, false, -1, false)]
        [InlineData(TrustLevel.Unknown, true, false, false, true, -1, false)]
        [InlineData(TrustLevel.Unknown, true, false, false, false, 29, false)]
        [InlineData(TrustLevel.Unknown, true, false, false, false, 30, true)]
        public void TheNetworkMonitorAsksAboutAnUnratedSenderOnceAMonth(TrustLevel trust, bool alertsOn, bool blocked, bool blockerAsked, bool allowed, int days, bool alert)
        {
            var path = @"C:\Users\ann\Downloads\sender.exe";
            var now = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
            var state = new NetMonState();
            if (allowed) state.Allowed.Add(path);
            // Alerted maps a program's path to the time it last raised an alert.
            if (days >= 0) state.Alerted[path] = now.AddDays(-days);
            Assert.Equal(alert, NetMonRules.ShouldAlert(path, trust, alertsOn, state, blocked, now, blockerAsked));
        }

        [Fact]
        public void TrafficIsCountedPerProgramAndOnlyAFirstSendOutsideRaisesTheAlert()
        {
            var counter = new TrafficCounter();
            var first = new List<int>();
            // The event passes the pid of the program whose traffic triggered it.
            counter.FirstSentOutside += first.Add;
            var now = DateTime.UtcNow;
            counter.Add(100, 500, true, "192.168.1.5", now);
            counter.Add(100, 300, true, "93.184.216.34", now);
            counter.Add(100, 200, true, "93.184.216.34", now);
            counter.Add(101, 50, true, "fe80::1", now);
            counter.Add(101, 70, false, "8.8.8.8", now);
            counter.Add(4, 999, true, "8.8.8.8", now);
            // Only pid 100's first send to an outside address raised the event. Its local send,
            // its repeat send, pid 101's link-local send and incoming data, and pid 4's send
            // raised none.
            Assert.Equal(new[] { 100 }, first);

            var connections = new[]
            {
                new NetConnection { ProcessId = 102, RemoteAddress = "1.1.1.1", IsOutside = !NetAddress.IsLocal("1.1.1.1") },
                new NetConnection { ProcessId = 103, RemoteAddress = "127.0.0.1", IsOutside = !NetAddress.IsLocal("127.0.0.1") },
            };
            // The pid-to-path mapping puts pids 100, 101 and 4 under same.exe. The allowed set
            // ignores case, so "/A/SAME.EXE" matches "/a/same.exe".
            var programs = NetMonRules.Group(connections, counter.Snapshot(),
                pid => pid <= 101 ? "/a/same.exe" : pid == 102 ? "/b/bad.exe" : "/c/local.exe",
                p => new TrustResult { Level = p.Contains("bad") ? TrustLevel.Suspicious : TrustLevel.Safe },
                null, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "/A/SAME.EXE" });

            // The results are ordered by name. local.exe, with only a loopback connection and no
            // traffic, is not listed.
            Assert.Equal(new[] { "bad.exe", "same.exe" }, programs.Select(p => p.Name));
            var same = programs[1];
            // Sent is 500 + 300 + 200 + 50 = 1050 and Received is 70. Pid 4's 999 bytes are not in
            // the total, although its path is the same.
            Assert.Equal(new long[] { 1050, 70 }, new[] { same.Sent, same.Received });
            Assert.Equal(new[] { 100, 101 }, same.Pids.OrderBy(x => x));
            // Remotes lists only the one outside address that same.exe sent to. Local and
            // link-local peers, and the address data only came from, are left out.
            Assert.Equal(new[] { "93.184.216.34" }, same.Remotes);
            Assert.True(same.Allowed);
        }
    }
}
