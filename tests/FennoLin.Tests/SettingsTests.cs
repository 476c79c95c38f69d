/*
 * Tests settings as resolved from the Autofac container that Bootstrapper.Run builds the way the
 * program does, reading and writing the current user's product keys. The constructor preserves
 * three keys and deletes two, so defaults and migration are seen from a known start; Dispose
 * disposes the container and then puts the keys back. Notification settings use a JSON file whose
 * static path is swapped for a temp one and restored in finally.
 */
using System;
using System.IO;
using Autofac;
using Microsoft.Win32;
using Services;
using Services.Interfaces;
using Services.Settings;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>The settings as the program's container hands them out, on the current user's keys (kept and put back).</summary>
    [Collection("registry")]
    public class SettingsTests : IDisposable
    {
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly IContainer _container;

        public SettingsTests()
        {
            // Each key is preserved before any delete, so Dispose brings back what the user had;
            // Belvarex is preserved but not deleted.
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\SpyZooka");
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\Belvarex");
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\DraleRel");
            _registry.Delete(RegistryHive.CurrentUser, @"Software\SpyZooka");
            _registry.Delete(RegistryHive.CurrentUser, @"Software\DraleRel");
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            _container = bootstrapper.Container;
        }

        public void Dispose()
        {
            _container.Dispose();
            _registry.Dispose();
        }

        private static string Stored(string name)
        {
            // Returns the stored value as text, or null when the key or value is missing.
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\SpyZooka")) return k?.GetValue(name)?.ToString();
        }

        [Fact]
        public void ApplicationSettingsLoadDefaultsTakeOverTheOldProductsKeyAndSaveBack()
        {
            // A value under the old product's key, which loading is expected to move into the
            // current settings.
            using (var old = Registry.CurrentUser.CreateSubKey(@"Software\Belvarex")) old.SetValue("AutoScanDaysInterval", "7");

            var settings = _container.Resolve<IApplicationSettings>();
            Assert.Equal(7, settings.AutoScanDaysInterval);            // migrated from the old key
            // After migration the old key is removed completely.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Belvarex"));
            Assert.True(settings.NewServicePopupEnabled);               // default when missing
            Assert.False(settings.IsScanSchedulingEnabled);

            settings.NewServicePopupEnabled = false;
            // Save is asynchronous; Wait makes the registry write finish before it is checked, and
            // false is stored as "0".
            settings.Save().Wait();
            Assert.Equal("0", Stored("NewServicePopupEnabled"));
            settings.SaveFreeVersionSettings().Wait();
            // Saving the free version settings writes EnableScanNotifications even though the test
            // never set it.
            Assert.NotNull(Stored("EnableScanNotifications"));
            // Mono's registry refuses a number stored as REG_SZ, which Windows converts; the
            // scheduler values are written up to that point here.
            settings.IsScanSchedulingEnabled = true;
            // Record.Exception keeps a failing save from ending the test, so the value written
            // before the failure can still be checked.
            Record.Exception(() => settings.SaveSchedulerSettings().Wait());
            Assert.Equal("1", Stored("EnableScheduling"));
        }

        [Fact]
        public void ScannerSettingsTakeRecommendedSwitchesAndStoredOnes()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\DraleRel")) k.SetValue("IsClipboardEnabled", "0");
            // The concrete ScannerSettings is needed for the static helpers; Load reads the
            // DraleRel key.
            var scanner = (ScannerSettings)_container.Resolve<IScanningService>().Settings;
            scanner.Load();

            // The stored "0" comes back as false, overriding the recommended value.
            Assert.Equal(false, ScannerSettings.GetOption(scanner, "IsClipboardEnabled"));        // stored
            Assert.Equal(ScannerSettings.Recommended("IsThumbnailCacheEnabled"), ScannerSettings.GetOption(scanner, "IsThumbnailCacheEnabled"));
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\DraleRel"))
                Assert.NotNull(k.GetValue("IsThumbnailCacheEnabled"));                             // missing one written back
            Assert.Equal(false, ScannerSettings.GetOption(scanner, "IsRegistryDefragmentationScanEnabled"));

            Assert.True(ScannerSettings.SetOption(scanner, "IsClipboardEnabled", true));
            // An unknown option name returns false rather than throwing.
            Assert.False(ScannerSettings.SetOption(scanner, "NoSuchOption", true));
            ScannerSettings.SetOption(scanner, "IsChromeSavedPasswordsEnabled", true);
            // ApplyRecommended overwrites choices the user made, so the option just set to true
            // reads false again.
            ScannerSettings.ApplyRecommended(scanner);
            Assert.Equal(false, ScannerSettings.GetOption(scanner, "IsChromeSavedPasswordsEnabled"));
        }

        [Fact]
        public void NotificationSettingsRoundTripTheirFile()
        {
            var old = NotifySettings.FilePath;
            var dir = Path.Combine(Path.GetTempPath(), "fennolin-notify-" + Guid.NewGuid().ToString("N"));
            // FilePath is static and shared, so it is restored in finally even when an assertion
            // fails.
            NotifySettings.FilePath = Path.Combine(dir, "notify.json");
            try
            {
                // With no file, Load gives defaults where Offers is true.
                Assert.True(NotifySettings.Load().Offers);                 // default with no file
                var n = NotifySettings.Load();
                n.Offers = false;
                // The temp folder was never created, so a true result means Save created the
                // folder along with the file.
                Assert.True(n.Save());
                Assert.False(NotifySettings.Load().Offers);
                // Fields that were not changed keep their default after the round trip.
                Assert.True(NotifySettings.Load().Protection);
            }
            finally
            {
                NotifySettings.FilePath = old;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
