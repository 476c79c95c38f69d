using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.AntiTracking;
using Services.BrowserExtensions;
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
        private const string Hijacker = "http://search.myway.com/?q=";
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fennolin-browsers-" + Guid.NewGuid().ToString("N"));
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly BrowserCatalog.Roots _roots;
        private readonly string _chromeProfile;

        public BrowsersTests()
        {
            _roots = new BrowserCatalog.Roots { Local = Path.Combine(_root, "local"), Roaming = Path.Combine(_root, "roaming") };
            _chromeProfile = Path.Combine(_roots.Local, BrowserCatalog.Get("chrome").DataFolder, "Default");
            Directory.CreateDirectory(_chromeProfile);
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\Policies\Google\Chrome");
            _registry.Preserve(RegistryHive.CurrentUser, AdIdKey);
        }

        public void Dispose()
        {
            _registry.Dispose();
            Directory.Delete(_root, true);
        }

        private void Preferences(JObject prefs) => File.WriteAllText(Path.Combine(_chromeProfile, "Preferences"), prefs.ToString());

        [Fact]
        public void TheCatalogFindsProfilesAndAHijackedHomepageIsFoundRestoredAndUndoable()
        {
            Assert.Equal(new[] { Path.Combine(_roots.Local, BrowserCatalog.Get("chrome").DataFolder) }, BrowserCatalog.DataDirs(BrowserCatalog.Get("chrome"), _roots));
            Assert.Empty(BrowserCatalog.DataDirs(BrowserCatalog.Get("firefox"), _roots));
            Preferences(new JObject { ["homepage"] = Hijacker + "home", ["session"] = new JObject { ["startup_urls"] = new JArray("https://example.org/") } });

            var service = new BrowserHijackService { LocalAppData = _roots.Local, AppData = _roots.Roaming, IsRunning = names => false };
            var finding = Assert.Single(service.Scan());
            Assert.Equal("homepage", finding.Setting);
            Assert.Equal("Chrome", finding.BrowserName);

            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            Assert.Equal(CleanSkipReason.BrowserOpen, new BrowserHijackService { LocalAppData = _roots.Local, AppData = _roots.Roaming, IsRunning = names => true }.Fix(finding, rescue).Reason);
            Assert.True(service.Fix(finding, rescue).Done);
            Assert.Empty(service.Scan());
            Assert.Contains("example.org", File.ReadAllText(Path.Combine(_chromeProfile, "Preferences")));

            rescue.Undo(Assert.Single(rescue.List()).Id);
            Assert.Single(service.Scan());
        }

        [Fact]
        public void ExtensionsAreListedWithTrustAndTurnedOffThroughThePolicyUndoably()
        {
            var version = Path.Combine(_chromeProfile, "Extensions", "abcdefghijklmnopabcdefghijklmnop", "1.0_0");
            Directory.CreateDirectory(version);
            File.WriteAllText(Path.Combine(version, "manifest.json"), "{\"name\":\"Coupons\",\"version\":\"1.0\",\"chrome_url_overrides\":{\"newtab\":\"tab.html\"}}");
            Preferences(new JObject { ["extensions"] = new JObject { ["settings"] = new JObject { ["abcdefghijklmnopabcdefghijklmnop"] = new JObject { ["location"] = 1, ["state"] = 1 } } } });

            var ext = Assert.Single(BrowserExtensionsService.GetAll(_roots));
            Assert.Equal("Coupons", ext.Name);
            Assert.Equal(TrustLevel.Suspicious, ext.Trust.Level);
            Assert.Contains("new tab", ext.Trust.Reason);

            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            var toggler = new BrowserExtensionToggler { Rescue = rescue };
            Assert.Null(toggler.SetOff(ext, true));
            Assert.Contains(ext.Id, toggler.BlockedIds("Chrome", true));
            Assert.Null(toggler.SetOff(ext, true));
            Assert.Single(toggler.BlockedIds("Chrome", true));

            rescue.Undo(Assert.Single(rescue.List()).Id);
            Assert.Empty(toggler.BlockedIds("Chrome", true));
        }
    
        private static object Value(string key, string name)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(key)) return k?.GetValue(name);
        }

        [Fact]
        public void AntiTrackingSetsProtectionsUndoablyAndTheLockPutsThemBack()
        {
            var rescue = new RescueCenter(Path.Combine(_root, "rescue"));
            var service = new AntiTrackingService { Rescue = rescue, IsBrowserInstalled = b => b == "Chrome", LockFile = Path.Combine(_root, "lock.json") };
            Assert.Equal(2, service.Set(new[] { "cookies", "adid" }, true));
            Assert.Equal(0, service.Set(new[] { "cookies" }, true));
            var states = service.GetStates();
            Assert.True(states.Single(s => s.Def.Id == "cookies").On);
            Assert.Equal(new[] { "Chrome" }, states.Single(s => s.Def.Id == "cookies").Browsers);
            Assert.Equal(1, Convert.ToInt32(Value(@"Software\Policies\Google\Chrome", "BlockThirdPartyCookies")));

            service.Lock(true);
            Registry.CurrentUser.OpenSubKey(@"Software\Policies\Google\Chrome", true).DeleteValue("BlockThirdPartyCookies");
            Assert.Equal(1, service.EnforceLock());
            Assert.Equal(1, Convert.ToInt32(Value(@"Software\Policies\Google\Chrome", "BlockThirdPartyCookies")));
            Assert.Equal(1, service.ChangedBackThisMonth());

            service.Lock(false);
            Assert.Equal(2, service.Set(new[] { "cookies", "adid" }, false));
            Assert.Null(Value(@"Software\Policies\Google\Chrome", "BlockThirdPartyCookies"));
            Assert.Equal(1, Convert.ToInt32(Value(AdIdKey, "Enabled")));
            rescue.Undo(rescue.List().First().Id);
            Assert.Equal(0, Convert.ToInt32(Value(AdIdKey, "Enabled")));
        }
    }
}
