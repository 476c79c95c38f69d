/*
 * Tests the optional-driver install path and the static rules that filter drivers and describe
 * device problems. The install test swaps the static DriversViaService.Send delegate for an
 * in-process call to the service-side Handle, recording each request. The field keeps the original
 * delegate, and Dispose puts it back for later tests. The remaining tests call the rules directly
 * with hand-built drivers and problems, so no Windows Update search is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Admin;
using Services.DriversUpdater;
using Xunit;

namespace FennoLin.Tests
{
    /// <summary>
    /// Optional drivers as the program installs them (the console side asks the service, whose end
    /// searches Windows Update itself), and the rules that pick drivers and describe problems.
    /// </summary>
    [Collection("registry")]
    public class DriverTests : IDisposable
    {
        /// <summary>
        /// The real send delegate, captured at construction so Dispose can restore it after a test
        /// replaces it.
        /// </summary>
        private readonly Func<AdminRequest, AdminResponse> _send = DriversViaService.Send;

        public void Dispose()
        {
            DriversViaService.Send = _send;
        }

        [Fact]
        public void AnInstallRequestGoesToTheServiceWhichInstallsOnlyFromItsOwnSearch()
        {
            var requests = new List<AdminRequest>();
            // The admin channel, here in this process: the service's own handler answers.
            DriversViaService.Send = r => { requests.Add(r); return DriversViaService.Handle(r.Name); };
            // Printer has a well-formed upper-case GUID, stale has an id that is no GUID, and gpu
            // is in the Display class.
            var printer = new OptionalDriver { UpdateId = "6A1C0F2E-9D7B-4E1A-8C55-0F3B2A9D1E77", Title = "Contoso printer", DriverClass = "Printer" };
            var stale = new OptionalDriver { UpdateId = "not-an-id", Title = "Old audio", DriverClass = "Audio" };
            var gpu = new OptionalDriver { UpdateId = Guid.NewGuid().ToString(), Title = "GPU", DriverClass = "Display" };

            // Of the three drivers, only the printer is sent on to the service.
            var report = DriversViaService.Install(new[] { printer, stale, gpu });

            // Exactly one request: the malformed id fails without a call, and the display driver
            // is left out entirely.
            var request = Assert.Single(requests);
            Assert.Equal("InstallOptionalDrivers", request.Command);
            // The id reaches the service in lower case.
            Assert.Equal(printer.UpdateId.ToLowerInvariant(), request.Name);
            // Results list the stale driver before the printer, and the GPU has no result at all.
            Assert.Equal(new[] { stale, printer }, report.Results.Select(r => r.Driver).ToArray());
            Assert.All(report.Results, r => Assert.Equal(DriverInstallOutcome.Failed, r.Outcome));
            // The service's search goes to the Windows Update Agent (COM), which this machine lacks.
            Assert.Equal("Windows Update didn't answer", report.Results[1].Error);
            Assert.Equal(0, report.Installed);
        }

        [Fact]
        public void OnlyOptionalDriversOtherThanGraphicsAndFirmwareAreOfferedOnce()
        {
            // A repeated UpdateId, the AutoSelect driver, the Display and Firmware classes and the
            // null entry are all dropped, leaving only the first Audio entry.
            var offered = OptionalDriverService.Filter(new[]
            {
                new OptionalDriver { UpdateId = "a", Title = "Audio", DriverClass = "Audio", BrowseOnly = true },
                new OptionalDriver { UpdateId = "a", Title = "Audio again", DriverClass = "Audio", BrowseOnly = true },
                new OptionalDriver { UpdateId = "b", Title = "Chipset", DriverClass = "System", AutoSelect = true },
                new OptionalDriver { UpdateId = "c", Title = "GPU", DriverClass = "Display" },
                new OptionalDriver { UpdateId = "d", Title = "BIOS", DriverClass = "Firmware" },
                null,
            });
            Assert.Equal(new[] { "Audio" }, offered.Select(d => d.Title).ToArray());
        }

        [Fact]
        public void ProblemsAreMatchedToUpdatesByHardwareIdExceptGraphics()
        {
            var wifi = new DriverProblem { DeviceClass = "Net", ErrorCode = 28, HardwareIds = { @"PCI\VEN_8086&DEV_2723" } };
            var gpu = new DriverProblem { DeviceClass = "Display", ErrorCode = 43, HardwareIds = { @"PCI\VEN_10DE&DEV_1F08" } };
            var problems = new List<DriverProblem> { wifi, gpu };
            // A Net problem makes a search worthwhile; a Display problem on its own does not.
            Assert.True(DriverCheckService.NeedsUpdateSearch(problems));
            Assert.False(DriverCheckService.NeedsUpdateSearch(new List<DriverProblem> { gpu }));

            // Both u1 and u2 match the Wi-Fi hardware id, u1 only when case is ignored, and wifi
            // takes u1, the first match. gpu has a matching update, u3, yet receives none.
            DriverCheckService.MatchUpdates(problems, new[]
            {
                new OptionalDriver { UpdateId = "u1", Title = "Intel Wi-Fi", HardwareId = @"pci\ven_8086&dev_2723" },
                new OptionalDriver { UpdateId = "u2", Title = "Intel Wi-Fi older", HardwareId = @"PCI\VEN_8086&DEV_2723" },
                new OptionalDriver { UpdateId = "u3", Title = "NVIDIA", HardwareId = @"PCI\VEN_10DE&DEV_1F08" },
            });
            Assert.Equal("u1", wifi.UpdateId);
            Assert.Null(gpu.UpdateId);
        }

        [Theory]
        [InlineData(28, true, "has no driver installed")]
        [InlineData(22, false, "is disabled")]
        [InlineData(45, false, "isn't connected")]
        [InlineData(99, true, "has a problem (code 99)")]
        public void ProblemCodesAreDescribedAndOnlyRealOnesRaised(int code, bool raised, string text)
        {
            // Code 28 is fixable and 22 and 45 are not. An unlisted code such as 99 is treated as
            // fixable and described with its number.
            Assert.Equal(raised, DriverCheckService.DriverFixable(code));
            Assert.Equal(text, DriverCheckService.Describe(code));
        }
    }
}
