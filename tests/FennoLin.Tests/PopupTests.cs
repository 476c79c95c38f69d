/*
 * Tests the popup program's start switches, the uninstall popup's handling of the leftovers record
 * and the reminder settings, all against the real registry. Each test instance makes its own
 * temporary install folder and stores it as InstallPath under the machine's FennoLin key, and the
 * view models find the leftovers record in that folder. View models and services are resolved from
 * a container built by running the program's Bootstrapper. Settings are checked by reading the
 * current user's settings key directly. The "registry" collection keeps these tests from running
 * in parallel with the other classes in that collection, which touch the same keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Autofac;
using EvlaNex;
using EvlaNex.ViewModels;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Models.AdvancedTools.HardwareMonitor;
using Services.Utils;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>The popup program's parts that run without WPF: its switches, the leftovers read and the reminders.</summary>
    [Collection("registry")]
    public class PopupTests : IDisposable
    {
        /// <summary>
        /// Current-user key holding the popup and reminder settings that Setting reads and several
        /// tests change.
        /// </summary>
        private const string Settings = @"Software\SpyZooka";
        private readonly TestRegistry _registry = new TestRegistry();
        /// <summary>
        /// A new GUID per instance, in "N" form (32 hex digits, no dashes), so runs never share an
        /// install folder.
        /// </summary>
        private readonly string _install = Path.Combine(Path.GetTempPath(), "fennolin-popup-" + Guid.NewGuid().ToString("N"));

        public PopupTests()
        {
            // Both keys the tests write to are handed to Preserve before anything is written to
            // them.
            _registry.Preserve(RegistryHive.CurrentUser, Settings);
            _registry.Preserve(RegistryHive.LocalMachine, @"SOFTWARE\FennoLin");
            Directory.CreateDirectory(_install);
            // The using closes the key handle as soon as the path is written, before any view
            // model reads it.
            using (var key = _registry.Create(RegistryHive.LocalMachine, @"SOFTWARE\FennoLin")) key.SetValue("InstallPath", _install);
            // The view models end the program through it (PresentationFramework's stand-in here).
            if (System.Windows.Application.Current == null) new System.Windows.Application();
        }

        public void Dispose()
        {
            // The registry is disposed first. The recursive delete then also removes the leftovers
            // and args files left in the folder.
            _registry.Dispose();
            Directory.Delete(_install, true);
        }

        /// <summary>
        /// Every call runs a new Bootstrapper, so whatever a resolved object reads at construction
        /// reflects the registry and files as they are at that moment.
        /// </summary>
        private static IContainer Container()
        {
            var bootstrapper = new EvlaNex.Bootstrapper();
            bootstrapper.Run();
            return bootstrapper.Container;
        }

        private static string Setting(string name)
        {
            // A missing key or value gives null from key?.GetValue, and Convert.ToString turns
            // that into an empty string instead of null. A stored number or string comes back as
            // text, which is why the asserts compare with "1" and "0".
            using (var key = Registry.CurrentUser.OpenSubKey(Settings)) return Convert.ToString(key?.GetValue(name));
        }

        /// <summary>
        /// Matching is case-sensitive ("--AppUninstalled" gives None). A switch outside the
        /// recognised set, or no arguments at all, also gives None. Stray words before the switch,
        /// such as a path split at its space, do not prevent a match.
        /// </summary>
        [Theory]
        [InlineData(new[] { "--appuninstalled" }, "AppUninstalled")]
        [InlineData(new[] { "Files", @"(x86)\FennoLin\EvlaNex.exe", "--appuninstalled" }, "AppUninstalled")]
        [InlineData(new[] { "--serviceinstalled", "--services", "W10=" }, "ServiceInstalled")]
        [InlineData(new[] { "--showexpiredreminder" }, "SubscriptionExpired")]
        [InlineData(new[] { "--autoupdate" }, "UpdateFreeVersion")]
        [InlineData(new[] { "--AppUninstalled" }, "None")]
        [InlineData(new[] { "--analyzetuneup" }, "None")]
        [InlineData(new string[0], "None")]
        public void TheFirstKnownSwitchNamesThePopupAndAnythingElseNone(string[] args, string popup)
        {
            // ToString yields the enum member's name, which is what the second column holds.
            Assert.Equal(popup, StartSwitches.Parse(args).ToString());
        }

        [Fact]
        public void TheNewServicesComeFromTheSwitchAsTheServiceWritesThem()
        {
            var sent = new List<WindowsService> { new WindowsService { Name = "Fax Relay" }, new WindowsService { Name = "Printer Helper" } };
            // The payload is built in the same way the test expects the service to send it: the
            // list as JSON, then its UTF-8 bytes, then Base64, passed as the argument after
            // "--services".
            var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sent)));

            var got = StartSwitches.NewServices(new[] { "--serviceinstalled", "--services", b64 });

            Assert.Equal(new[] { "Fax Relay", "Printer Helper" }, got.Select(s => s.Name));
            // A missing value after "--services", or text that is not Base64, makes NewServices
            // return null rather than throw.
            Assert.Null(StartSwitches.NewServices(new[] { "--serviceinstalled", "--services" }));
            Assert.Null(StartSwitches.NewServices(new[] { "--serviceinstalled", "--services", "not base64!" }));
        }

        /// <summary>The leftovers record as the service writes it (FennoLinUninstaller).</summary>
        private string WriteLeftovers(params FileErrorItem[] filesLeft)
        {
            // The anonymous object supplies the Name, Size, Version and FilesLeft fields. The file
            // "leftovers" in the install folder holds that JSON as Base64 of its UTF-8 bytes.
            var json = JsonConvert.SerializeObject(new { Name = "Old Editor", Size = 1234UL, Version = "2.0", FilesLeft = filesLeft });
            var leftovers = Path.Combine(_install, "leftovers");
            File.WriteAllText(leftovers, Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
            return leftovers;
        }

        [Fact]
        public void TheUninstallPopupReadsAndDeletesTheLeftoversAndItsSwitchTurnsThePopupOff()
        {
            var leftovers = WriteLeftovers(new FileErrorItem { FileName = "editor.ini", FolderName = @"C:\Old Editor", Issue = "Application Files", ShouldFix = true });
            // Passing false makes DeleteValue skip an absent value without throwing. Removing the
            // flag exercises the missing-flag path asserted below.
            Registry.CurrentUser.CreateSubKey(Settings).DeleteValue("IsUninsatllAppPopupEnabled", false);

            // Resolving the view model is enough: no command runs before the asserts, so the
            // record is read and deleted during construction.
            var vm = Container().Resolve<AppUinstalledPopupViewModel>();

            Assert.Equal("Old Editor", vm.UninstalledApp.Name);
            Assert.Equal("2.0", vm.UninstalledApp.Version);
            Assert.Equal(@"C:\Old Editor", vm.UninstalledApp.FilesLeft.Single().FolderName);
            Assert.True(vm.HasLeftovers);
            Assert.False(File.Exists(leftovers));
            // Free mode: no licence is stored.
            Assert.False(vm.IsActive);
            // A missing flag counts as on and is written so; "don't show again" is unticked.
            Assert.Equal("1", Setting("IsUninsatllAppPopupEnabled"));
            // ShouldShowPopup reflects the "don't show again" tick, so it stays false while the
            // flag is "1".
            Assert.False(vm.ShouldShowPopup);

            vm.ShouldShowPopup = true;
            // Ticking "don't show again" and running the toggle turns the popup off, which is
            // stored as "0".
            vm.ToggleUninstallService.Execute(null);
            Assert.Equal("0", Setting("IsUninsatllAppPopupEnabled"));
        }

        /// <summary>
        /// The expected text is the list of arguments the main program receives, each followed by
        /// '|'. Leftovers give /clean with the app's name and version; an empty list gives
        /// /startscan.
        /// </summary>
        [Theory]
        [InlineData(true, "/clean|--popup|uninstall|--leftovererrors|--appname|Old Editor|--appversion|2.0")]
        [InlineData(false, "/startscan|--popup|uninstall")]
        public void CompleteHandsTheLeftoversToTheMainProgramOrStartsAScan(bool leftovers, string expected)
        {
            // The main program beside Services.dll, made by the test: it writes down its arguments.
            var main = FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName);
            var args = Path.Combine(_install, "args.txt");
            // The script prints each argument followed by '|'. It writes to a .tmp file and then
            // renames it, so the polling loop never sees a half-written args file.
            File.WriteAllText(main, "#!/bin/sh\nprintf '%s|' \"$@\" > " + args + ".tmp && mv " + args + ".tmp " + args + "\n");
            // chmod must finish before the view model starts the script, otherwise it cannot be
            // executed.
            Process.Start("chmod", "+x " + main).WaitForExit();
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FennoLin", "data");
            // The data file under local application data lives outside the temp folder, so its old
            // content is kept and put back in finally, or the file is deleted if it did not exist.
            var oldData = File.Exists(data) ? File.ReadAllText(data) : null;
            try
            {
                WriteLeftovers(leftovers ? new[] { new FileErrorItem { FileName = "editor.ini", FolderName = "/tmp/Old Editor" } } : new FileErrorItem[0]);
                Container().Resolve<AppUinstalledPopupViewModel>().CompleteCommand.Execute(null);

                // Polls up to 100 times at 100 ms each, giving the script about 10 seconds to
                // write its arguments.
                for (var i = 0; i < 100 && !File.Exists(args); i++) Thread.Sleep(100);
                Assert.Equal(expected + "|", File.ReadAllText(args));
                if (leftovers)
                {
                    // The file list is handed over through the data file as Base64 of UTF-8 JSON,
                    // and is decoded here in the reverse order.
                    var handed = JsonConvert.DeserializeObject<List<FileErrorItem>>(Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(data))));
                    Assert.Equal("/tmp/Old Editor", handed.Single().FolderName);
                }
            }
            finally
            {
                File.Delete(main);
                if (oldData != null) File.WriteAllText(data, oldData); else File.Delete(data);
            }
        }

        [Fact]
        public void RemindersKeepTheirSettingsWhereTheProgramReadsThem()
        {
            var container = Container();
            var reminders = container.Resolve<IReminderService>();

            // The first-run flag, the popup A flag and the installed version must read back what
            // was just set through the same service.
            reminders.SetFirstRun(false);
            Assert.False(reminders.IsFirstRun());
            reminders.DisablePopupA(true);
            Assert.True(reminders.IsPopupADisabled());
            reminders.SetInstalledVersion();
            Assert.Equal(Constants.AppVersion, reminders.GetInstalledVersion());

            // Under Mono the scheduler fails; the settings are kept all the same.
            reminders.DisableAutoUpdate();
            Assert.Equal("0", Setting("EnableAutoUpdate"));
            reminders.EnableAutoUpdate(true);
            Assert.Equal("1", Setting("EnableAutoUpdate"));
            // An interval of 0 days is stored as "1".
            reminders.EnableTunupAnalyzeReminder(0);
            Assert.Equal("1", Setting("AutoTuneupDaysInterval"));
            reminders.DisablePopupReminders();
            // Free mode: without a stored code no licence server is asked.
            Registry.CurrentUser.CreateSubKey(Settings).DeleteValue("ActivationCode", false);
            // Only checks that the call completes once the ActivationCode value is gone.
            reminders.UpdateRemindersByProductRegistrationStatus();
        }
    }
}
