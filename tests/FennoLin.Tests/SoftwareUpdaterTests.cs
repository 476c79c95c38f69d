/*
 * Tests the winget-based software updater against a shell script written as winget.exe, which
 * prints fixed winget tables and keeps the installed version in a file beside itself. The service
 * comes from the container built by Bootstrapper, with its LocateWinget and IsSystemAccount hooks
 * replaced so it runs that script as a normal user. The other tests call static helpers directly:
 * exit-code mapping, version comparison, upgrade-table parsing and Windows Update classification.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autofac;
using Services.Interfaces.SoftwareUpdater;
using Services.Models;
using Services.SoftwareUpdater;
using SydeFen;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// The software updater as the container wires it, running a winget made by the test (a shell
    /// script that prints winget's tables and keeps the installed version in a file).
    /// </summary>
    [Collection("registry")]
    public class SoftwareUpdaterTests : IDisposable
    {
        /// <summary>
        /// The English header row and dashed rule; the parser places columns by this layout.
        /// </summary>
        private const string Header = "Name         Id            Version   Available  Source\n"
                                    + "------------------------------------------------------\n";
        /// <summary>
        /// The script prints 1.2.0 until the exact upgrade command writes 2.0.1 to the installed
        /// file; upgrade lists three rows, list shows the tool, and any other argument exits with
        /// 1.
        /// </summary>
        private const string Winget = "#!/bin/sh\n"
            + "v=$(cat \"$(dirname \"$0\")/installed\" 2>/dev/null || echo 1.2.0)\n"
            + "case \"$*\" in\n"
            + "  \"upgrade --id Contoso.Tool --exact --source winget \"*) echo 2.0.1 > \"$(dirname \"$0\")/installed\";;\n"
            + "  upgrade*) printf '" + Header + "Contoso Tool Contoso.Tool  %s     2.0.1      winget\\n"
            + "Build Thing  Fab.Build     3.1       3.1.0.77   winget\\nGoogle ChromeGoogle.Chrome 120.0     121.0      winget\\n3 upgrades available.\\n' \"$v\";;\n"
            + "  list*) printf '" + Header + "Contoso Tool Contoso.Tool  %s                winget\\n' \"$v\";;\n"
            + "  *) exit 1;;\n"
            + "esac\n";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "winget-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        [Fact]
        public void AScanFindsTheUpdateAndUpdatingItIsConfirmedByTheNewVersion()
        {
            Directory.CreateDirectory(_dir);
            string winget = Path.Combine(_dir, "winget.exe");
            File.WriteAllText(winget, Winget);
            // The script needs the execute bit for the service to run it as a program.
            Process.Start("chmod", "+x \"" + winget + "\"").WaitForExit();

            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
            var service = (SoftwareUpdaterService)bootstrapper.Container.Resolve<ISoftwareUpdaterService>();
            service.LocateWinget = () => winget;
            // Treated as a non-system account for the run.
            service.IsSystemAccount = () => false;

            // Result blocks until the asynchronous scan finishes.
            var scan = service.ScanAsync().Result;
            Assert.Equal(SoftwareScanState.Found, scan.State);
            // Of the three upgrade rows only the tool stays Updatable: one updates itself and one
            // differs only by a build number.
            var update = Assert.Single(scan.Updates, u => u.State == SoftwareUpdateState.Updatable);
            // Chrome updates itself: it is listed with its own trigger, not updated through winget.
            var chrome = Assert.Single(scan.Updates, u => u.Id == "Google.Chrome");
            Assert.Equal(SoftwareUpdateState.SelfUpdating, chrome.State);
            Assert.Equal("chrome", chrome.SelfUpdate.Key);
            Assert.Equal("Contoso.Tool", update.Id);
            // Version is the installed version, not the 2.0.1 on offer.
            Assert.Equal("1.2.0", update.Version);
            // 3.1 -> 3.1.0.77 only adds a build number: the same release, shown as up to date.
            Assert.Contains(scan.UpToDate, u => u.Id == "Fab.Build");

            // The upgrade branch writes 2.0.1, so later calls print that version; the result
            // reports it and is Confirmed.
            var result = service.UpdateAppAsync(update).Result;
            Assert.Equal(SoftwareUpdateStatus.Completed, result.Status);
            Assert.Equal("2.0.1", result.ReportedVersion);
            Assert.Equal(UpdateVerification.Confirmed, result.Verification);
            Assert.Equal("2.0.1", File.ReadAllText(Path.Combine(_dir, "installed")).Trim());
        }

        [Theory]
        [InlineData(0, SoftwareUpdateStatus.Completed)]
        [InlineData(-1978335189, SoftwareUpdateStatus.NoUpdateFound)]
        [InlineData(-1978334971, SoftwareUpdateStatus.DiskFull)]
        [InlineData(-1978335231, SoftwareUpdateStatus.Failed)]
        [InlineData(12345, SoftwareUpdateStatus.Failed)]
        public void WingetExitCodesGiveTheirResult(int exitCode, SoftwareUpdateStatus status)
        {
            // Only ExitCode is set; each listed code maps to its status, and an unknown code such
            // as 12345 falls back to Failed.
            Assert.Equal(status, SoftwareUpdaterService.FromUpdateRun(new ProcessResult { ExitCode = exitCode }).Status);
        }

        [Theory]
        [InlineData("1.2.0", "2.0.1", -1, false)]
        [InlineData("2.1", "2.1.0", 0, true)]
        [InlineData("3.1", "3.1.0.77", -1, true)]
        [InlineData("< 10.4", "10.3.9", 1, false)]
        [InlineData("Unknown", "1.0", null, false)]
        public void VersionsCompareByTheirNumbers(string installed, string offered, int? order, bool onlyBuildAdded)
        {
            // Compare is -1 when installed is older, 0 when equal once missing parts count as zero
            // ("2.1" vs "2.1.0"), 1 for "< 10.4" against 10.3.9, and null when "Unknown" cannot be
            // read.
            Assert.Equal(order, VersionCompare.Compare(installed, offered));
            Assert.Equal(onlyBuildAdded, VersionCompare.OnlyBuildNumberAdded(installed, offered));
        }

        [Fact]
        public void OnlyAnEnglishUpgradeTableIsRead()
        {
            // CRLF line ends, with two tables split by the explicit-targeting line; rows in the
            // second table get RequiresExplicitTarget = true.
            var english = WingetOutput.ParseUpgradeTable(Header.Replace("\n", "\r\n")
                + "Contoso Tool Contoso.Tool  1.0       2.0        winget\r\nThe following packages require explicit targeting\r\n"
                + Header + "Pinned App   Pin.App       5.0       6.0        winget\r\n");
            Assert.Equal(WingetTableKind.English, english.Kind);
            Assert.Equal(new[] { "Contoso.Tool", "Pin.App" }, english.Updates.Select(u => u.Id).ToArray());
            Assert.Equal(new[] { false, true }, english.Updates.Select(u => u.RequiresExplicitTarget).ToArray());

            // A non-English header after the English one turns the kind into OtherLanguage, and
            // the row under it is not taken as an update.
            var german = WingetOutput.ParseUpgradeTable(Header + "Name ID Version Verfügbar Quelle\n" + new string('-', 40) + "\nWerkzeug  W.Tool  1.0  2.0  winget\n");
            Assert.Equal(WingetTableKind.OtherLanguage, german.Kind);
            Assert.DoesNotContain(german.Updates, u => u.Id == "W.Tool");
        }

        [Fact]
        public void WindowsUpdatesLeaveOutDriversDefinitionsAndOptionalOnesAndPutSecurityFirst()
        {
            // Classified against the current time: the driver, definitions and browse-only entries
            // are dropped, a second item with UpdateId 2 is not listed twice, and the one needing
            // a restart is only counted.
            var scan = WindowsUpdates.Classify(new[]
            {
                new WindowsUpdateItem { UpdateId = "1", Title = "Feature pack", Released = new DateTime(2024, 1, 1) },
                new WindowsUpdateItem { UpdateId = "2", Title = "Cumulative update", MsrcSeverity = "Important", Released = new DateTime(2024, 3, 1) },
                new WindowsUpdateItem { UpdateId = "2", Title = "Cumulative update again", MsrcSeverity = "Important" },
                new WindowsUpdateItem { UpdateId = "3", Title = "Driver", Type = 2 },
                new WindowsUpdateItem { UpdateId = "4", Title = "Defender definitions", CategoryIds = { WindowsUpdates.DefinitionUpdates } },
                new WindowsUpdateItem { UpdateId = "5", Title = "Preview", BrowseOnly = true },
                new WindowsUpdateItem { UpdateId = "6", Title = "Installed, needs restart", RebootRequired = true },
            }, DateTime.UtcNow);
            // The item with a severity comes first as security, and the duplicate id keeps its
            // first title.
            Assert.Equal(new[] { "Cumulative update", "Feature pack" }, scan.Waiting.Select(w => w.Title).ToArray());
            Assert.Equal(1, scan.SecurityCount);
            Assert.Equal(1, scan.PendingRestart);
        }
    }
}
