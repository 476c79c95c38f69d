/*
 * Finds and installs optional driver updates from Windows Update through an IWindowsUpdateDrivers
 * client. StartSearch runs the client's search on a pool thread. FindFrom waits for it up to
 * SearchTimeout and passes the answer through Filter, which drops graphics, firmware and
 * auto-selected updates and removes duplicates by UpdateId, or by Title when that is null. Install
 * takes the drivers the user picked and makes a restore point first. It then downloads and
 * installs through the same client and records one OptionalDriverResult per driver in an
 * OptionalDriverInstallReport. The client's answers are looked up by the OptionalDriver objects
 * passed in, which compare by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Services.Localization;
using Services.WindowsRepair;

namespace Services.DriversUpdater
{
    /// <summary>
    /// One driver update that Windows Update offers for this PC. We keep the update's UpdateId to ask for it specifically.
    /// </summary>
    public class OptionalDriver
    {
        public string UpdateId { get; set; }      // the Windows Update identity (a GUID) and revision
        public string Title { get; set; }
        public string DriverClass { get; set; }   // e.g. Display, Audio, Printer, Bluetooth, Firmware
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string HardwareId { get; set; }    // links the update to a problem device in Device Manager
        public DateTime? VerDate { get; set; }    // the driver's own version date
        public string InstalledVersion { get; set; }   // what's on the PC now, when there's anything
        public string InstalledProvider { get; set; }
        public DateTime? InstalledDate { get; set; }

        /// <summary>If Windows Update only lists the update for browsing.</summary>
        public bool BrowseOnly { get; set; }
        /// <summary>If Windows Update selects the update on its own.</summary>
        public bool AutoSelect { get; set; }
        /// <summary>
        /// Both class tests ignore case, so "display" or "FIRMWARE" is excluded just the same.
        /// </summary>
        public bool IsGraphics => string.Equals(DriverClass, "Display", StringComparison.OrdinalIgnoreCase);
        public bool IsFirmware => string.Equals(DriverClass, "Firmware", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// An update counts as optional when it is browse-only or not auto-selected. BrowseOnly
        /// false with AutoSelect true is the one combination that Filter drops as not optional.
        /// </summary>
        public bool IsOptional => BrowseOnly || !AutoSelect;
        public object Handle { get; set; }        // the underlying update object, kept to install it
    }

    /// <summary>What became of one driver (<see cref="DriverInstallOutcome"/> shows which way it ended).</summary>
    public class OptionalDriverResult
    {
        public OptionalDriver Driver { get; set; }
        public DriverInstallOutcome Outcome { get; set; }
        public string Error { get; set; }
    }

    public class OptionalDriverInstallReport
    {
        public List<OptionalDriverResult> Results { get; set; } = new List<OptionalDriverResult>();
        public bool RestorePointCreated { get; set; }
        public bool RebootRequired { get; set; }
        public List<string> Notes { get; set; } = new List<string>();

        /// <summary>
        /// Only Succeeded and SucceededWithErrors count as installed. Failed, Aborted and
        /// NotStarted all count toward Failed, so Installed plus Failed always equals
        /// Results.Count.
        /// </summary>
        public int Installed => Results.Count(r => r.Outcome == DriverInstallOutcome.Succeeded || r.Outcome == DriverInstallOutcome.SucceededWithErrors);
        public int Failed => Results.Count - Installed;
    }

    /// <summary>
    /// Everything Windows Update offers for this PC's drivers — optional updates included — so that the right driver can be
    /// found and installed for a device with a problem. Graphics drivers and firmware are left out.
    /// </summary>
    public class OptionalDriverService
    {
        /// <summary>
        /// The update client and the restore-point step are both settable properties, so another
        /// IWindowsUpdateDrivers or restore-point function can be supplied. CreateRestorePoint must
        /// return true for Install to go ahead.
        /// </summary>
        public IWindowsUpdateDrivers Client { get; set; } = new WuaDriverClient();
        public Func<string, bool> CreateRestorePoint { get; set; } =
            desc => WindowsRepairService.CreateRestorePoint(desc);

        /// <summary>How long to wait for the driver search before giving up on it.</summary>
        public TimeSpan SearchTimeout { get; set; } = TimeSpan.FromSeconds(90);

        /// <summary>
        /// The HResult is cast to uint so it can be compared with these hex literals and printed as
        /// eight hex digits. An UnauthorizedAccessException also maps to the admin message. Any
        /// code not listed falls through to the generic error, which shows the code.
        /// </summary>
        private static string Plain(Exception ex)
        {
            var code = (uint)ex.HResult;
            if (code == 0x80070005 || ex is UnauthorizedAccessException) return Loc.T("Engine.Drivers.NeedsAdmin");
            if (code == 0x80240044) return Loc.T("Engine.Drivers.NotAllowed");
            if (code == 0x8024402C || code == 0x80072EE7 || code == 0x80072EFD)
                return Loc.T("Engine.Drivers.NoInternet");
            return Loc.F("Engine.Drivers.Error", code.ToString("X8"));
        }

        /// <summary>
        /// The driver updates Windows offers: optional and "browse only" ones included, graphics drivers and firmware left out.
        /// Null when the search fails or takes too long.
        /// </summary>
        public List<OptionalDriver> Find(CancellationToken cancel = default(CancellationToken)) =>
            FindFrom(StartSearch(), cancel);

        /// <summary>
        /// Starts looking for driver updates without waiting for the answer, so the search can run alongside other work and be
        /// waited for where it's needed, with <see cref="FindFrom"/>.
        /// </summary>
        public Task<List<OptionalDriver>> StartSearch() => Task.Run(() => Client.Search());

        /// <summary>
        /// The answer to a <see cref="StartSearch"/>: the driver updates Windows offers — optional and "browse only" ones
        /// included, graphics drivers and firmware left out — or null when the wait for it runs out or the search fails.
        /// </summary>
        public List<OptionalDriver> FindFrom(Task<List<OptionalDriver>> search, CancellationToken cancel = default(CancellationToken))
        {
            try
            {
                // The wait gets SearchTimeout in whole milliseconds, so the default 90 seconds
                // gives 90000. A timeout, a cancelled token or an exception from the search itself
                // all end in null, so callers must read null as no answer rather than as no
                // updates. Giving up on the wait doesn't stop the search task itself.
                if (search == null || !search.Wait((int)SearchTimeout.TotalMilliseconds, cancel))
                    return null;   // took too long — a wait, not an answer
                // Reaching this line means the search finished without fault, so Result returns at
                // once.
                return Filter(search.Result);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The optional driver updates to consider: graphics drivers and firmware are left out, and when Windows offers the same
        /// update more than once only the first copy is listed.
        /// </summary>
        public static List<OptionalDriver> Filter(IEnumerable<OptionalDriver> all) =>
            (all ?? new OptionalDriver[0])
                .Where(d => d != null && d.IsOptional && !d.IsGraphics && !d.IsFirmware)
                .GroupBy(d => d.UpdateId ?? d.Title)
                .Select(g => g.First())
                .ToList();

        /// <summary>
        /// Installs only the drivers that were ticked, with a restore point first. Nothing is installed when the restore point
        /// can't be made.
        /// </summary>
        public OptionalDriverInstallReport Install(IList<OptionalDriver> selected)
        {
            var report = new OptionalDriverInstallReport();
            // Graphics and firmware are removed again here, separately from Filter. IsOptional
            // isn't checked again, so any other driver passed in is attempted. An empty list
            // returns a report with no results and no restore point.
            var chosen = (selected ?? new OptionalDriver[0])
                .Where(d => d != null && !d.IsGraphics && !d.IsFirmware)
                .ToList();
            if (chosen.Count == 0) return report;

            // Any exception from the restore-point function counts as failing to create one.
            // Without a restore point the report carries only a note and no results, and nothing
            // is downloaded.
            try { report.RestorePointCreated = CreateRestorePoint("DraleRel optional driver updates"); }
            catch (Exception) { report.RestorePointCreated = false; }
            if (!report.RestorePointCreated)
            {
                report.Notes.Add(Loc.T("Engine.Drivers.NoRestorePoint"));
                return report;
            }

            // Every chosen driver starts as NotStarted, keyed by the object itself. Later steps
            // only overwrite these entries, so the report always has one result per chosen driver.
            var outcomes = chosen.ToDictionary(d => d, d => new OptionalDriverResult { Driver = d, Outcome = DriverInstallOutcome.NotStarted });

            List<OptionalDriver> ready;
            try
            {
                // Download returns only the drivers that failed, each with a message. A null
                // dictionary means none failed, a null message means that driver downloaded, and
                // keys that weren't chosen are ignored. Drivers with no entry go on to install.
                var dlErrors = (Client.Download(chosen) ?? new Dictionary<OptionalDriver, string>())
                    .Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);
                foreach (var kv in dlErrors)
                    if (outcomes.ContainsKey(kv.Key)) { outcomes[kv.Key].Outcome = DriverInstallOutcome.Failed; outcomes[kv.Key].Error = kv.Value ?? "couldn't download"; }
                ready = chosen.Where(d => !dlErrors.ContainsKey(d)).ToList();
            }
            catch (Exception ex)
            {
                // If Download throws, every chosen driver is marked failed with a plain reason,
                // and the install step is skipped because ready is empty.
                foreach (var r in outcomes.Values) { r.Outcome = DriverInstallOutcome.Failed; r.Error = "couldn't download (" + Plain(ex) + ")"; }
                ready = new List<OptionalDriver>();
            }

            if (ready.Count > 0)
            {
                try
                {
                    bool restart;
                    // A null dictionary, or a driver missing from it, counts as Failed. Failed,
                    // Aborted and NotStarted outcomes get a default message when none is set,
                    // while SucceededWithErrors gets no error text.
                    var results = Client.Install(ready, out restart) ?? new Dictionary<OptionalDriver, DriverInstallOutcome>();
                    report.RebootRequired = restart;
                    foreach (var d in ready)
                    {
                        DriverInstallOutcome o;
                        outcomes[d].Outcome = results.TryGetValue(d, out o) ? o : DriverInstallOutcome.Failed;
                        if (outcomes[d].Outcome == DriverInstallOutcome.Failed || outcomes[d].Outcome == DriverInstallOutcome.Aborted || outcomes[d].Outcome == DriverInstallOutcome.NotStarted)
                            outcomes[d].Error = outcomes[d].Error ?? "Windows Update couldn't install it";
                    }
                }
                catch (Exception ex)
                {
                    // An exception from Install marks every driver that reached this step as
                    // failed. Download failures keep their earlier messages.
                    foreach (var d in ready)
                    { outcomes[d].Outcome = DriverInstallOutcome.Failed; outcomes[d].Error = "couldn't install (" + Plain(ex) + ")"; }
                }
            }

            // Results follow the order of the chosen list. The count note uses the singular for
            // one, so 1 gives "update" and 3 gives "updates". Each driver with an error then gets
            // its own note, headed "Driver" when its title is missing, and the restart note comes
            // last.
            report.Results = chosen.Select(d => outcomes[d]).ToList();
            if (report.Installed > 0) report.Notes.Add("Installed " + report.Installed + " optional driver update" + (report.Installed == 1 ? "" : "s") + " from Windows Update.");
            foreach (var r in report.Results.Where(r => r.Error != null)) report.Notes.Add((r.Driver?.Title ?? "Driver") + ": " + r.Error + ".");
            if (report.RebootRequired) report.Notes.Add("Restart your PC to finish installing the driver updates.");
            return report;
        }
    }
}
