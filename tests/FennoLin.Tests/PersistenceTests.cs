/*
 * Builds two persistence points in the registry: a Run value in the current user's hive, and a
 * service whose image file does not exist. It then checks how PersistenceScanner lists them, that
 * removing them through RescueCenter drops them from later scans, and that undoing the rescue
 * points brings back the original values. A second test removes one of two AppInit DLLs from a
 * comma-separated list. The keys are made through TestRegistry, which Dispose restores before
 * deleting the temp folder along with its rescue folder.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Persistence;
using Services.Rescue;
using Services.TrustRating;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>Persistence points made under HKCU's Run key and HKLM's services, removed with a rescue point in a temp folder.</summary>
    [Collection("registry")]
    public class PersistenceTests : IDisposable
    {
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Service = @"SYSTEM\CurrentControlSet\Services\FLTestLeftover";
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "fennolin-persist-" + Guid.NewGuid().ToString("N"));

        public PersistenceTests()
        {
            Directory.CreateDirectory(_temp);
            _registry.Preserve(RegistryHive.CurrentUser, Run);
        }

        public void Dispose()
        {
            _registry.Dispose();
            Directory.Delete(_temp, true);
        }

        [Fact]
        public void PersistencePointsAreListedWithTheirIssuesAndRemovingThemLeavesARescuePoint()
        {
            string runner = Path.Combine(_temp, "runner.exe");
            // The runner file only has to exist; with a real file behind it, the Run item is not
            // flagged as an issue.
            File.WriteAllText(runner, "MZ");
            using (var run = _registry.Create(RegistryHive.CurrentUser, Run)) run.SetValue("FLTestRun", "\"" + runner + "\" /background");
            using (var svc = _registry.Create(RegistryHive.LocalMachine, Service))
            {
                svc.SetValue("ImagePath", @"""C:\Program Files\Gone Vendor\gone.exe"" -service");
                // Start 2 is automatic start, the value the undo must bring back; Type 16 is a
                // service that runs in its own process.
                svc.SetValue("Start", 2, RegistryValueKind.DWord);
                svc.SetValue("Type", 16, RegistryValueKind.DWord);
                svc.SetValue("DisplayName", "Leftover Test Service");
            }

            var scanner = new PersistenceScanner();
            var items = scanner.Scan();
            var runItem = items.Single(i => i.Name == "FLTestRun");
            Assert.Equal("Run keys", runItem.Category);
            // FilePath keeps only the unquoted executable path, without the quotes or the
            // /background argument.
            Assert.Equal(runner, runItem.FilePath);
            Assert.False(runItem.IsIssue);
            // The service is matched by its key name with case ignored, since Name holds the
            // DisplayName.
            var svcItem = items.Single(i => string.Equals(i.ServiceName, "FLTestLeftover", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("Leftover Test Service", svcItem.Name);
            Assert.Equal(@"C:\Program Files\Gone Vendor\gone.exe", svcItem.FilePath);
            Assert.Equal(new[] { "Points to a file that doesn't exist (leftover entry)" }, svcItem.Flags);
            // The missing image file is the only flag, and it alone makes the service Suspicious
            // and an issue.
            Assert.Equal(TrustLevel.Suspicious, svcItem.Trust);
            Assert.True(svcItem.IsIssue);

            var rescue = new RescueCenter(Path.Combine(_temp, "rescue"));
            // Each removal records a rescue point in the given folder.
            Assert.True(scanner.RemoveChecked(runItem, rescue).Done);
            Assert.True(scanner.RemoveChecked(svcItem, rescue).Done);
            using (var run = Registry.CurrentUser.OpenSubKey(Run)) Assert.Null(run.GetValue("FLTestRun"));
            // A service is turned off, not deleted.
            using (var svc = Registry.LocalMachine.OpenSubKey(Service)) Assert.Equal(4, svc.GetValue("Start"));
            // Neither entry appears in a fresh scan, so a service left with Start 4 is not listed.
            Assert.DoesNotContain(scanner.Scan(), i => i.Name == "FLTestRun" || i.Name == "Leftover Test Service");

            var points = rescue.List();
            // There is one rescue point per removal, and both fall under "Startup".
            Assert.Equal(2, points.Count);
            Assert.All(points, p => Assert.Equal("Startup", p.Category));
            // Undo is expected to return an empty collection for each point.
            foreach (var p in points) Assert.Empty(rescue.Undo(p.Id));
            using (var run = Registry.CurrentUser.OpenSubKey(Run)) Assert.Equal("\"" + runner + "\" /background", run.GetValue("FLTestRun"));
            using (var svc = Registry.LocalMachine.OpenSubKey(Service)) Assert.Equal(2, svc.GetValue("Start"));
        }

        [Fact]
        public void RemovingOneAppInitDllKeepsTheOthersInTheList()
        {
            const string Windows = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";
            // The value holds two DLL paths separated by a comma; the scanner lists each as its
            // own item, matched here by Command.
            using (var k = _registry.Create(RegistryHive.LocalMachine, Windows)) k.SetValue("AppInit_DLLs", @"C:\x\a.dll,C:\x\b.dll");

            var scanner = new PersistenceScanner();
            var a = scanner.Scan().Single(i => i.Category == "AppInit / AppCert DLLs" && i.Command == @"C:\x\a.dll");
            Assert.True(scanner.RemoveChecked(a, new RescueCenter(Path.Combine(_temp, "rescue"))).Done);
            // Only a.dll is cut from the value, and b.dll is left as the whole list.
            using (var k = Registry.LocalMachine.OpenSubKey(Windows)) Assert.Equal(@"C:\x\b.dll", k.GetValue("AppInit_DLLs"));
        }
    }
}
