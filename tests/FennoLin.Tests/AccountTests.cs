/*
 * Tests the licence checks, rechecks, licence popups, feature flags, telemetry, usage stats, pings
 * and offers against a local HTTP server that each test instance starts for itself on a free
 * loopback port. The constructor points the ServerBase override in the registry at that server's
 * Base, stores a fresh random activation code for the current user and removes the machine-wide
 * one. Tests then run the product code and read back what reached the server: Got polls Received
 * for requests to a path, and Kept reads the files that endpoints wrote under the data folder.
 * Static file paths and hooks that a test swaps are put back in a finally block. The "registry"
 * collection keeps xUnit from running these tests in parallel with others in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.Definitions;
using Services.Infrastructure;
using Services.Utils;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// Licence, feature flags, telemetry, usage stats, pings, offers and checkout against the
    /// stand-in server that DevOverrides.ServerBase points every server at; the licence server
    /// there refuses every code.
    /// </summary>
    [Collection("registry")]
    public class AccountTests : IDisposable
    {
        /// <summary>
        /// With no port, the server probes for a free loopback port, makes its own folder under the
        /// temp path and maps every IEndpoints class before it starts listening.
        /// </summary>
        private readonly StandInServer.Server _server = new StandInServer.Server();
        private readonly TestRegistry _registry = new TestRegistry();
        /// <summary>
        /// A unique folder per test instance for state files; File() builds paths inside it.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "account-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// "TEST" plus 12 upper-case hex characters, 16 characters in all, so each test's requests
        /// carry a code that no other test sends.
        /// </summary>
        private readonly string _code = "TEST" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();

        public AccountTests()
        {
            Directory.CreateDirectory(_temp);
            // Each key is handed to TestRegistry before it is written below; the TestRegistry is
            // disposed in Dispose.
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\DraleRel\DevOverrides");
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\SpyZooka");
            _registry.Preserve(RegistryHive.LocalMachine, @"SOFTWARE\SpyZooka");
            // With this value set, the code under test sends its requests to the local server
            // rather than to the real hosts.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DraleRel\DevOverrides")) key.SetValue("ServerBase", _server.Base);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SpyZooka")) key.SetValue("ActivationCode", _code);
            // The false argument keeps a missing value from throwing; with the machine value gone,
            // the user value is the only stored code.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SpyZooka")) key.DeleteValue("ActivationCode", false);
        }

        public void Dispose()
        {
            _server.Dispose();
            _registry.Dispose();
            try { Directory.Delete(_temp, true); } catch (Exception) { }
            try { Directory.Delete(_server.DataFolder, true); } catch (Exception) { }
        }

        /// <summary>
        /// This helper's name hides System.IO.File inside the class, which is why the tests spell
        /// out System.IO.File where they mean the framework type.
        /// </summary>
        private string File(string name) => Path.Combine(_temp, name);

        /// <summary>
        /// Requests can reach the server after the call that triggers them has returned, because
        /// the server handles each one on the thread pool. This polls up to 100 times at 100 ms,
        /// about ten seconds, until at least atLeast requests with exactly this path
        /// (case-sensitive) are seen. It returns whatever matched even when that is fewer, so the
        /// assertion that follows is the one that fails.
        /// </summary>
        private List<StandInServer.Received> Got(string path, int atLeast = 1)
        {
            for (int i = 0; i < 100 && _server.Received.Count(r => r.Path == path) < atLeast; i++) Thread.Sleep(100);
            return _server.Received.Where(r => r.Path == path).ToList();
        }

        /// <summary>
        /// Joins the text of every file under the folder and its subfolders with newlines; a folder
        /// that was never made gives an empty string.
        /// </summary>
        private string Kept(string folder) =>
            string.Join("\n", Directory.Exists(Path.Combine(_server.DataFolder, folder))
                ? Directory.GetFiles(Path.Combine(_server.DataFolder, folder), "*", SearchOption.AllDirectories).Select(System.IO.File.ReadAllText) : new string[0]);

        /// <summary>
        /// Base64 of the UTF-8 bytes, then URL-escaped so '+', '/' and '=' match their form-encoded
        /// form in a request body such as p0=....
        /// </summary>
        private static string B64(string s) => Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(s)));

        [Fact]
        public void TheStoredCodeIsAskedOfTheLicenceServerAndItsRefusalMakesTheProductFree()
        {
            // Before any online check, a stored code gives SERVER_ERROR and still counts as
            // possibly paid, so having no answer yet is not treated as free.
            var subscription = new SubscriptionUtils();
            Assert.Equal(_code, subscription.getActivationCode());
            Assert.Equal(RegistrationResponseTypes.SERVER_ERROR, subscription.getRegistrationStatus("", false));
            Assert.True(subscription.MayBePaidUser());

            var answer = subscription.DoOnlineCheck();
            Assert.Equal(RegistrationResponseTypes.INVALID_CODE, answer);
            subscription.ApplyBackgroundOnlineCheckResult(answer);
            Assert.Equal(RegistrationResponseTypes.INVALID_CODE, subscription.getRegistrationStatus("", false));
            Assert.False(subscription.MayBePaidUser());
            Assert.Null(subscription.LastValidCheckUtc());
            // The check went to /check.php with the code base64-encoded in the p0 field.
            Assert.Contains("p0=" + B64(_code), Got("/check.php").Last().Text);

            // A valid answer that the server never gave is not applied.
            subscription.ApplyBackgroundOnlineCheckResult(RegistrationResponseTypes.VALID_CODE);
            Assert.NotEqual(RegistrationResponseTypes.VALID_CODE, subscription.getRegistrationStatus("", false));
        }

        [Fact]
        public void AValidAnswerFromThisMachineIsNotTakenWhenTheOverrideGoesMidCheck()
        {
            // Another server takes the stand-in's address, says valid and deletes the override before it answers.
            _server.Dispose();
            // The server was disposed above so that this listener can bind the same Base, which
            // the override still points at.
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(_server.Base + "/");
                listener.Start();
                var answering = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    // The override is removed while the request is in flight and before the reply
                    // is written, so the valid answer arrives after the override has gone.
                    using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DraleRel\DevOverrides")) key.DeleteValue("ServerBase", false);
                    StandInServer.Server.Reply(context.Response, "{\"result\":\"valid\"}");
                    context.Response.Close();
                });
                var subscription = new SubscriptionUtils();
                subscription.ApplyBackgroundOnlineCheckResult(subscription.DoOnlineCheck());
                // Proves that the request reached this listener; without it the NotEqual below
                // would pass even if no check was made.
                Assert.True(answering.Wait(5000), "the check never reached this machine");
                Assert.NotEqual(RegistrationResponseTypes.VALID_CODE, subscription.getRegistrationStatus("", false));
            }
        }

        [Fact]
        public void TheCodeStoredForTheMachineIsReadWhenTheUserHasNone()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SpyZooka")) key.DeleteValue("ActivationCode", false);
            // Handle returns null when it succeeds and "bad data" for a value such as "<script>";
            // the first call stores the code for the machine, and the rejected one leaves it in
            // place.
            Assert.Null(Services.Admin.LicenseKeyWriter.Handle("ActivationCode", _code, null));
            Assert.Equal("bad data", Services.Admin.LicenseKeyWriter.Handle("ActivationCode", "<script>", null));
            var subscription = new SubscriptionUtils();
            Assert.Equal(_code, subscription.getActivationCode());
            Assert.Equal(RegistrationResponseTypes.INVALID_CODE, subscription.getRegistrationStatus("", true));
            // The "delete" action removes the machine value, after which no code is found at all.
            Assert.Null(Services.Admin.LicenseKeyWriter.Handle("ActivationCode", null, "delete"));
            Assert.Equal(RegistrationResponseTypes.NO_LICENSE_PROVIDED, subscription.getRegistrationStatus("", true));
        }

        [Fact]
        public void TheDailyAndWeeklyRechecksRunWhenDueAndRecordTheAnswer()
        {
            // The state file paths are static, so they are saved here and put back in finally to
            // keep other tests on their usual files.
            string daily = LicenseRecheck.DailyStateFile, weekly = LicenseRecheck.ServiceStateFile;
            LicenseRecheck.DailyStateFile = File("daily.json");
            LicenseRecheck.ServiceStateFile = File("weekly.json");
            try
            {
                // The first run is due and returns the server's answer by name; an immediate
                // second run is not due.
                Assert.Equal("INVALID_CODE", LicenseRecheck.RunDailyIfDue(null));
                Assert.Equal("not due", LicenseRecheck.RunDailyIfDue(null));
                Assert.Equal("INVALID_CODE", LicenseRecheck.RunWeeklyIfDue(null, 30, () => new SubscriptionUtils().LastValidCheckUtc()));
                Assert.Equal("not due", LicenseRecheck.RunWeeklyIfDue(null, 30, () => null));
                var state = LicenseRecheck.Load(LicenseRecheck.ServiceStateFile);
                Assert.Equal("INVALID_CODE", state.LastResult);
                Assert.NotNull(state.LastAnswerUtc);
                // Two requests in all, one from the daily run and one from the weekly run; the
                // "not due" calls sent nothing.
                Assert.Equal(2, Got("/check.php", 2).Count);
            }
            finally { LicenseRecheck.DailyStateFile = daily; LicenseRecheck.ServiceStateFile = weekly; }
        }

        [Theory]
        [InlineData(null, null, true)]      // never tried
        [InlineData(24, 24, false)]         // answered a day ago
        [InlineData(192, 192, true)]        // answered eight days ago
        [InlineData(192, 2, false)]         // then a try without an answer two hours ago: retried after six
        [InlineData(192, 7, true)]
        [InlineData(24, -2, true)]          // the last try lies ahead: the clock was moved back
        public void TheWeeklyRecheckIsDueAWeekAfterTheLastAnswerOrSixHoursAfterAnUnansweredTry(int? answeredHoursAgo, int? triedHoursAgo, bool due)
        {
            // A fixed now makes the hour offsets exact. In the row 192 and 2, the last answer is
            // eight days old but an unanswered try two hours ago holds the retry back; in the row
            // 192 and 7, seven hours is past the six-hour wait, so it is due. A try that lies
            // ahead of now is treated as due.
            var now = new DateTime(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc);
            Func<int?, DateTime?> ago = h => h == null ? (DateTime?)null : now.AddHours(-h.Value);
            Assert.Equal(due, LicenseRecheck.WeeklyDue(ago(answeredHoursAgo), null, ago(triedHoursAgo), 0, now));
        }

        [Theory]
        [InlineData("LICENSE_EXPIRED", null, false, false, null, true, LicensePopups.Card.Renew)]
        [InlineData("LICENSE_EXPIRED", "PaymentFailed", false, false, null, true, LicensePopups.Card.Renew)]
        [InlineData("LICENSE_EXPIRED", "Refunded", false, false, null, true, LicensePopups.Card.None)]
        [InlineData("LICENSE_EXPIRED", null, false, true, null, true, LicensePopups.Card.None)]
        [InlineData("VALID_CODE", null, true, false, "2026-03-01", true, LicensePopups.Card.PastDue)]
        [InlineData("VALID_CODE", null, true, false, "2026-03-02", true, LicensePopups.Card.None)]
        [InlineData("LICENSE_EXPIRED", null, false, false, null, false, LicensePopups.Card.None)]
        public void TheRenewCardShowsOncePerExpiryAndThePastDueCardOnceADay(string result, string reason, bool pastDue, bool renewShown, string pastDueDay, bool enforce, LicensePopups.Card card)
        {
            // Expired answers give Renew unless the card was shown already or the reason is
            // Refunded. Past-due answers give PastDue when PastDueDay is an earlier day than the
            // day string passed in, and None when it is that same day. With enforce false, no card
            // is chosen.
            var state = new LicenseRecheck.State { LastAnswerUtc = DateTime.UtcNow, LastResult = result, LastReason = reason, LastPastDue = pastDue };
            Assert.Equal(card, LicensePopups.Decide(state, new LicensePopups.Shown { RenewShown = renewShown, PastDueDay = pastDueDay }, "2026-03-02", enforce));
        }

        [Fact]
        public void AnExpiredAnswerOpensTheRenewCardOnce()
        {
            string daily = LicenseRecheck.DailyStateFile, weekly = LicenseRecheck.ServiceStateFile, shown = LicensePopups.ShownFile;
            LicenseRecheck.DailyStateFile = File("daily.json");
            LicenseRecheck.ServiceStateFile = File("weekly.json");
            LicensePopups.ShownFile = File("popups.json");
            var launched = new List<string>();
            // Launches are captured in a list rather than run, so the test sees the arguments that
            // would be passed.
            LicensePopups.Launcher = launched.Add;
            try
            {
                // An expired answer is written as the service state, as the weekly recheck would
                // record it.
                LicenseRecheck.Save(LicenseRecheck.ServiceStateFile, new LicenseRecheck.State { LastTryUtc = DateTime.UtcNow, LastAnswerUtc = DateTime.UtcNow, LastResult = "LICENSE_EXPIRED" });
                Assert.Equal("Renew", LicensePopups.ShowIfDue(null));
                Assert.Equal("none", LicensePopups.ShowIfDue(null));
                // One launch only: the second ShowIfDue returned "none" because the renew card
                // counts as shown for this expiry.
                Assert.Equal(new[] { "--licensepopup renew" }, launched);
            }
            finally
            {
                LicenseRecheck.DailyStateFile = daily; LicenseRecheck.ServiceStateFile = weekly; LicensePopups.ShownFile = shown;
                // Cleared so that later tests do not add to this list.
                LicensePopups.Launcher = null;
            }
        }

        [Fact]
        public void TheComputersListAndThisPcsReleaseAreRefusedForACodeTheServerDoesNotKnow()
        {
            var subscription = new SubscriptionUtils();
            var list = new ServerComputerList();
            // The server does not know this code, so the list is refused with "invalid_code", and
            // ComputersLine gives no line.
            var computers = list.Read(_code, subscription.MachineIdForLicenseServer());
            Assert.False(computers.Ok);
            Assert.Equal("invalid_code", computers.Result);
            string whyNot;
            Assert.Null(ServerComputerList.ComputersLine(computers, out whyNot));
            Assert.Equal(RemoveAnswer.InvalidCode, list.Remove(_code, subscription.MachineIdForLicenseServer(), subscription.MachineIdForLicenseServer()));
            // The remove request carries a p2 field; the same machine id is passed for both
            // machines.
            Assert.Contains("p2=", Got("/remove.php").Last().Text);

            bool removed = false;
            // When releasing this PC fails, the outcome is ServerUnreachable and the local removal
            // action is never run.
            Assert.Equal(ThisPcRemoval.Outcome.ServerUnreachable, ThisPcRemoval.Run(() => ReleaseResult.Failed, () => removed = true));
            Assert.False(removed);
        }

        [Fact]
        public void FeatureFlagsAreFetchedKeptAndAnsweredAndForcedOffWins()
        {
            // The kept copy of the flags lives at a real protected path, so its contents are saved
            // here and restored or deleted in finally.
            string file = DataTrust.ProtectedFile("features.json");
            string old = System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file) : null;
            // No endpoint takes this path, so the GET falls through to the file served from the
            // data folder.
            System.IO.File.WriteAllText(Path.Combine(_server.DataFolder, "features.json"),
                "{\"flags\":{\"offers\":false,\"testflag\":true},\"settings\":{\"blockMode\":\"ask\",\"scanLimits\":{\"x\":1}}}");
            try
            {
                FeatureFlags.Refresh();
                Assert.True(System.IO.File.Exists(file));
                Assert.False(FeatureFlags.IsOnNow("offers"));
                // A flag that the server did not name reads as on.
                Assert.True(FeatureFlags.IsOnNow("unnamedflag"));
                Assert.True(FeatureFlags.BlockModeAsk());
                Assert.Equal(1, (int)FeatureFlags.Setting("scanLimits")["x"]);
                // A forced-off list overrides the server's true; clearing it with null brings back
                // the server's value.
                FeatureFlags.SetForcedOff(new[] { "testflag" });
                Assert.False(FeatureFlags.IsOn("testflag"));
                FeatureFlags.SetForcedOff(null);
                Assert.True(FeatureFlags.IsOn("testflag"));
            }
            finally
            {
                if (old != null) System.IO.File.WriteAllText(file, old); else System.IO.File.Delete(file);
                FeatureFlags.IsOnNow("offers");
            }
        }

        [Fact]
        public void CrashesEventsAndSessionsGoToTheDsnsServerOnceEach()
        {
            // Silent bug reporting is switched on for the user so that events and crashes are
            // sent.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SpyZooka")) key.SetValue("IsSilentBugReportingEnabled", "1");
            string dsn = Constants.CrashReportDsn("https://key@errors.invalid/9");
            // With the override set, the DSN is rewritten to the local server's Base with "local"
            // as its user part.
            Assert.StartsWith(_server.Base.Replace("://", "://local@"), dsn);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Files that telemetry writes while it runs; the rate file is always deleted
            // afterwards, the dedupe file only if the test created it.
            string rate = Path.Combine(local, "DraleRel", "telemetry-AccountTests.txt"), dedupe = Path.Combine(local, "SpyZooka", "report-dedupe.json");
            bool hadDedupe = System.IO.File.Exists(dedupe);
            Telemetry.ResetForTests();
            try
            {
                Telemetry.Init(dsn, "AccountTests");
                Assert.True(Telemetry.IsInitialized);
                Assert.NotEmpty(Got("/api/1/envelope/"));   // the session opens

                Assert.True(Telemetry.Event("test_event", "something slow"));
                // A second event with the same name is refused, so Single below finds exactly one
                // store request.
                Assert.False(Telemetry.Event("test_event", "something slow again"));
                Assert.Contains("test_event", Got("/api/1/store/").Single().Text);

                CrashReporter.SendUnhandled(new InvalidOperationException("test crash"), "AccountTests");
                // The crash is the second store request, after the event.
                Assert.Contains("test crash", Got("/api/1/store/", 2).Last().Text);

                // Ending the session sends a second envelope carrying the given status.
                Telemetry.EndSession("exited", true);
                Assert.Contains("exited", Got("/api/1/envelope/", 2).Last().Text);
            }
            finally
            {
                Telemetry.ResetForTests();
                CrashReporter.SetClient(null);
                try { System.IO.File.Delete(rate); } catch (Exception) { }
                if (!hadDedupe) try { System.IO.File.Delete(dedupe); } catch (Exception) { }
            }
        }

        [Fact]
        public void UsageEventsAreKeptWithConsentAndUploadedOnceADayAndThePingsAreSent()
        {
            // The clock lambda captures this variable, so moving now forward moves the clock that
            // UsageStats sees.
            var now = DateTime.UtcNow;
            string marker = AppCounting.MarkerFile;
            UsageStats.UseForTests(File("usage.json"), () => now);
            AppCounting.MarkerFile = File("install-ping.json");
            try
            {
                UsageStats.ScanStarted(false);
                Assert.Equal(UsageStats.SendResult.Sent, UsageStats.TrySendDaily());
                Assert.Contains(UsageStats.Events.FirstScanStarted, Kept("usage"));
                UsageStats.CleanClicked();
                Assert.Equal(UsageStats.SendResult.NotDue, UsageStats.TrySendDaily());
                // 21 hours after the first upload, the daily send is due again.
                now = now.AddHours(21);
                Assert.Equal(UsageStats.SendResult.Sent, UsageStats.TrySendDaily());
                Assert.Equal(2, Got("/api/usage", 2).Count);

                // With consent off, events are not recorded and the daily send reports Off even
                // when due.
                UsageStats.SetEnabled(false);
                Assert.False(UsageStats.Record(UsageStats.Events.CleanClicked));
                now = now.AddHours(21);
                Assert.Equal(UsageStats.SendResult.Off, UsageStats.TrySendDaily());

                UsageStats.SetEnabled(true);
                AppCounting.InstallPingOnce(true);
                // The install ping is sent once, whatever the argument on the second call.
                AppCounting.InstallPingOnce(false);
                Assert.Single(Got("/api/ping/install"));
                Assert.Contains("0123456789abcdef", Kept("pings"));
                string page = AppCounting.UninstallPingAndPage(false);
                Assert.Single(Got("/api/ping/uninstall"));
                Assert.Contains("plan=free", page);
                // The uninstall ping also removes the kept usage file.
                Assert.False(System.IO.File.Exists(File("usage.json")));
            }
            finally
            {
                UsageStats.ResetForTests();
                AppCounting.MarkerFile = marker;
            }
        }

        [Theory]
        [InlineData(244, null, true, "region")]     // United States: collected unless refused
        [InlineData(94, null, false, "region")]     // Germany: only after an opt-in
        [InlineData(null, null, false, "region")]   // unknown region: as an opt-in region
        [InlineData(244, false, false, "installer")]
        [InlineData(94, true, true, "installer")]
        public void ConsentComesFromTheInstallerElseFromTheRegion(int? geoId, bool? installer, bool enabled, string from)
        {
            // No answer is stored, so consent has to be settled from the installer or the region
            // hooks set below.
            UsageStats.UseForTests(File("consent.json"), () => DateTime.UtcNow, answer: null);
            UsageStats.GeoId = () => geoId;
            UsageStats.InstallerChoice = () => installer == null ? null : Tuple.Create(installer.Value, "token-1");
            try
            {
                // Without the final flag, a choice only counts as answered when the installer gave
                // one; the second call settles the region default as well.
                UsageStats.SettleChoice(false);
                Assert.Equal(installer != null, UsageStats.Answered);
                UsageStats.SettleChoice(true);
                Assert.Equal(enabled, UsageStats.Enabled);
                Assert.Equal(from, UsageStats.Load().ChoiceFrom);
                Assert.Equal(enabled, UsageStats.Record(UsageStats.Events.CleanClicked));
            }
            finally { UsageStats.ResetForTests(); }
        }

        [Fact]
        public void AFreeUserGetsTheServersOfferOnceWithItsTextsAndCountdownAndCheckoutIsNeverPaid()
        {
            string state = OfferEngine.StateFile;
            OfferEngine.StateFile = File("offers.json");
            // Installed 40 days ago, so past the first 28 days in which no offer is shown.
            var request = new OfferRequest { Iid = "0123456789abcdef", Version = "5.4.0.2", Lang = "en", Country = "US", Edition = "free", Scans = 2, Installed = DateTime.UtcNow.AddDays(-40) };
            try
            {
                // A paid user is turned away before anything else, with "paid_user" as the reason.
                Assert.Equal("paid_user", OfferEngine.Next(() => true, () => null, () => request).Why);
                var decision = OfferEngine.Next(() => false, () => null, () => request);
                Assert.Equal("intro-1", decision.Offer.Id);
                // The edition is sent to the server in the query string.
                Assert.Contains("edition=free", Got(OfferEngine.NextPath).Last().Query);
                var texts = OfferEngine.PopupTexts(decision.Offer);
                Assert.NotNull(texts);
                var countdown = OfferEngine.Countdown(decision.Offer.EndsUtc, DateTime.UtcNow);
                Assert.False(countdown.Over);
                Assert.InRange(countdown.Days, 2, 3);
                Assert.StartsWith("https://dralerel.com/", OfferEngine.CheckoutLink(decision.Offer, request.Iid));

                // Marking the offer shown posts its id to the server; after that, the same offer
                // is held back by the frequency cap.
                OfferEngine.MarkShown(decision.Offer, request.Iid);
                Assert.Contains("intro-1", Got(OfferEngine.ShownPath).Single().Text);
                Assert.Equal("frequency_cap", OfferEngine.Next(() => false, () => null, () => request).Why);

                // The checkout page's token is watched until the licence server says paid; it never does here.
                string token = ActivationLookup.NewCheckoutToken();
                Assert.Contains("ct=" + token, CheckoutHandoff.WithToken(decision.Offer.CheckoutUrl, token));
                // WatchOn returning true lets a single Tick run the lookup without waiting.
                var watcher = new CheckoutWatcher { WatchOn = () => true };
                Assert.True(watcher.Add("offer_popup", token));
                watcher.Tick();
                // The token goes to /lookup.php base64-encoded in p0; the server never reports it
                // paid, so the lookup stays pending and no paid result is read.
                Assert.Contains("p0=" + B64(token), Got("/lookup.php").Single().Text);
                Assert.Equal("pending", new ActivationLookup().ByCheckoutToken(token, new SubscriptionUtils().MachineIdForLicenseServer()).Result);
                Assert.Null(CheckoutWatcher.ReadPaid());
            }
            finally { OfferEngine.StateFile = state; }
        }

        [Theory]
        [InlineData(10, "free", null)]      // first 28 days: no offer
        [InlineData(40, "expired", "later-1")]
        public void TheOfferFollowsTheInstallAgeAndEdition(int installedDaysAgo, string edition, string offerId)
        {
            string state = OfferEngine.StateFile;
            // A file per row, so the rows do not share offer state.
            OfferEngine.StateFile = File("offers-" + installedDaysAgo + ".json");
            try
            {
                var decision = OfferEngine.Next(() => false, () => null, () => new OfferRequest { Iid = "fedcba9876543210", Lang = "en", Edition = edition, Installed = DateTime.UtcNow.AddDays(-installedDaysAgo) });
                Assert.Equal(offerId, decision.Offer?.Id);
                // A busy answer from the second hook, with no request, yields no offer.
                Assert.Equal("nothing", OfferEngine.Next(() => false, () => "busy", () => null).Offer?.Id ?? "nothing");
            }
            finally { OfferEngine.StateFile = state; }
        }
    }
}
