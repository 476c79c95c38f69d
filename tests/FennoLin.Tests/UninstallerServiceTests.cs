using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Models.Uninstaller;
using Services.Uninstaller;
using Xunit;

namespace FennoLin.Tests
{
    [Collection("registry")]
    public class UninstallerServiceTests : IDisposable
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "fennolin-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            _registry.Dispose();
            if (Directory.Exists(_temp)) Directory.Delete(_temp, true);
        }

        private void AddApp(RegistryHive hive, string key, string name, string location = null, string extra = null)
        {
            using (var k = _registry.Create(hive, Uninstall + key))
            {
                k.SetValue("DisplayName", name);
                k.SetValue("DisplayVersion", "1.2.3");
                k.SetValue("EstimatedSize", 2, RegistryValueKind.DWord);
                if (location != null) k.SetValue("InstallLocation", location);
                if (extra != null) k.SetValue(extra, "1");
            }
        }

        [Fact]
        public void InstalledAppsComeFromBothHivesWithoutComponentsAndSurviveAsTheSameApp()
        {
            AddApp(RegistryHive.LocalMachine, "FLTestMachineApp", "Machine Test App");
            AddApp(RegistryHive.CurrentUser, "FLTestUserApp", "User Test App");
            AddApp(RegistryHive.LocalMachine, "FLTestComponent", "Hidden Component", extra: "SystemComponent");
            var service = new UninstallerService();

            var before = service.GetInstalledApps();
            var machine = before.Single(a => string.Equals(a.RegistryKeyName, "FLTestMachineApp", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("Machine Test App", machine.Name);
            Assert.Equal("1.2.3", machine.Version);
            Assert.Equal(2048UL, machine.Size);
            Assert.Contains(before, a => string.Equals(a.RegistryKeyName, "FLTestUserApp", StringComparison.OrdinalIgnoreCase) && a.RegistryHive == RegistryHive.CurrentUser);
            Assert.DoesNotContain(before, a => string.Equals(a.RegistryKeyName, "FLTestComponent", StringComparison.OrdinalIgnoreCase));

            // The baseline diff of the service: a program whose key is gone is no longer contained.
            _registry.Delete(RegistryHive.LocalMachine, Uninstall + "FLTestMachineApp");
            var after = service.GetInstalledApps();
            Assert.DoesNotContain(machine, after);
            Assert.Contains(before.Single(a => string.Equals(a.RegistryKeyName, "FLTestUserApp", StringComparison.OrdinalIgnoreCase)), after);
        }

        [Fact]
        public void LeftoversAreTheFilesOfTheInstallFolderButNeverOfAnotherProgramsFolder()
        {
            var appDir = Path.Combine(_temp, "Vendor", "Test Leftover App");
            Directory.CreateDirectory(Path.Combine(appDir, "data"));
            File.WriteAllText(Path.Combine(appDir, "app.cfg"), "abc");
            File.WriteAllText(Path.Combine(appDir, "data", "cache.bin"), "12345");
            var app = new InstalledAppModel { Name = "Test Leftover App", InstallLocation = appDir, RegistryHive = RegistryHive.LocalMachine, RegistryKeyName = "FLTestGone" };

            var leftovers = new UninstallerService().ScanUninstalledApp(app);
            Assert.Equal(2, leftovers.Count);
            var cache = leftovers.Single(f => f.FileName.EndsWith("cache.bin"));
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
            Assert.False(LeftoverSafety.InstallDirOk("/", null, shared));
            Assert.False(LeftoverSafety.InstallDirOk(@"C:\Shared", null, shared));
            Assert.False(LeftoverSafety.InstallDirOk(@"C:\", null, new[] { @"C:\Shared" }));
            Assert.True(LeftoverSafety.InstallDirOk(@"C:\Shared\Tool", null, shared));
            Assert.False(LeftoverSafety.InstallDirOk(@"C:\Apps\A", new[] { @"C:\Apps\A\B" }, shared));
            Assert.True(LeftoverSafety.InstallDirOk(@"C:\Apps\A", new[] { @"C:\Apps\Apple" }, shared));
            Assert.False(LeftoverSafety.SpecificName("Tools"));
            Assert.False(LeftoverSafety.SpecificName("abc"));
            Assert.True(LeftoverSafety.SpecificName("Tools Pro"));
        }
    }

    [CollectionDefinition("registry", DisableParallelization = true)]
    public class RegistryCollection { }
}
