/*
 * These tests run against a real current-user registry key. Each test's constructor hands that key
 * to TestRegistry, deletes it and recreates it empty, then runs the Bootstrapper to build an
 * Autofac container. The first test stores scan and error counters and checks that the statistics
 * engine reads them back, and it also checks version-string parsing. The second checks the
 * schedule and pro-default decisions for a free licence. The third checks that the popup source
 * service resolves to a shared instance.
 */
using System;
using System.Linq;
using Autofac;
using Microsoft.Win32;
using Services;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Settings;
using Services.Utils;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The shared "registry" collection stops xunit from running these tests in parallel with other
    /// tests in that collection.
    /// </summary>
    [Collection("registry")]
    public class StatisticsAndDefaultsTests : IDisposable
    {
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly IContainer _container;

        public StatisticsAndDefaultsTests()
        {
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\DraleRel");
            _registry.Delete(RegistryHive.CurrentUser, @"Software\DraleRel");
            // The key must exist again after the delete, because OpenSubKey returns null for a
            // missing key and the counter write would then fail.
            Registry.CurrentUser.CreateSubKey(@"Software\DraleRel").Dispose();   // the counters' key, as installed
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            _container = bootstrapper.Container;
        }

        public void Dispose()
        {
            _container.Dispose();
            _registry.Dispose();
        }

        [Fact]
        public void StatisticsCountScansAndFindingsFromTheStoredCounters()
        {
            var stats = _container.Resolve<IStatisticsEngine>();
            stats.Refresh().Wait();
            // The baseline is read after a Refresh, so the assertion counts only the two
            // increments and not whatever values were already stored.
            var scans = stats.TotalScans;

            stats.IncrementScansCount();
            stats.IncrementScansCount();
            // A counter as the scan stores it (REG_SZ).
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\DraleRel", true)) k.SetValue(UsageStatisticsUtils.errorTypes[0] + "_Errors", "5");
            // A second Refresh is needed to pick up the value written straight into the registry.
            // The string "5" for the one error type must come back as 5 errors.
            stats.Refresh().Wait();

            Assert.Equal(scans + 2, stats.TotalScans);
            Assert.Equal(5, stats.ErrorsToDate);
            // One statistics entry is expected per error type.
            Assert.Equal(UsageStatisticsUtils.errorTypes.Length, stats.Statistics.Count);

            var versions = new VersionUtils(new LoggerNoLog());
            Assert.Equal(new Version(2, 5, 0, 0), versions.StringToVersion("2.5"));
            // A null string falls back to version 1.0.0.0.
            Assert.Equal(new Version(1, 0, 0, 0), versions.StringToVersion(null));
        }

        [Fact]
        public void ScheduleAndProDefaultsFollowTheLicenceWhichIsFreeHere()
        {
            var isPro = new SubscriptionUtils().getRegistrationStatus("", false) == RegistrationResponseTypes.VALID_CODE;
            Assert.False(isPro);
            Assert.Null(ScheduleDefaults.Decide(null, isPro, false));          // free: never scheduled
            Assert.Equal("custom", ScheduleDefaults.Decide("custom", isPro, false));
            Assert.Equal("auto", ScheduleDefaults.Decide(null, true, false));
            Assert.Equal("custom", ScheduleDefaults.Decide("manual", true, true));

            var id = ProDefaults.LicenseId("ABCD-1234");
            // The hyphen and the space give the same id, so the separator does not change the id.
            Assert.Equal(id, ProDefaults.LicenseId("ABCD 1234"));
            Assert.True(ProDefaults.Decide(id, id, null, false, null, true, null).Skip);
            var plan = ProDefaults.Decide(null, id, null, false, false, true, "0");
            Assert.Equal("auto", plan.ScheduleMode);
            Assert.False(plan.TurnOnBlocker);                                   // the user turned it off
            Assert.True(plan.KeepAutoUpdateOff);
            Assert.False(ProDefaults.MarkExistingInstall(null, isPro));
        }

        [Fact]
        public void ThePopupSourceServiceIsTheOneBothInterfaceCopiesDescribe()
        {
            var popup = _container.Resolve<IPopupSourceService>();
            Assert.IsType<PopupSourceService>(popup);
            popup.IsSecondUpdateAvailablePopup = true;
            popup.IsLorvoDor = true;
            popup.IsIronSource = true;
            // A fresh resolve returns the object changed above, so the container shares a single
            // instance.
            Assert.True(_container.Resolve<IPopupSourceService>().IsSecondUpdateAvailablePopup);
        }
    }
}
