/*
 * Checks PCUtils against a controlled Windows version key and mode-state files. It covers the
 * operating system text and machine id built from registry values, the popup "busy" decision
 * driven by the active mode, and the folder and drive lists for scanning and shredding. The
 * constructor preserves the LocalMachine version key so the values the tests write are undone, and
 * runs the application's bootstrapper. ModesService.StateFile is static and each theory case
 * points it at its own file, so Dispose restores the original path.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services;
using Services.Modes;
using Services.Utils;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// PCUtils' machine facts and popup rules, on the Windows version key and a mode-state file that
    /// the tests make. WMI and the shell's notification state are Windows-only: here the facts come
    /// from the registry fallbacks and only Game and Focus mode make the user busy.
    /// </summary>
    [Collection("registry")]
    public class PcInfoTests : IDisposable
    {
        private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private readonly TestRegistry _registry = new TestRegistry();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fennolin-pc-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldStateFile = ModesService.StateFile;

        public PcInfoTests()
        {
            Directory.CreateDirectory(_folder);
            _registry.Preserve(RegistryHive.LocalMachine, CurrentVersion);
            new Bootstrapper().Run();
        }

        public void Dispose()
        {
            ModesService.StateFile = _oldStateFile;
            _registry.Dispose();
            Directory.Delete(_folder, true);
        }

        private static void Set(string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(CurrentVersion))
                key.SetValue(name, value, kind);
        }

        [Fact]
        public void MachineFactsAndTheMachineIdComeFromTheWindowsVersionKey()
        {
            Set("ProductName", "Windows 10 Pro");
            Set("CSDVersion", "Service Pack 1");
            string bits = Environment.Is64BitOperatingSystem ? " 64 Bit" : " 32 Bit";
            // The text is "Microsoft ", then ProductName, a space and CSDVersion, then the bitness
            // of the running OS, e.g. "Microsoft Windows 10 Pro Service Pack 1 64 Bit".
            Assert.Equal("Microsoft Windows 10 Pro Service Pack 1" + bits, PCUtils.GetOperatingSystem());
            Assert.Equal(Environment.MachineName, PCUtils.GetComputerName());

            // An all-zero product id decodes to the key of all B digits; the id is its hash.
            Set("DigitalProductId", new byte[164], RegistryValueKind.Binary);
            Assert.Equal(MD5Utils.ComputeHash("BBBBB-BBBBB-BBBBB-BBBBB-BBBBB"), PCUtils.GetMachineUniqueId());
            var id = new byte[164];
            // Changing a single byte of the id must change the resulting hash.
            id[60] = 7;
            Set("DigitalProductId", id, RegistryValueKind.Binary);
            Assert.NotEqual(MD5Utils.ComputeHash("BBBBB-BBBBB-BBBBB-BBBBB-BBBBB"), PCUtils.GetMachineUniqueId());
            Set("DigitalProductId", new byte[20], RegistryValueKind.Binary);
            // A value of only 20 bytes yields the fallback text instead of a hash.
            Assert.Equal("Unknown Processor", PCUtils.GetMachineUniqueId());
        }

        [Theory]
        [InlineData("Game", true)]
        [InlineData("Focus", true)]
        [InlineData("Battery", false)]
        [InlineData(null, false)]
        public void OnlyAModeThatSilencesPopupsMakesTheUserBusyHere(string mode, bool busy)
        {
            // A per-case file name keeps the theory cases apart; for null no file is written, so
            // no mode is active.
            ModesService.StateFile = Path.Combine(_folder, "mode-" + (mode ?? "none") + ".json");
            if (mode != null) File.WriteAllText(ModesService.StateFile, "{\"Active\":\"" + mode + "\"}");

            string reason;
            Assert.Equal(busy, PCUtils.IsUserBusyForPopups(out reason));
            // The reason is "Game Mode" for both Game and Focus, and null when the user is not
            // busy.
            Assert.Equal(busy ? "Game Mode" : null, reason);
            // With a zero wait the call returns at once: true when the user can be interrupted,
            // false while a silencing mode is on.
            Assert.Equal(!busy, PCUtils.WaitUntilUserCanBeInterrupted(TimeSpan.Zero));
            // Quiet time and full-screen detection are expected to be false whatever the mode.
            Assert.False(PCUtils.IsQuietTime());
            Assert.False(PCUtils.IsFullScreenAppRunning());
        }

        [Fact]
        public void TheScanListHasTheSixFoldersThenTheDrivesAndTheShredListOnlyDrives()
        {
            var scan = PCUtils.GetSpywareOptionViewModels();
            // The first six entries are fixed folder options in this order; the fifth (index 4) is
            // Temp and maps to the temp path alone.
            Assert.Equal(new[] { "IsProgramFilesEnabled", "IsDownloadsEnabled", "IsDesktopEnabled", "IsAppDataEnabled", "IsTempEnabled", "IsDocumentsEnabled" },
                         scan.Take(6).Select(o => o.RegistrySettingsKey));
            Assert.Equal(Path.GetTempPath(), scan[4].Paths.Single());
            // The folder options' display names must not be raw string keys starting with
            // "Engine.".
            Assert.DoesNotContain(scan.Take(6), o => o.IsDriveOption || o.DisplayName.StartsWith("Engine."));
            Assert.All(scan.Skip(6), o => Assert.True(o.IsDriveOption));

            var shred = PCUtils.GetDrivesForShredding();
            Assert.NotEmpty(shred);
            // Each shred key has exactly one character between "Is" and "ShredDriveEnabled".
            Assert.All(shred, o => Assert.Matches("^Is.ShredDriveEnabled$", o.RegistrySettingsKey));
            // Free space must lie between zero and the drive's total size.
            Assert.All(shred, o => Assert.InRange(o.FreeSpaceInBytes, 0, o.TotalSpaceInBytes));
        }
    }
}
