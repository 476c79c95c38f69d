/*
 * Tests of the uninstaller service: reading installed programs from Uninstall keys in both hives
 * and from Metro package keys, finding file and registry leftovers, the safety rules for leftover
 * folders, the uninstall run with its progress events and confirmation, the command line for each
 * operation, tracing a file to its owning program, and reporting the program list to the server.
 * Every key is written through TestRegistry, and every folder is made under a unique temp folder;
 * both are removed on Dispose. Tests that need configured services build a new container through
 * Bootstrapper, while the others create UninstallerService directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Autofac;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services;
using Services.Interfaces;
using Services.Interfaces.Uninstaller;
using Services.Models;
using Services.Models.Uninstaller;
using Services.Uninstaller;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    [Collection("registry")]
    public class UninstallerServiceTests : IDisposable
    {
        /// <summary>
        /// Ends with a backslash so a key name can be appended.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// The per-user repository where Metro packages are listed as subkeys named after the full
        /// package name.
        /// </summary>
        private const string MetroPackages = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\";
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "fennolin-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            _registry.Dispose();
            if (Directory.Exists(_temp)) Directory.Delete(_temp, true);
        }

        /// <summary>
        /// Writes the values every listed program needs. EstimatedSize is a DWORD in kilobytes, so
        /// 2 is read back as 2048 bytes. The key is returned open for more values and must be
        /// disposed.
        /// </summary>
        private RegistryKey AddApp(RegistryHive hive, string key, string name, string location = null, string extra = null)
        {
            var k = _registry.Create(hive, Uninstall + key);
            k.SetValue("DisplayName", name);
            k.SetValue("DisplayVersion", "1.2.3");
            k.SetValue("EstimatedSize", 2, RegistryValueKind.DWord);
            if (location != null) k.SetValue("InstallLocation", location);
            if (extra != null) k.SetValue(extra, "1");
            return k;
        }

        /// <summary>
        /// Each call runs a new Bootstrapper, so tests do not share service instances.
        /// </summary>
        private static IContainer Container()
        {
            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            return bootstrapper.Container;
        }

        /// <summary>
        /// Compares without case because Mono gives key names back lowercased. Single throws if the
        /// program is missing or listed twice.
        /// </summary>
        private static InstalledAppModel Listed(IUninstallerService service, string key)
        {
            return service.GetInstalledApps().Single(a => string.Equals(a.RegistryKeyName, key, StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void InstalledAppsComeFromBothHivesWithoutComponentsAndSurviveAsTheSameApp()
        {
            using (var k = AddApp(RegistryHive.LocalMachine, "FLTestMachineApp", "Machine Test App"))
            {
                k.SetValue("Publisher", "Test Vendor");
                // The icon index ",0" stays part of IconPath.
                k.SetValue("DisplayIcon", "\"C:\\Test Vendor\\app.exe\",0");
                // A quoted program followed by arguments is split into the program's path without
                // quotes and its parameters.
                k.SetValue("UninstallString", "\"C:\\Test Vendor\\unins000.exe\" /SILENT");
            }
            AddApp(RegistryHive.CurrentUser, "FLTestUserApp", "User Test App").Dispose();
            // A key marked SystemComponent is a component, not a program, and is left out of the
            // list.
            AddApp(RegistryHive.LocalMachine, "FLTestComponent", "Hidden Component", extra: "SystemComponent").Dispose();
            var service = Container().Resolve<IUninstallerService>();

            var before = service.GetInstalledApps();
            var machine = before.Single(a => string.Equals(a.RegistryKeyName, "FLTestMachineApp", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("Machine Test App", machine.Name);
            Assert.Equal("1.2.3", machine.Version);
            Assert.Equal(2048UL, machine.Size);
            Assert.Equal("Test Vendor", machine.Publisher);
            Assert.Equal("\"C:\\Test Vendor\\app.exe\",0", machine.IconPath);
            Assert.Equal("C:\\Test Vendor\\unins000.exe", machine.UninstallInfo.UninstallExePath);
            Assert.Equal("/SILENT", machine.UninstallInfo.UninstallParams);
            Assert.Contains(before, a => string.Equals(a.RegistryKeyName, "FLTestUserApp", StringComparison.OrdinalIgnoreCase) && a.RegistryHive == RegistryHive.CurrentUser);
            Assert.DoesNotContain(before, a => string.Equals(a.RegistryKeyName, "FLTestComponent", StringComparison.OrdinalIgnoreCase));

            // The baseline diff of the service: a program whose key is gone is no longer contained.
            _registry.Delete(RegistryHive.LocalMachine, Uninstall + "FLTestMachineApp");
            var after = service.GetInstalledApps();
            // Comparing models read before and after the deletion shows the deleted program gone,
            // while the user program still matches.
            Assert.DoesNotContain(machine, after);
            Assert.Contains(before.Single(a => string.Equals(a.RegistryKeyName, "FLTestUserApp", StringComparison.OrdinalIgnoreCase)), after);

            // A Metro app: the package's own name stands for a resource name; its folder gives the size.
            var packageDir = Path.Combine(_temp, "package");
            Directory.CreateDirectory(packageDir);
            // Five bytes of content, so the package's size is 5.
            File.WriteAllText(Path.Combine(packageDir, "app.dat"), "12345");
            using (var k = _registry.Create(RegistryHive.CurrentUser, MetroPackages + "FLTest.Calc_2.1.0.0_x64__abc123"))
            {
                k.SetValue("DisplayName", "@{FLTest.Calc_2.1.0.0_x64__abc123?ms-resource://FLTest.Calc/Resources/AppName}");
                k.SetValue("PackageRootFolder", packageDir);
            }
            var metro = service.GetInstalledMetroApps().Single(a => string.Equals(a.Name, "FLTest.Calc", StringComparison.OrdinalIgnoreCase));
            Assert.True(metro.IsMetroApp);
            Assert.Equal("2.1.0.0", metro.Version);
            Assert.Equal(5UL, metro.Size);
            // A Metro app is uninstalled through powershell, with Remove-AppxPackage given the
            // full package name.
            Assert.Equal("powershell.exe", metro.UninstallInfo.UninstallExePath);
            Assert.EndsWith("Remove-AppxPackage -Package 'FLTest.Calc_2.1.0.0_x64__abc123'", metro.UninstallInfo.UninstallParams, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void LeftoversAreTheFilesOfTheInstallFolderButNeverOfAnotherProgramsFolder()
        {
            var appDir = Path.Combine(_temp, "Vendor", "Test Leftover App");
            // One file at the top and one in a subfolder, so the scan has to recurse.
            Directory.CreateDirectory(Path.Combine(appDir, "data"));
            File.WriteAllText(Path.Combine(appDir, "app.cfg"), "abc");
            File.WriteAllText(Path.Combine(appDir, "data", "cache.bin"), "12345");
            var app = new InstalledAppModel { Name = "Test Leftover App", InstallLocation = appDir, RegistryHive = RegistryHive.LocalMachine, RegistryKeyName = "FLTestGone" };

            var leftovers = new UninstallerService().ScanUninstalledApp(app);
            Assert.Equal(2, leftovers.Count);
            var cache = leftovers.Single(f => f.FileName.EndsWith("cache.bin"));
            // The file's size is its byte count, and FolderName is the folder it sits in, not the
            // install root.
            Assert.Equal(5UL, cache.nFileSize);
            Assert.Equal(Path.Combine(appDir, "data"), cache.FolderName);

            // A folder that is no real folder below a root gives nothing.
            app.InstallLocation = "/";
            Assert.Empty(new UninstallerService().ScanUninstalledApp(app));
        }

        [Fact]
        public void LeftoverSafetyRefusesRootsSharedFoldersAndGenericNames()
        {
            // The rules compare Windows paths (backslash-separated), as the service sees them.
            var shared = new[] { @"C:\Shared" };
            // Refuses a root directory.
            Assert.False(LeftoverSafety.InstallDirOk("/", null, shared));
            // Refuses a shared folder itself.
            Assert.False(LeftoverSafety.InstallDirOk(@"C:\Shared", null, shared));
            // Refuses a folder that contains a shared folder.
            Assert.False(LeftoverSafety.InstallDirOk(@"C:\", null, new[] { @"C:\Shared" }));
            // Allows a program's folder inside a shared one.
            Assert.True(LeftoverSafety.InstallDirOk(@"C:\Shared\Tool", null, shared));
            // The second argument lists other programs' folders. An install folder that contains
            // one of them is refused.
            Assert.False(LeftoverSafety.InstallDirOk(@"C:\Apps\A", new[] { @"C:\Apps\A\B" }, shared));
            // "C:\Apps\Apple" is not inside "C:\Apps\A": paths are compared by whole folder names,
            // not by leading text.
            Assert.True(LeftoverSafety.InstallDirOk(@"C:\Apps\A", new[] { @"C:\Apps\Apple" }, shared));
            // A one-word generic name and a short name are refused as too vague to match leftovers
            // by. A name of two words is accepted.
            Assert.False(LeftoverSafety.SpecificName("Tools"));
            Assert.False(LeftoverSafety.SpecificName("abc"));
            Assert.True(LeftoverSafety.SpecificName("Tools Pro"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UninstallRunsTheCommandThenCleansFileAndRegistryLeftoversOnlyWhenConfirmed(bool confirm)
        {
            var dir = Path.Combine(_temp, "Vendor", "Leftover Test App");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "app.exe"), "x");
            File.WriteAllText(Path.Combine(dir, "settings.ini"), "x");
            var script = Path.Combine(_temp, "uninstall.sh");
            // The uninstall script deletes only app.exe and succeeds. settings.ini stays behind as
            // a leftover for the scan.
            File.WriteAllText(script, "rm -f \"" + Path.Combine(dir, "app.exe") + "\"\nexit 0\n");
            using (var k = AddApp(RegistryHive.CurrentUser, "FLTestUninstall", "Leftover Test App", dir))
            {
                k.SetValue("Publisher", "FL Test Vendor");
                // UninstallString holds quoted /bin/sh followed by the quoted script, so the shell
                // runs the script.
                k.SetValue("UninstallString", "\"/bin/sh\" \"" + script + "\"");
            }
            // This program's uninstaller exits with 1, which makes its uninstall fail.
            using (var k = AddApp(RegistryHive.CurrentUser, "FLTestFailing", "Failing Test App"))
                k.SetValue("UninstallString", "/bin/sh -c \"exit 1\"");
            // Registry leftovers named after the publisher and the program. They should be removed
            // only when the cleanup is confirmed.
            _registry.Create(RegistryHive.CurrentUser, @"Software\FL Test Vendor").Dispose();
            _registry.Create(RegistryHive.CurrentUser, @"Software\FL Test Vendor\Leftover Test App").Dispose();

            var container = Container();
            var service = container.Resolve<IUninstallerService>();
            var settings = container.Resolve<IApplicationSettings>();
            // Files are deleted the simple way, without shredding.
            settings.FileDeleteOption = ShredType.Simple;
            var steps = new List<string>();
            // Records each progress event as "name:status", in the order the events arrive.
            service.UninstallAppsProgressUpdated += (s, e) => steps.Add(e.App.Name + ":" + e.Status);
            // The failing program comes first in the list, and its events come first in the
            // expected steps.
            var apps = new List<InstalledAppModel> { Listed(service, "FLTestFailing"), Listed(service, "FLTestUninstall") };

            // The last argument answers the cleanup question. Wait returns true only if the whole
            // run ends within 60 seconds.
            Assert.True(service.UninstallApps(apps, Operation.Uninstall, UninstallOperationType.FullUninstall, CancellationToken.None, null, settings, () => confirm).Wait(60000));

            // The failed program goes straight from Uninstalling to Failed, with no scan. The
            // other is Scanning, then Cleaning only when confirmed, then Uninstalled.
            var expected = new List<string> { "Failing Test App:Uninstalling", "Failing Test App:Failed", "Leftover Test App:Uninstalling", "Leftover Test App:Scanning" };
            if (confirm) expected.Add("Leftover Test App:Cleaning");
            expected.Add("Leftover Test App:Uninstalled");
            Assert.Equal(expected, steps);
            // The script removed app.exe whether or not the cleanup was confirmed.
            Assert.False(File.Exists(Path.Combine(dir, "app.exe")));
            // settings.ini and the registry key are removed only when the cleanup is confirmed.
            Assert.Equal(!confirm, File.Exists(Path.Combine(dir, "settings.ini")));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\FL Test Vendor\Leftover Test App"))
                Assert.Equal(!confirm, key != null);
        }

        [Fact]
        public void EachOperationHasItsCommandLine()
        {
            const string code = "{6F3A2C10-1B2C-4D5E-8F90-A1B2C3D4E5F6}";
            using (var k = AddApp(RegistryHive.CurrentUser, code, "Msi Test App"))
            {
                // WindowsInstaller = 1 marks the program as an MSI whose key name is its product
                // code.
                k.SetValue("WindowsInstaller", 1, RegistryValueKind.DWord);
                k.SetValue("UninstallString", "MsiExec.exe /X" + code);
            }
            using (var k = AddApp(RegistryHive.CurrentUser, "FLTestSetupApp", "Setup Test App"))
            {
                // The path is not quoted but contains spaces. It is still split after
                // "uninst.exe", leaving "/S" as the parameters.
                k.SetValue("UninstallString", @"C:\Program Files\Setup App\uninst.exe /S");
                k.SetValue("ModifyPath", "\"C:\\Program Files\\Setup App\\setup.exe\" /modify");
                // NoRepair = 1 means the program offers no repair command.
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            var service = new UninstallerService();
            var msi = Listed(service, code);
            var setup = Listed(service, "FLTestSetupApp");

            Assert.Equal("MsiExec.exe", msi.UninstallInfo.UninstallExePath);
            Assert.Equal("/X" + code, msi.UninstallInfo.UninstallParams);
            Assert.Equal(@"C:\Program Files\Setup App\uninst.exe", setup.UninstallInfo.UninstallExePath);
            Assert.Equal("/S", setup.UninstallInfo.UninstallParams);

            // MSI operations are built from the product code: /x uninstalls, /fa repairs and /i
            // modifies. The switch case is not compared.
            Assert.Equal("/x " + code, service.GetOperationCommand(msi, Operation.Uninstall).UninstallParams, ignoreCase: true);
            Assert.Equal("/fa " + code, service.GetOperationCommand(msi, Operation.Repair).UninstallParams, ignoreCase: true);
            Assert.Equal("/i " + code, service.GetOperationCommand(msi, Operation.Modify).UninstallParams, ignoreCase: true);
            Assert.Equal("msiexec.exe", service.GetOperationCommand(msi, Operation.Repair).UninstallExePath);
            // No repair is offered, because of NoRepair.
            Assert.Null(service.GetOperationCommand(setup, Operation.Repair));
            // The modify command comes from ModifyPath, split at its quoted program.
            var modify = service.GetOperationCommand(setup, Operation.Modify);
            Assert.Equal(@"C:\Program Files\Setup App\setup.exe", modify.UninstallExePath);
            Assert.Equal("/modify", modify.UninstallParams);
            // A Metro app has no modify command, even though it has uninstall information.
            Assert.Null(service.GetOperationCommand(new InstalledAppModel { IsMetroApp = true, UninstallInfo = msi.UninstallInfo }, Operation.Modify));
        }

        [Theory]
        [InlineData(false, 4)]
        [InlineData(true, 3)]
        public void RegistryLeftoversAreKeysNamedAfterTheAppOrPointingIntoItsFolder(bool clsidDefaultOnly, int count)
        {
            // Windows-style paths. None of them has to exist, because only registry values are
            // compared.
            const string dir = @"C:\FLTest\Leftover Test App";
            const string sid = "S-1-5-21-18-18";
            const string appPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";
            // The SID's root key is created as well, so Dispose removes it too.
            _registry.Create(RegistryHive.Users, sid).Dispose();
            _registry.Create(RegistryHive.Users, sid + @"\Software\Leftover Test App").Dispose();
            // A key named "Leftover Test" is only part of the name. The expected counts leave it
            // out.
            _registry.Create(RegistryHive.Users, sid + @"\Software\Leftover Test").Dispose();
            // An App Paths entry whose program lies in the install folder counts as a leftover.
            // FLOther.exe points elsewhere and does not.
            using (var k = _registry.Create(RegistryHive.LocalMachine, appPaths + "LeftApp.exe")) k.SetValue("", dir + @"\LeftApp.exe");
            using (var k = _registry.Create(RegistryHive.LocalMachine, appPaths + "FLOther.exe")) k.SetValue("", @"C:\FLTest\Other\FLOther.exe");
            // A class whose default value is the program's name is found in both modes.
            using (var k = _registry.Create(RegistryHive.Users, sid + @"\Software\Classes\CLSID\{11111111-0000-0000-0000-000000000018}")) k.SetValue("", "Leftover Test App");
            // A class found only because its InprocServer32 points into the install folder. It is
            // found only when the last argument is false. Example: the three keys above plus this
            // one make 4; without it, 3.
            using (var k = _registry.Create(RegistryHive.Users, sid + @"\Software\Classes\CLSID\{22222222-0000-0000-0000-000000000018}\InprocServer32")) k.SetValue("", dir + @"\shell.dll");
            var app = new InstalledAppModel { Name = "Leftover Test App", InstallLocation = dir, RegistryHive = RegistryHive.CurrentUser, RegistryKeyName = "FLTestGone" };

            // Lowercased, because Mono returns key names lowercased.
            var found = new UninstallerService().ScanAppRegistryLeftovers(app, sid, true, clsidDefaultOnly).Select(k => k.ToLowerInvariant()).ToList();

            Assert.Equal(count, found.Count);
            Assert.Contains((@"HKEY_USERS\" + sid + @"\Software\leftover test app").ToLowerInvariant(), found);
            Assert.Contains((@"HKEY_LOCAL_MACHINE\" + appPaths + "leftapp.exe").ToLowerInvariant(), found);
            Assert.Contains((@"HKEY_USERS\" + sid + @"\Software\Classes\CLSID\{11111111-0000-0000-0000-000000000018}").ToLowerInvariant(), found);
            Assert.Equal(!clsidDefaultOnly, found.Contains((@"HKEY_USERS\" + sid + @"\Software\Classes\CLSID\{22222222-0000-0000-0000-000000000018}").ToLowerInvariant()));
        }

        [Fact]
        public void LeftoversHandedOnByThePopupAreDeleted()
        {
            var dir = Path.Combine(_temp, "popup");
            Directory.CreateDirectory(dir);
            var items = new List<FileErrorItem>();
            foreach (var name in new[] { "a.cfg", "b.cfg" })
            {
                File.WriteAllText(Path.Combine(dir, name), "x");
                // Only a.cfg is marked ShouldFix, so only it should be deleted.
                items.Add(new FileErrorItem { FileName = Path.Combine(dir, name), FolderName = dir, FileCount = 1, ShouldFix = name == "a.cfg" });
            }
            // The popup hands the items over as base64 text of their UTF-8 JSON.
            var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(items)));
            var container = Container();
            var service = container.Resolve<IUninstallerService>();
            var settings = container.Resolve<IApplicationSettings>();
            settings.FileDeleteOption = ShredType.Simple;
            var steps = new List<string>();
            service.UninstallAppsProgressUpdated += (s, e) => steps.Add(e.App.Name + " " + e.App.Version + ":" + e.Status);

            // The program is identified only by the name and version it is given. These appear in
            // the progress events as "Popup App 2.0".
            Assert.True(service.CleanUninstallAppLeftovers("Popup App", "2.0", data, null, settings, CancellationToken.None).Wait(30000));

            Assert.False(File.Exists(Path.Combine(dir, "a.cfg")));
            Assert.True(File.Exists(Path.Combine(dir, "b.cfg")));
            Assert.Equal(new[] { "Popup App 2.0:Cleaning", "Popup App 2.0:Uninstalled" }, steps);
        }

        [Fact]
        public void AFileOrShortcutIsTracedToTheProgramThatOwnsIt()
        {
            // The tool's folder lies inside the suite's folder. The assertions below expect the
            // deepest matching folder to win.
            AddApp(RegistryHive.CurrentUser, "FLTestVendor", "Vendor Suite", @"C:\FLVendor").Dispose();
            AddApp(RegistryHive.CurrentUser, "FLTestTool", "Vendor Tool", @"C:\FLVendor\Tool").Dispose();
            // The uninstaller's folder is compared whole, so a path of this machine serves.
            var loose = Path.Combine(_temp, "FLLoose");
            // This program has no InstallLocation, so its folder is the one its quoted uninstaller
            // sits in.
            using (var k = AddApp(RegistryHive.CurrentUser, "FLTestNoLocation", "Loose App")) k.SetValue("UninstallString", "\"" + Path.Combine(loose, "unins000.exe") + "\" /S");
            // A program whose folder is on the shared list never counts as the owner of files in
            // it.
            AddApp(RegistryHive.CurrentUser, "FLTestShared", "Shared Claim", @"C:\FLShared").Dispose();
            var apps = new UninstallerService().GetInstalledApps();
            var shared = new[] { @"C:\FLShared" };
            // ShortcutTarget is static and shared by all tests, so it is replaced here and put
            // back in the finally block.
            var old = UninstallTarget.ShortcutTarget;
            UninstallTarget.ShortcutTarget = lnk => lnk.EndsWith("tool.lnk") ? @"C:\FLVendor\Tool\tool.exe" : null;
            try
            {
                Assert.Equal("Vendor Tool", UninstallTarget.Find(@"C:\FLVendor\Tool\bin\x.dll", apps, shared)?.Name);
                Assert.Equal("Vendor Suite", UninstallTarget.Find(@"C:\FLVendor\readme.txt", apps, shared)?.Name);
                // The shortcut resolves to tool.exe in the tool's folder, so it is traced to
                // Vendor Tool.
                Assert.Equal("Vendor Tool", UninstallTarget.Find(@"C:\Desktop\tool.lnk", apps, shared)?.Name);
                Assert.Equal("Loose App", UninstallTarget.Find(Path.Combine(loose, "loose.exe"), apps, shared)?.Name);
                // Although Shared Claim lists C:\FLShared, a file there is traced to no program.
                Assert.Null(UninstallTarget.Find(@"C:\FLShared\x.exe", apps, shared));
            }
            finally { UninstallTarget.ShortcutTarget = old; }
        }

        [Fact]
        public void TheInstalledProgramsAreReportedOnceToTheApiServer()
        {
            AddApp(RegistryHive.CurrentUser, "FLTestReported", "Reported Test App").Dispose();
            // Both keys are recorded before they are changed, so the sent flag and the server
            // override go back to how they were.
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\SpyZooka");
            _registry.Preserve(RegistryHive.CurrentUser, @"Software\DraleRel\DevOverrides");
            // Removing AppsReportSent makes the report count as not yet sent.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\SpyZooka")) key.DeleteValue("AppsReportSent", false);
            using (var server = new StandInServer.Server())
            {
                // Sends the report to the test server instead of the configured server.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DraleRel\DevOverrides")) key.SetValue("ServerBase", server.Base);
                var report = Container().Resolve<IUninstallerReportService>();

                Assert.True(report.ShoudSendUninstallerReport());
                Assert.True(report.SendUninstallerReport().Wait(60000));

                // The list arrives as one POST to this path, as a JSON list of program models.
                var post = server.Received.Single(r => r.Path == "/api/uninstaller/installed-apps");
                Assert.Equal("POST", post.Method);
                Assert.Contains(JsonConvert.DeserializeObject<List<InstalledAppModel>>(post.Text), a => a.Name == "Reported Test App");
                // The server stores the report as one file in its installed-apps folder.
                Assert.Single(Directory.GetFiles(Path.Combine(server.DataFolder, "installed-apps")));
                // After one successful send, the report is not due again.
                Assert.False(report.ShoudSendUninstallerReport());
            }
        }
    }

    /// <summary>
    /// All classes in the "registry" collection run one at a time, and not alongside other
    /// collections, because they change the same machine registry.
    /// </summary>
    [CollectionDefinition("registry", DisableParallelization = true)]
    public class RegistryCollection { }
}
