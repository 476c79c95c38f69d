/*
 * Tests the missing-DLL scan through the admin service's entry point, the mapping from a DLL name
 * to the kind of fix offered, and the URL check for runtime downloads. The scan test copies a .NET
 * assembly under a new name into a temp folder and registers it in the current user's Run key, so
 * the scan finds it as a startup program. Dispose restores the registry and deletes the folder. It
 * also restores or deletes the scan's cache file, whose earlier contents are read when the fixture
 * is built.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Admin;
using Services.MissingDlls;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The missing-runtimes scan as the admin service runs it (DllsViaService.ScanItems), on a
    /// program that the test starts with Windows through a Run value.
    /// </summary>
    [Collection("registry")]
    public class MissingDllTests : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dlls-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read at construction so that a cache from earlier runs is put back afterwards and this
        /// test's cache does not outlive it.
        /// </summary>
        private readonly string _oldCache = File.Exists(MissingDllService.CachePath) ? File.ReadAllText(MissingDllService.CachePath) : null;

        public void Dispose()
        {
            _registry.Dispose();
            try { Directory.Delete(_dir, true); } catch (Exception) { }
            if (_oldCache != null) File.WriteAllText(MissingDllService.CachePath, _oldCache);
            else File.Delete(MissingDllService.CachePath);
        }

        [Fact]
        public void AProgramMissingItsRuntimeIsFoundUntilTheDllStandsBesideIt()
        {
            // A .NET program imports mscoree.dll, which no folder of this machine holds.
            Directory.CreateDirectory(_dir);
            string exe = Path.Combine(_dir, "Needy App.exe");
            // The test's own bootstrapper assembly serves only as a program file; the copy gets a
            // name with a space in it.
            File.Copy(typeof(SydeFen.Bootstrapper).Assembly.Location, exe);
            _registry.Preserve(RegistryHive.CurrentUser, RunKey);
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                key.SetValue("NeedyApp", "\"" + exe + "\" --tray");

            // Single with a predicate demands exactly one row for this program among all scanned
            // rows.
            var row = Assert.Single(DllsViaService.ScanItems(), r => r.ProgramPath == exe);
            Assert.Equal("mscoree.dll", row.Dll, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(DllFixKind.DotNet, row.Fix);
            Assert.True(row.Fixable);
            Assert.Equal("check", row.Source);

            // The loader looks in the program's own folder first; the cached result is checked again.
            File.WriteAllText(Path.Combine(_dir, "mscoree.dll"), "");
            // An empty file with the right name is enough for the later scan to treat the DLL as
            // present.
            Assert.DoesNotContain(DllsViaService.ScanItems(), r => r.ProgramPath == exe);
        }

        [Theory]
        [InlineData("MSVCP140_1.dll", DllFixKind.VcRedist2015_2022)]
        [InlineData("mfc100u.dll", DllFixKind.VcRedist2010)]
        [InlineData("msvcr71.dll", DllFixKind.ProgramRepair)]
        [InlineData("d3dx9_43.dll", DllFixKind.DirectX)]
        [InlineData("hostfxr.dll", DllFixKind.DotNet)]
        [InlineData("acme-engine.dll", DllFixKind.ProgramRepair)]
        public void TheFixFollowsTheDllName(string dll, DllFixKind fix)
        {
            // The program path is the same in every case, so only the DLL name decides. The VC++
            // 2015–2022, 2010, DirectX and .NET names each map to their own fix kind, while the
            // old msvcr71 and an unknown name fall to repairing the program.
            Assert.Equal(fix, MissingDllService.FixFor(dll, @"C:\Apps\a.exe"));
        }

        [Theory]
        [InlineData("https://aka.ms/vs/17/release/vc_redist.x64.exe", true)]
        [InlineData("https://Download.Microsoft.COM/download/x/vcredist_x86.exe", true)]
        [InlineData("http://download.microsoft.com/download/x/vcredist_x86.exe", false)]
        [InlineData("https://download.microsoft.com.example.net/vcredist_x86.exe", false)]
        [InlineData("https://notmicrosoft.com/vcredist_x86.exe", false)]
        public void RuntimesAreFetchedOnlyFromMicrosoft(string url, bool allowed)
        {
            // Only https URLs whose host is aka.ms or a microsoft.com host pass, with case
            // ignored. Plain http, a lookalike host ending in another domain, and an unrelated
            // domain are refused.
            Assert.Equal(allowed, RuntimeInstaller.IsMicrosoftUrl(url));
        }
    }
}
