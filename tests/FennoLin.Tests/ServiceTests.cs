/*
 * Runs the uninstall-monitoring service two ways: as a separate mono-service process for the
 * leftovers flow, and in-process through a subclass exposing OnStart and OnStop for the
 * new-service check. The constructor points HKLM\SOFTWARE\FennoLin InstallPath at a temp folder,
 * where the service writes its log and the leftovers file, and seeds per-user settings under
 * HKEY_USERS for a fixed SID. Leftovers tests create uninstall entries before the service starts,
 * so they are in its baseline, then delete them inside the body and poll the install folder for
 * the result. Dispose restores the registry, writes the earlier InstallPath back when there was
 * one, and removes the install folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.Interfaces;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>The service as the program starts it, on keys under Mono's registry and a temp install folder.</summary>
    [Collection("registry")]
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The fixed SID names the HKEY_USERS subkey that holds the per-user settings the
        /// constructor writes.
        /// </summary>
        private const string UserSid = "S-1-5-21-424242-FennoLinTests";
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly string _install = Path.Combine(Path.GetTempPath(), "fennolin-install-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldInstallPath;

        public ServiceTests()
        {
            Directory.CreateDirectory(_install);
            using (var key = _registry.Create(RegistryHive.LocalMachine, @"SOFTWARE\FennoLin"))
            {
                // The previous path is read before it is overwritten; null means there was none,
                // and Dispose then writes nothing back.
                _oldInstallPath = key.GetValue("InstallPath") as string;
                key.SetValue("InstallPath", _install);
            }
            // Where Windows keeps that user's HKEY_CURRENT_USER\Software\SpyZooka, which ApplicationSettings writes.
            using (var user = _registry.Create(RegistryHive.Users, UserSid + @"\Software\SpyZooka"))
            {
                user.SetValue("IsLogReportsEnabled", "1");
                user.SetValue("IsUninsatllAppPopupEnabled", "1");
                user.SetValue("NewServicePopupEnabled", "1");
            }
        }

        public void Dispose()
        {
            _registry.Dispose();
            if (_oldInstallPath != null)
            {
                // Writing the old path back happens after _registry.Dispose, so it is the last
                // value left in the key.
                using (var key = _registry.Create(RegistryHive.LocalMachine, @"SOFTWARE\FennoLin")) key.SetValue("InstallPath", _oldInstallPath);
            }
            // Teardown errors are swallowed so a folder that cannot be removed does not fail the
            // test.
            try { Directory.Delete(_install, true); } catch (Exception) { }
        }

        /// <summary>
        /// Log file the service writes under the install path; every check below reads its text.
        /// </summary>
        private string Log => Path.Combine(_install, "logs", "FennoLin.Uninstaller.log");

        private class StartedService : FennoLinUninstaller
        {
            public void Start() => OnStart(new string[0]);
            /// <summary>
            /// AdminChannel.InService is static, so Halt sets it to false after OnStop to keep
            /// later tests from seeing the service as still running.
            /// </summary>
            public void Halt() { OnStop(); Services.Admin.AdminChannel.InService = false; }
        }

        [Theory]
        [InlineData("1")]
        [InlineData("0")]
        public void UnderMonoServiceAnUninstalledProgramsLeftoversAreHandedToThePopupUnlessTheUserTurnedItOff(string popupEnabled)
        {
            // Replaces the constructor's "1" with the theory value before the service starts and
            // reads it.
            using (var user = _registry.Create(RegistryHive.Users, UserSid + @"\Software\SpyZooka")) user.SetValue("IsUninsatllAppPopupEnabled", popupEnabled);
            // The program folder sits beside the install folder, as "<install>-app\Leftover Test
            // Program"; UnderMonoService deletes its parent afterwards.
            var appDir = Path.Combine(_install, "..", Path.GetFileName(_install) + "-app", "Leftover Test Program");
            Directory.CreateDirectory(appDir);
            File.WriteAllText(Path.Combine(appDir, "settings.ini"), "x=1");
            var uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FLServiceTestApp";
            using (var app = _registry.Create(RegistryHive.LocalMachine, uninstallKey))
            {
                app.SetValue("DisplayName", "Leftover Test Program");
                app.SetValue("DisplayVersion", "4.5");
                // The full path is stored so the service can find settings.ini as the one file
                // left behind.
                app.SetValue("InstallLocation", Path.GetFullPath(appDir));
            }

            var blacklistedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FLServiceTestBlacklisted";
            using (var app = _registry.Create(RegistryHive.LocalMachine, blacklistedKey))
            {
                app.SetValue("DisplayName", "Microsoft Test Runtime");
                // This entry shares the same install location, so only its name keeps it from
                // being reported.
                app.SetValue("InstallLocation", Path.GetFullPath(appDir));
            }

            UnderMonoService(() =>
            {
                // Both entries disappear after the baseline is taken, which is what makes them
                // look uninstalled to the running service.
                _registry.Delete(RegistryHive.LocalMachine, blacklistedKey);
                _registry.Delete(RegistryHive.LocalMachine, uninstallKey);

                var leftovers = Path.Combine(_install, "leftovers");
                var deadline = DateTime.UtcNow.AddSeconds(45);
                while (!File.Exists(leftovers) && !(File.Exists(Log) && File.ReadAllText(Log).Contains("Removed from Installed > Leftover Test Program")) && DateTime.UtcNow < deadline) Thread.Sleep(500);
                if (popupEnabled == "0")
                {
                    // With the popup off the decision shows only in the log, as ShouldShow: False,
                    // and no leftovers file appears.
                    Assert.Contains("ShouldShow: False", File.ReadAllText(Log));
                    Assert.False(File.Exists(leftovers));
                    return;
                }
                Assert.True(File.Exists(leftovers), "no leftovers file");
                // Gives the service time to finish writing the file and the log before they are
                // read.
                Thread.Sleep(500);

                // The leftovers file holds Base64 text of UTF-8 JSON, so it is decoded twice
                // before parsing.
                var json = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(leftovers))));
                Assert.Equal("Leftover Test Program", (string)json["Name"]);
                Assert.Equal("4.5", (string)json["Version"]);
                // Only settings.ini was created, so FilesLeft must hold exactly one entry.
                Assert.EndsWith("settings.ini", (string)json["FilesLeft"].Single()["FileName"]);
                var log = File.ReadAllText(Log);
                Assert.Contains("[Uninstall Monitor] > Opening Popup", log);
                // A blacklisted name is never taken as uninstalled.
                Assert.DoesNotContain("Uninstalled > Microsoft Test Runtime", log);
            }, Path.GetDirectoryName(appDir));
        }

        [Fact]
        public void AProgramWithNoLeftoversLeavesTheBaselineSoTheNextUninstalledOneIsScanned()
        {
            // Here the program folder is "<install>-app\Second Test Program", and the same parent
            // is deleted at the end.
            var appDir = Path.Combine(_install + "-app", "Second Test Program");
            Directory.CreateDirectory(appDir);
            File.WriteAllText(Path.Combine(appDir, "data.ini"), "x=1");
            // The baseline lists HKLM's programs before HKCU's, so the one with no install location is taken first.
            var noLocationKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FLServiceTestNoLocation";
            var secondKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FLServiceTestSecond";
            // No InstallLocation, so this program has nothing to scan and should yield "No
            // Leftovers".
            using (var app = _registry.Create(RegistryHive.LocalMachine, noLocationKey)) app.SetValue("DisplayName", "Nowhere Test Program");
            using (var app = _registry.Create(RegistryHive.CurrentUser, secondKey))
            {
                app.SetValue("DisplayName", "Second Test Program");
                app.SetValue("InstallLocation", Path.GetFullPath(appDir));
            }

            UnderMonoService(() =>
            {
                _registry.Delete(RegistryHive.LocalMachine, noLocationKey);
                _registry.Delete(RegistryHive.CurrentUser, secondKey);
                var leftovers = Path.Combine(_install, "leftovers");
                // Only the leftovers file ends this wait, after up to 60 s, since the second
                // program must reach the popup.
                var deadline = DateTime.UtcNow.AddSeconds(60);
                while (!File.Exists(leftovers) && DateTime.UtcNow < deadline) Thread.Sleep(500);
                Assert.True(File.Exists(leftovers), "no leftovers file");
                Thread.Sleep(500);
                var json = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(leftovers))));
                Assert.Equal("Second Test Program", (string)json["Name"]);
                // The log must show the no-leftovers case was passed over, not stopped at, before
                // the second program was scanned.
                Assert.Contains("[Uninstall Monitor] > No Leftovers. Move on", File.ReadAllText(Log));
            }, _install + "-app");
        }

        /// <summary>
        /// Runs the service under mono-service; the body starts once OnStart has taken the
        /// baseline. kill, as the README says, then stops the service (OnStop) and its process.
        /// </summary>
        private void UnderMonoService(Action body, string appFolder)
        {
            var exe = typeof(FennoLinUninstaller).Assembly.Location;
            var lockFile = Path.Combine(_install, "service.lock");
            // -l names a lock file that holds the service's process id, read below to stop it;
            // --debug is passed to mono-service.
            var service = Process.Start(new ProcessStartInfo("mono-service", $"--debug -l:{lockFile} {exe}") { UseShellExecute = false });
            try
            {
                // A fixed 4 s pause before the body stands in for OnStart having taken its
                // baseline of installed programs.
                Thread.Sleep(4000);
                body();
                // Sends kill to the process id from the lock file and expects the service to exit
                // within 10 s.
                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                Assert.True(service.WaitForExit(10000), "the service did not stop");
            }
            finally
            {
                // If the body threw or kill did not end the process, the process id from the lock
                // file is killed again before the app folder is deleted.
                if (!service.HasExited)
                {
                    var pid = File.Exists(lockFile) ? File.ReadAllText(lockFile).Trim() : null;
                    if (pid != null) Process.Start("kill", pid).WaitForExit();
                }
                service.WaitForExit(10000);
                Directory.Delete(appFolder, true);
            }
        }

        [Fact]
        public void ANewServiceMakesThePopupStartWithItsNameAndAPerUserServiceDoesNot()
        {
            // Runs in this process: Start calls OnStart, which builds the container ServiceLocator
            // hands out below.
            var service = new StartedService();
            service.Start();
            try
            {
                Assert.NotNull(ServiceLocator.Current.GetInstance<IContainer>().Resolve<ILog>());
                using (var svc = _registry.Create(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\FLTestOldService"))
                {
                    // This service exists before the first HandleNewServices call, so it belongs
                    // to the baseline and is never reported.
                    svc.SetValue("Type", 32, RegistryValueKind.DWord);
                    svc.SetValue("DisplayName", "FennoLin Test Old Service");
                }
                Assert.False(service.HandleNewServices()); // the first pass only takes the baseline

                using (var svc = _registry.Create(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\FLTestNewService"))
                {
                    // Added after the baseline; its Type 16 entry is expected in the shown list.
                    svc.SetValue("Type", 16, RegistryValueKind.DWord);
                    svc.SetValue("DisplayName", "FennoLin Test New Service");
                }
                using (var svc = _registry.Create(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\FLTestUserService"))
                {
                    // Also added after the baseline, but with Type 224 it must not appear in the
                    // list.
                    svc.SetValue("Type", 224, RegistryValueKind.DWord);
                    svc.SetValue("DisplayName", "FennoLin Test User Service");
                }
                // The start as the console user needs Windows; the decision is in the log.
                service.HandleNewServices();
                var log = File.ReadAllText(Log);
                // Exactly one FinalServices line must be logged, and it must end with the Type 16
                // service's name alone.
                var shown = log.Split('\n').Single(l => l.Contains("Show Data > FinalServices:"));
                Assert.EndsWith("FinalServices: FennoLin Test New Service", shown.TrimEnd());
            }
            finally
            {
                // Halt runs even when an assertion fails, so the static in-service flag is always
                // cleared.
                service.Halt();
            }
        }
    }
}
