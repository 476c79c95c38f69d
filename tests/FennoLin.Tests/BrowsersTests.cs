/*
 * Exercises the protection services against files and registry values the tests create themselves.
 * Each test instance works under a fresh temp folder, _root, whose local and roaming subfolders
 * act as the browser data roots, with a Chrome Default profile already made. The constructor saves
 * every registry key the tests write through TestRegistry, and Dispose restores them and deletes
 * the folder. Several tests follow one cycle: plant a problem, scan, fix it through a RescueCenter
 * in _root/rescue, check that the scan is clean, then undo the rescue entry and see the problem
 * return. Delegates such as IsRunning, Now and the readers take the place of machine state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.AntiTracking;
using Services.BrowserExtensions;
using Services.Footprints;
using Services.SecurityChecks;
using Services.SecurityExtras;
using Services.NetworkSettings;
using Services.Restore;
using Services.Browsers;
using Services.Rescue;
using Services.TrustRating;
using Services.Utils;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>Browser catalog, hijack scan and fix, and extensions, on browser profiles made under a temp folder.</summary>
    [Collection("registry")]
    public class BrowsersTests : IDisposable
    {
        private const string AdIdKey = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string UacKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        /// <summary>
        /// Homepage prefix that the hijack scan reports; it is also given to PlanBrowser as the
        /// current value.
        /// </summary>
        private const string Hijacker = "http://search.myway.com/?q=";
        /// <summary>
        /// A GUID in "N" form (32 hex digits, no hyphens) gives each test instance its own folder,
        /// so files from another run can't leak in.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fennolin-browsers-" + Guid.NewGuid().ToString("N"));
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly BrowserCatalog.Roots _roots;
        private readonly string _chromeProfile;

        public BrowsersTests()
        {
            // Local and Roaming play LocalAppData and AppData; services receive them through
            // properties or this Roots object instead of the user's real folders.
            _roots = new BrowserCatalog.Roots { Local = Path.Combine(_root, "local"), Roaming = Path.Combine(_root, "roaming") };
            // Only Chrome's profile is created, which is why the catalog test finds no Firefox
            // data.
            _chromeProfile = Path.Combine(_roots.Local, BrowserCatalog.Get("chrome").DataFolder, "Default");
            Directory.CreateDirectory(_chromeProfile);
            // Each key that a test writes is saved before any test runs; disposing _registry puts
            // it back.
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\Policies\Google\Chrome");
            _registry.Preserve(RegistryHive.CurrentUser, AdIdKey);
            _registry.Preserve(RegistryHive.CurrentUser, InternetSettings);
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\FennoLinTests");
            _registry.Preserve(RegistryHive.LocalMachine, UacKey);
        }

        public void Dispose()
        {
            _registry.Dispose();
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Overwrites the profile's Preferences file, so each call replaces every earlier setting.
        /// </summary>
        private void Preferences(JObject prefs) => File.WriteAllText(Path.Combine(_chromeProfile, "Preferences"), prefs.ToString());

        [Fact]
        public void TheCatalogFindsProfilesAndAHijackedHomepageIsFoundRestoredAndUndoable()
        {
            // Chrome yields exactly its local data folder because the profile exists; Firefox
            // yields nothing because no folder was made for it.
            Assert.Equal(new[] { Path.Combine(_roots.Local, BrowserCatalog.Get("chrome").DataFolder) }, BrowserCatalog.DataDirs(BrowserCatalog.Get("chrome"), _roots));
            Assert.Empty(BrowserCatalog.DataDirs(BrowserCatalog.Get("firefox"), _roots));
            // Only homepage carries the hijack prefix and the startup URL is ordinary, so one
            // finding, for homepage, is expected.
            Preferences(new JObject { ["homepage"] = Hijacker + "home", ["session"] = new JObject { ["startup_urls"] = new JArray("https://example.org/") } });

            // IsRunning answering false makes Chrome look closed, so Fix may write the profile.
            var service = new BrowserHijackService { LocalAppData = _roots.Local, AppData = _roots.Roaming, IsRunning = names => false };
            var finding = Assert.Single(service.Scan());
            Assert.Equal("homepage", finding.Setting);
            Assert.Equal("Chrome", finding.BrowserName);

            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            // A service that sees the browser running skips the fix with BrowserOpen and leaves no
            // rescue entry, since only one entry exists at the undo below.
            Assert.Equal(CleanSkipReason.BrowserOpen, new BrowserHijackService { LocalAppData = _roots.Local, AppData = _roots.Roaming, IsRunning = names => true }.Fix(finding, rescue).Reason);
            Assert.True(service.Fix(finding, rescue).Done);
            Assert.Empty(service.Scan());
            // The startup URL survives the fix.
            Assert.Contains("example.org", File.ReadAllText(Path.Combine(_chromeProfile, "Preferences")));

            // Undoing the single entry writes the hijacked homepage back, so the scan finds it
            // again.
            rescue.Undo(Assert.Single(rescue.List()).Id);
            Assert.Single(service.Scan());
        }

        [Fact]
        public void ExtensionsAreListedWithTrustAndTurnedOffThroughThePolicyUndoably()
        {
            // Chrome's layout: Extensions, then the 32-letter id, then a version folder with a _0
            // suffix that holds manifest.json.
            var version = Path.Combine(_chromeProfile, "Extensions", "abcdefghijklmnopabcdefghijklmnop", "1.0_0");
            Directory.CreateDirectory(version);
            // chrome_url_overrides.newtab replaces the new tab page, which the trust rating
            // reports as Suspicious with a "new tab" reason.
            File.WriteAllText(Path.Combine(version, "manifest.json"), "{\"name\":\"Coupons\",\"version\":\"1.0\",\"chrome_url_overrides\":{\"newtab\":\"tab.html\"}}");
            // The extension's entry in Preferences under extensions.settings, keyed by the same
            // id.
            Preferences(new JObject { ["extensions"] = new JObject { ["settings"] = new JObject { ["abcdefghijklmnopabcdefghijklmnop"] = new JObject { ["location"] = 1, ["state"] = 1 } } } });

            var ext = Assert.Single(BrowserExtensionsService.GetAll(_roots));
            Assert.Equal("Coupons", ext.Name);
            Assert.Equal(TrustLevel.Suspicious, ext.Trust.Level);
            Assert.Contains("new tab", ext.Trust.Reason);

            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            var toggler = new BrowserExtensionToggler { Rescue = rescue };
            // SetOff returns null both times; the repeat call for an already blocked id adds
            // neither a second id nor a second rescue entry, as the single checks show.
            Assert.Null(toggler.SetOff(ext, true));
            Assert.Contains(ext.Id, toggler.BlockedIds("Chrome", true));
            Assert.Null(toggler.SetOff(ext, true));
            Assert.Single(toggler.BlockedIds("Chrome", true));

            // Undoing the entry takes the id off Chrome's blocked list.
            rescue.Undo(Assert.Single(rescue.List()).Id);
            Assert.Empty(toggler.BlockedIds("Chrome", true));
        }
    
        private static object Value(string key, string name)
        {
            // Null when either the key or the value is missing; k?. covers a missing key.
            using (var k = Registry.CurrentUser.OpenSubKey(key)) return k?.GetValue(name);
        }

        [Fact]
        public void AntiTrackingSetsProtectionsUndoablyAndTheLockPutsThemBack()
        {
            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            // Only Chrome counts as installed, so browser-specific protections list Chrome alone;
            // the lock state lives in a file under _root.
            var service = new AntiTrackingService { Rescue = rescue, IsBrowserInstalled = b => b == "Chrome", LockFile = Path.Combine(_root, "lock.json") };
            // Set returns how many protections it changed: two the first time, none when cookies
            // is already on.
            Assert.Equal(2, service.Set(new[] { "cookies", "adid" }, true));
            Assert.Equal(0, service.Set(new[] { "cookies" }, true));
            var states = service.GetStates();
            Assert.True(states.Single(s => s.Def.Id == "cookies").On);
            Assert.Equal(new[] { "Chrome" }, states.Single(s => s.Def.Id == "cookies").Browsers);
            // For Chrome, cookies means the BlockThirdPartyCookies policy value set to 1.
            Assert.Equal(1, Convert.ToInt32(Value(@"Software\Policies\Google\Chrome", "BlockThirdPartyCookies")));

            service.Lock(true);
            // Deleting the value directly plays a change made outside the service.
            Registry.CurrentUser.OpenSubKey(@"Software\Policies\Google\Chrome", true).DeleteValue("BlockThirdPartyCookies");
            // EnforceLock restores the one changed protection and returns 1, and that restore is
            // counted by ChangedBackThisMonth.
            Assert.Equal(1, service.EnforceLock());
            Assert.Equal(1, Convert.ToInt32(Value(@"Software\Policies\Google\Chrome", "BlockThirdPartyCookies")));
            Assert.Equal(1, service.ChangedBackThisMonth());

            service.Lock(false);
            // Turning both off changes two again: the Chrome policy value is deleted and the
            // advertising ID's Enabled becomes 1.
            Assert.Equal(2, service.Set(new[] { "cookies", "adid" }, false));
            Assert.Null(Value(@"Software\Policies\Google\Chrome", "BlockThirdPartyCookies"));
            Assert.Equal(1, Convert.ToInt32(Value(AdIdKey, "Enabled")));
            // Undoing the first listed entry brings Enabled back to 0, the value from before the
            // turn-off.
            rescue.Undo(rescue.List().First().Id);
            Assert.Equal(0, Convert.ToInt32(Value(AdIdKey, "Enabled")));
        }
    
        /// <summary>
        /// Writes ProxyEnable as a DWORD and ProxyServer as a string under the current user's
        /// Internet Settings.
        /// </summary>
        private static void Proxy(int enable, string server)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(InternetSettings))
            {
                k.SetValue("ProxyEnable", enable, RegistryValueKind.DWord);
                k.SetValue("ProxyServer", server);
            }
        }

        [Fact]
        public void NetworkSettingsFindARedirectedHostAndARemoteProxyAndFixThemUndoably()
        {
            var hosts = Path.Combine(_root, "hosts");
            File.WriteAllLines(hosts, new[] { "127.0.0.1 localhost", "6.6.6.6 www.google.com", "0.0.0.0 ads.example.net" });
            Proxy(1, "proxy.example.net:8080");
            // The readers return fixed data: no root certificates, and one adapter whose DNS is a
            // private router address. Neither adds a finding, and DomainOrMdmJoined false leaves
            // the machine unmanaged.
            var check = new NetworkSettingsCheck
            {
                HostsPath = hosts, DomainOrMdmJoined = () => false,
                RootReader = () => new List<Tuple<string, string, string, bool>>(),
                DnsReader = () => new List<Tuple<string, string[], string[], string, bool>> { Tuple.Create("eth0", new[] { "192.168.1.1" }, new[] { "192.168.1.1" }, (string)null, false) }
            };
            var findings = check.Scan();
            // Findings come proxy first, then hosts file.
            Assert.Equal(new[] { "Proxy", "Hosts file" }, findings.Select(f => f.Area));
            Assert.All(findings, f => Assert.Equal(TrustLevel.Suspicious, f.Trust));
            Assert.Equal("6.6.6.6 www.google.com", findings[1].Detail);

            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            // Hosts is fixed before the proxy, by index into the first scan's list.
            Assert.True(check.FixChecked(findings[1], rescue).Done);
            Assert.True(check.FixChecked(findings[0], rescue).Done);
            Assert.Empty(check.Scan());
            // The fix removes only the redirect line, so two of the three lines remain.
            Assert.Equal(2, File.ReadAllLines(hosts).Length);
            // Undoing every entry restores the redirect and the proxy, so both findings return.
            foreach (var entry in rescue.List()) rescue.Undo(entry.Id);
            Assert.Equal(2, check.Scan().Count);
        }

        [Fact]
        public void SettingsSnapshotsKeepTheLastFiveAndRestoreHostsProxyAndHomepage()
        {
            var hosts = Path.Combine(_root, "hosts");
            File.WriteAllText(hosts, "127.0.0.1 localhost\n");
            Proxy(0, "");
            var clock = new DateTime(2026, 1, 1);
            // Now moves the clock on by one minute per call, giving each snapshot its own time;
            // ReadDns reports no adapters.
            var service = new SettingsSnapshotService { File = Path.Combine(_root, "snapshots.json"), HostsPath = hosts, Now = () => clock = clock.AddMinutes(1), ReadDns = () => new Dictionary<string, string[]>() };
            // The trusted install snapshot, given a Chrome homepage and then written as the file's
            // only snapshot.
            var trusted = service.Take("install", true);
            trusted.Browsers.Add(new BrowserSettings { Browser = "Chrome", Homepage = "https://start.example.org/" });
            File.WriteAllText(service.File, Newtonsoft.Json.JsonConvert.SerializeObject(new[] { trusted }));
            // Four untrusted scans bring the total to five, the most that are kept.
            for (int i = 0; i < 4; i++) service.Take("scan", false);
            Assert.Equal(5, service.Load().Count);
            // PlanBrowser returns the trusted homepage as the value to restore over the hijacked
            // one.
            Assert.Equal("https://start.example.org/", service.PlanBrowser("Chrome", "homepage", Hijacker).RestoreTo);
            // A sixth snapshot pushes out the oldest, the trusted one, so no trusted snapshot
            // remains.
            service.Take("scan", false);
            Assert.Null(service.LastTrusted());
            // The trusted snapshot alone is written back for the restores below.
            File.WriteAllText(service.File, Newtonsoft.Json.JsonConvert.SerializeObject(new[] { trusted }));

            File.WriteAllText(hosts, "6.6.6.6 www.google.com\n");
            Proxy(1, "proxy.example.net:8080");
            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            // Each restore succeeds and adds its own rescue entry, two in all; hosts returns to
            // its exact snapshot text and the proxy to disabled.
            Assert.True(service.RestoreHosts(rescue));
            Assert.True(service.RestoreProxy(rescue));
            Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(hosts));
            Assert.Equal(0, Convert.ToInt32(Value(InternetSettings, "ProxyEnable")));
            Assert.Equal(2, rescue.List().Count);

            // The homepage is written as it is, even with characters that a pattern would read.
            var prefs = Path.Combine(_root, "prefs.js");
            File.WriteAllText(prefs, "user_pref(\"browser.startup.homepage\", \"https://hijack.example/\");\n");
            // BrowserRunning false lets the prefs file be written.
            service.BrowserRunning = exe => false;
            Assert.True(service.RestoreFirefoxHomepage(prefs, "https://start.example.org/?q=$0", null));
            // In .NET regex replacement text, $0 stands for the whole match, so it appears here
            // unchanged only because the value is written literally.
            Assert.Contains("\"https://start.example.org/?q=$0\"", File.ReadAllText(prefs));
        }
    
        [Fact]
        public void AFootprintIsFoundFromItsDefinitionAndRemovedUndoably()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\FennoLinTests\EvilBar")) k.SetValue("ToolbarHook", "evil.dll");
            // Two valid definitions, so both parse and none is rejected, but only EvilBar's key
            // was created above.
            var parsed = FootprintDefinitions.Parse("[{\"name\":\"EvilBar\",\"category\":\"adware\",\"elements\":[{\"kind\":\"regkey\",\"value\":\"HKCU\\\\Software\\\\FennoLinTests\\\\EvilBar\",\"value_name\":\"ToolbarHook\"}]}," +
                "{\"name\":\"Missing\",\"category\":\"adware\",\"elements\":[{\"kind\":\"regkey\",\"value\":\"HKCU\\\\Software\\\\FennoLinTests\\\\NotThere\",\"value_name\":\"ToolbarHook\"}]}]");
            Assert.Equal(2, parsed.Footprints.Count);
            Assert.Empty(parsed.Rejected);
            // IsPulled false keeps every definition active.
            var engine = new FootprintEngine { Footprints = () => parsed.Footprints, IsPulled = name => false };
            var found = Assert.Single(engine.Scan(new FootprintInputs()));
            Assert.Equal("EvilBar", found.ThreatName);

            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            // Removal deletes ToolbarHook; undo puts it back, and the scan finds EvilBar again.
            Assert.True(new FootprintRemover().Remove(found, rescue).Done);
            Assert.Null(Value(@"Software\FennoLinTests\EvilBar", "ToolbarHook"));
            Assert.Empty(engine.Scan(new FootprintInputs()));
            rescue.Undo(Assert.Single(rescue.List()).Id);
            Assert.Single(engine.Scan(new FootprintInputs()));
        }

        [Theory]
        [InlineData("{\"name\":\"X\",\"category\":\"adware\",\"elements\":[{\"kind\":\"regkey\",\"value\":\"HKCR\\\\Software\\\\X\"}]}")]
        [InlineData("{\"name\":\"X\",\"category\":\"adware\",\"elements\":[{\"kind\":\"regkey\",\"value\":\"HKCU\\\\Software\"}]}")]
        [InlineData("{\"name\":\"X\",\"category\":\"adware\",\"enabled\":\"true\",\"elements\":[{\"kind\":\"folder\",\"value\":\"%APPDATA%\\\\EvilBar\"}]}")]
        [InlineData("{\"name\":\"X\",\"category\":\"adware\",\"elements\":[{\"kind\":\"teleport\",\"value\":\"x\"}]}")]
        public void FootprintDefinitionsThatAreTooBroadOrMalformedAreRejected(string json)
        {
            // The rows use the HKCR hive, the whole HKCU\Software key, enabled given as a string,
            // and an unknown kind; each of these single definitions is rejected and none is kept.
            var parsed = FootprintDefinitions.Parse("[" + json + "]");
            Assert.Empty(parsed.Footprints);
            Assert.Single(parsed.Rejected);
        }

        [Fact]
        public void SecurityHolesAreRatedAndUacIsFixedUndoably()
        {
            // The EnableLUA 0 written here is what Fix changes and undo restores; the ratings come
            // from the state passed in, not from the registry.
            using (var k = Registry.LocalMachine.CreateSubKey(UacKey)) k.SetValue("EnableLUA", 0, RegistryValueKind.DWord);
            // UAC off rates Critical, and AUOptions 1 makes Windows Update a Warning.
            var items = SecurityCheckService.EvaluateSecurityHoles(new SecurityCheckService.SecurityHolesState { EnableLUA = 0, AUOptions = 1, fDenyTSConnections = 0, GuestDisabled = true }, DateTime.Now);
            var uac = items.Single(i => i.Id == "User Account Control (UAC)");
            Assert.Equal(SecuritySeverity.Critical, uac.Severity);
            Assert.Equal(SecuritySeverity.Warning, items.Single(i => i.Id == "Windows Update").Severity);
            Assert.True(SecurityFixService.CanFix(uac));
            // UAC on with ConsentPromptBehaviorAdmin 5 rates Ok.
            Assert.Equal(SecuritySeverity.Ok, SecurityCheckService.EvaluateSecurityHoles(new SecurityCheckService.SecurityHolesState { EnableLUA = 1, ConsentPromptBehaviorAdmin = 5 }, DateTime.Now)
                .Single(i => i.Id == "User Account Control (UAC)").Severity);

            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            var result = new SecurityFixService { Rescue = rescue }.Fix(uac);
            Assert.True(result.Fixed);
            // Turning UAC back on reports that a restart is needed.
            Assert.True(result.NeedsRestart);
            using (var k = Registry.LocalMachine.OpenSubKey(UacKey)) Assert.Equal(1, Convert.ToInt32(k.GetValue("EnableLUA")));
            rescue.Undo(Assert.Single(rescue.List()).Id);
            using (var k = Registry.LocalMachine.OpenSubKey(UacKey)) Assert.Equal(0, Convert.ToInt32(k.GetValue("EnableLUA")));
        }

        [Fact]
        public void NotificationSpamIsRatedFromTheShippedListsAndRemovedWhileTheBrowserIsClosed()
        {
            // Two sites have setting 1 and one has setting 2; only the setting-1 sites are
            // expected in the list.
            Preferences(new JObject { ["profile"] = new JObject { ["content_settings"] = new JObject { ["exceptions"] = new JObject { ["notifications"] = new JObject
            {
                ["https://win-prize24.xyz:443,*"] = new JObject { ["setting"] = 1 },
                ["https://api.github.com:443,*"] = new JObject { ["setting"] = 1 },
                ["https://blocked.example.com:443,*"] = new JObject { ["setting"] = 2 }
            } } } } });
            var running = true;
            // The lambda reads the local running, so flipping it below changes what Remove sees.
            var spam = new NotificationSpam { BrowserRunning = b => running };
            var sites = spam.Read(_roots.Local, _roots.Roaming, false);
            Assert.Equal(new[] { "win-prize24.xyz:Spam", "api.github.com:Looks fine" }, sites.Select(s => s.Domain + ":" + s.Rating));

            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            string message;
            // Remove refuses while the browser runs and succeeds once running is false, leaving
            // only the GitHub site.
            Assert.False(spam.Remove(sites[0], rescue, out message));
            running = false;
            Assert.True(spam.Remove(sites[0], rescue, out message));
            Assert.Equal(new[] { "api.github.com" }, spam.Read(_roots.Local, _roots.Roaming, false).Select(s => s.Domain));
            // A domain found on neither shipped list rates Unknown.
            Assert.Equal("Unknown", spam.Rate("example.org"));
        }
    
        [Fact]
        public void SecurityExtrasWatchRemoteToolsExtensionChangesAndRestarts()
        {
            var watch = new RemoteAccessWatch { StateFile = Path.Combine(_root, "remote-access.json"), DomainJoined = () => false };
            // TeamViewer in the baseline raises no alert; AnyDesk, missing from it, does, matched
            // by the file name in the path.
            watch.TakeBaseline(new[] { "TeamViewer" });
            Assert.Null(watch.ShouldAlert("/opt/tv/TeamViewer.exe"));
            Assert.Equal("AnyDesk", watch.ShouldAlert("/opt/ad/AnyDesk.exe").Name);
            // IInstalledIt marks AnyDesk as the user's own install and silences it; Quick Assist
            // still alerts from a bare file name.
            watch.IInstalledIt(RemoteAccessWatch.Match("anydesk.exe"));
            Assert.Null(watch.ShouldAlert("/opt/ad/AnyDesk.exe"));
            Assert.Equal("Quick Assist", watch.ShouldAlert("quickassist.exe").Name);

            // The new owner and the newly added <all_urls> are both reported; storage, held
            // before, is not.
            var change = ExtensionChangeWatch.Compare(new ExtensionSnapshot { Owner = "Maker", Permissions = { "storage" } },
                                                      new ExtensionSnapshot { Owner = "Buyer", Permissions = { "storage", "<all_urls>" } });
            Assert.True(change.OwnerChanged);
            Assert.Equal(new[] { "<all_urls>" }, change.NewBroadPermissions);
            // Identical snapshots compare to null.
            Assert.Null(ExtensionChangeWatch.Compare(new ExtensionSnapshot { Permissions = { "tabs" } }, new ExtensionSnapshot { Permissions = { "tabs" } }));

            var clock = new DateTime(2026, 1, 1, 9, 0, 0);
            var guard = new SelfProtection { StateFolder = Path.Combine(_root, "selfprotection"), Now = () => clock };
            // Of four restarts three minutes apart, only the third returns true.
            Assert.Equal(new[] { false, false, true, false }, Enumerable.Range(0, 4).Select(i => { clock = clock.AddMinutes(3); return guard.RecordRestart(); }));
            Assert.True(guard.ShouldRestartTray(false));
            // A tray closed by the user isn't restarted; the service is restarted until
            // MarkUninstalling.
            guard.MarkUserClosedTray();
            Assert.False(guard.ShouldRestartTray(false));
            Assert.True(guard.ShouldRestartService(false));
            guard.MarkUninstalling();
            Assert.False(guard.ShouldRestartService(false));
        }
    }
}
