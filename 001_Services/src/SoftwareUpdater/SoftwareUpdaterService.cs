/*
 * Scans for programs with pending updates and installs one chosen update. Scan starts the Windows
 * Update search on a background task, then runs the winget upgrade scan (PowerShell module first,
 * winget.exe table as fallback), filters it through the Ignore List, and hands the result to
 * Round2. Round2 reads winget's full list, the installed programs and the Self-Updating list,
 * sorts everything through Classify, sets self-update triggers and finally waits for the Windows
 * search, raising WingetResultReady early when that search lags. Update builds an exact-id winget
 * command, runs it, maps the exit code, re-reads the installed version to confirm it, and attaches
 * a download page when the program stays unchanged. The per-instance _timing text is reset by Scan
 * and appended to by Round2.
 */
using Services.Interfaces;
using Services.Interfaces.SoftwareUpdater;
using Services.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Services.Utils;

namespace Services.SoftwareUpdater
{
    // Finds programs winget can update and updates them. winget is never run
    // from the SYSTEM account: from SYSTEM the scan is skipped cleanly.
    public class SoftwareUpdaterService : ISoftwareUpdaterService
    {
        /// <summary>
        /// Bounds each winget.exe upgrade run in ScanCore. The retry gets a fresh budget, so a
        /// table scan can take up to twice this.
        /// </summary>
        public static readonly TimeSpan ScanTimeout   = TimeSpan.FromMinutes(3);
        /// <summary>
        /// When the module run exceeds this, FromModule returns null and the table scan still runs,
        /// so a scan can spend this plus the table budget.
        /// </summary>
        public static readonly TimeSpan ModuleTimeout = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Applies to each install run in UpdateCore. The retry without --disable-interactivity
        /// gets its own full budget.
        /// </summary>
        public static readonly TimeSpan UpdateTimeout = TimeSpan.FromMinutes(20);
        /// <summary>
        /// Shared by the "winget show" page lookup and the scoped "winget list --id" used to verify
        /// an update.
        /// </summary>
        public static readonly TimeSpan ShowTimeout   = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Never used alone: Round2 takes the smaller of this and the "winget" watchdog limit.
        /// </summary>
        public static readonly TimeSpan ListTimeout   = TimeSpan.FromSeconds(90);

        /// <summary>
        /// May be null; Log calls it with ?. and swallows whatever it throws.
        /// </summary>
        private readonly ILog _logger;
        /// <summary>
        /// Static, so a handler sees results from every instance. Raised on the scan's worker
        /// thread with the same result object Scan later returns; its Windows field is replaced
        /// once the search finishes.
        /// </summary>
        public static event Action<SoftwareUpdateScanResult> WingetResultReady; // read-only scan done; Windows Update still checking

        public SoftwareUpdaterService(ILog logger) { _logger = logger; }

        // Injection points so the service is testable without running winget
        // or spawning processes. Normal code uses the defaults.
        public Func<ProcessRequest, ProcessResult> RunProcess { get; set; } = ProcessRunner.Run;
        /// <summary>
        /// Null means winget wasn't found: ScanCore reports AppInstallerMissing and UpdateCore
        /// reports WingetMissing.
        /// </summary>
        public Func<string> LocateWinget { get; set; } = () => new WingetLocator().Locate();
        public Func<bool> IsSystemAccount { get; set; } = DefaultIsSystem;
        /// <summary>
        /// Yields null when powershell.exe is absent under the System folder; TryModule then
        /// returns null and the table scan runs.
        /// </summary>
        public Func<string> PowerShellPath { get; set; } = () =>
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
            return File.Exists(p) ? p : null;
        };
        /// <summary>
        /// A null result from the filter keeps the unfiltered list (see Scan).
        /// </summary>
        public Func<List<SoftwareUpdate>, List<SoftwareUpdate>> ApplyIgnoreList { get; set; }
            = l => Reporsitories.IgnoredPrograms.Filter(l, u => u.Id, u => u.Name, u => u.AvailableVersion);

        // installed-programs reader/list + self-updating list injections
        // (default: the real ARP readers; tests replace them)
        public Func<IInstalledPrograms> InstalledPrograms { get; set; } = () => new WindowsInstalledPrograms();
        /// <summary>
        /// A null result is treated as an empty list by Round2.
        /// </summary>
        public Func<List<SelfUpdatingProgram>> SelfUpdatingPrograms { get; set; } = SelfUpdatingList.Current;
        public Func<IUserShell> UserShell { get; set; } = () => new WindowsUserShell();

        // Windows updates injection (default: the real wua searcher)
        public Func<IWindowsUpdateSearch> WindowsUpdates { get; set; } = () => new WuaSoftwareClient();
        /// <summary>
        /// Feature keys read in this class: "windowsupdates", "swupdlist", "selfupdaters" and
        /// "swupdverify".
        /// </summary>
        public Func<string, bool> IsOn { get; set; } = f => FeatureFlags.IsOn(f);
        /// <summary>
        /// Keys read here: "wua" for the Windows search, "winget" for the full list and
        /// "uninstallKeys" for the installed-programs reader.
        /// </summary>
        public Func<string, TimeSpan> ItemLimit { get; set; } = k => ScanWatchdog.Limits.Item(k); // per-call watchdog budget by name

        // Persists the Windows updates found (default: the wait store)
        public Action<WindowsUpdateScan> SaveWindowsUpdates { get; set; } = s => WindowsUpdateWaitStore.Save(s);

        /// <summary>
        /// Accumulates per-phase durations for the single timing line Scan logs at the end.
        /// </summary>
        private string _timing = "";

        /// <summary>
        /// If the identity can't be read, the account counts as not SYSTEM and the scan goes ahead.
        /// </summary>
        static bool DefaultIsSystem()
        {
            try { using (var id = WindowsIdentity.GetCurrent()) return id.IsSystem; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Routes each line to error or info by IsFailureLine. A throwing logger is swallowed, so
        /// logging never breaks a scan or an update.
        /// </summary>
        void Log(string line)
        {
            try
            {
                if (IsFailureLine(line)) _logger?.Error(line); else _logger?.Info(line);
            }
            catch (Exception) { }
        }

        // Failures go to the error level, everything else to info
        public static bool IsFailureLine(string line)
        {
            // Null becomes empty and counts as info. "[SoftwareUpdater] list failed: x" matches "
            // failed" and goes to error; "winget's results are ready" goes to info. Matching is
            // case-insensitive substring search.
            var l = (line ?? "").ToLowerInvariant();
            return l.Contains(" failed") || l.Contains("exception") || l.Contains(" error");
        }

        // ---------------------------------------------------------------- scan

        public Task<SoftwareUpdateScanResult> ScanAsync(CancellationToken cancel = default(CancellationToken))
        {
            // Scan blocks on child processes, so it runs on a thread-pool thread.
            return Task.Run(() => Scan(cancel));
        }

        public SoftwareUpdateScanResult Scan(CancellationToken cancel = default(CancellationToken))
        {
            // Total time, including the wait for Windows updates at the end of Round2.
            var sw = Stopwatch.StartNew();
            // Started first so the Windows search runs alongside winget. Null when SYSTEM or the
            // "windowsupdates" flag is off.
            var winSearch = StartWindowsUpdates(cancel);
            var scanWatch = Stopwatch.StartNew();
            SoftwareUpdateScanResult result;
            // Any exception from ScanCore becomes a Failed result via "none"; Round2 and the
            // Windows wait still run afterwards.
            try { result = ScanCore(cancel); }
            catch (Exception e)
            {
                Log("[SoftwareUpdater] scan failed: " + e);
                result = SoftwareUpdateScanResult.NotChecked(SoftwareScanReason.Failed, "none");
            }
            // Assignment, not append: this resets the timing text from any earlier scan on this
            // instance.
            _timing = "upgrade " + scanWatch.Elapsed.TotalSeconds.ToString("0.0") + " s";

            // user-maintained Ignore List filter over the upgrade (round 1) list;
            // the round-2 additions below are not filtered
            if (result.State == SoftwareScanState.Found)
            {
                try
                {
                    // Entries the filter drops become Ignored by Contains membership. If the
                    // filter returns the same list, Ignored ends up empty. If it throws, Updates
                    // is unchanged and Ignored is not set here.
                    var before = result.Updates;
                    result.Updates = ApplyIgnoreList(before) ?? before;
                    result.Ignored = before.Where(u => !result.Updates.Contains(u)).ToList();
                }
                catch (Exception e) { Log("[SoftwareUpdater] Ignore List filter failed: " + e.Message); }
            }

            // Runs for every state, not only Found. A non-Found result skips winget's list, but
            // the self-updating pass and the Windows wait still happen.
            try { Round2(result, cancel, winSearch); }
            catch (Exception e) { Log("[SoftwareUpdater] round 2 failed: " + e.Message); }
            // Reached when Round2 threw before it assigned a Windows result.
            if (result.Windows == null) result.Windows = WindowsUpdateScan.NotChecked("Failed");
            Log("[SoftwareUpdater] timing: " + _timing + ", total " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s");
            LogResult(result);
            return result;
        }

        // Windows Update search + persist (Windows updates only).
        Task<WindowsUpdateScan> StartWindowsUpdates(CancellationToken cancel)
        {
            // Same conditions Round2 uses to report Windows updates as Off, so a null task here
            // pairs with Off there.
            if (IsSystemAccount() || !IsOn("windowsupdates")) return null;
            return Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                IWindowsUpdateSearch searcher = null;
                // A throwing factory leaves searcher null; the error is not logged.
                try { searcher = WindowsUpdates?.Invoke(); } catch (Exception) { }
                WindowsUpdateScan scan;
                // Any exception becomes NotChecked("Failed"), so the task itself completes
                // normally in that case.
                try { scan = Services.SoftwareUpdater.WindowsUpdates.Check(searcher, ItemLimit("wua"), cancel, x => Log(x)); }
                catch (Exception e) { Log("[SoftwareUpdater] Windows updates failed: " + e.Message); scan = WindowsUpdateScan.NotChecked("Failed"); }
                // Saving is best-effort; the scan is returned either way.
                try { SaveWindowsUpdates?.Invoke(scan); } catch (Exception) { }
                Log("[SoftwareUpdater] timing: Windows updates " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s (alongside winget)");
                return scan;
            });
        }

        // The second part of a scan: winget's full list, the installed
        // programs and the Self-Updating list, the triggers for the
        // self-updating ones, then the Windows updates.
        void Round2(SoftwareUpdateScanResult r, CancellationToken cancel, Task<WindowsUpdateScan> windowsSearch = null)
        {
            var system = IsSystemAccount();
            // The full list is read only after a Found upgrade scan. Otherwise listed stays null
            // and Classify runs only its self-updating passes, with UpToDateChecked left false.
            var winget = !system && r.State == SoftwareScanState.Found && IsOn("swupdlist") && !cancel.IsCancellationRequested;
            List<SoftwareUpdate> listed = null;
            var sw = Stopwatch.StartNew();
            if (winget)
            {
                try
                {
                    var exe = LocateWinget();
                    if (exe != null)
                    {
                        // The smaller of ListTimeout and the watchdog limit: a 60 s limit gives 60
                        // s, a 5 min limit gives 90 s.
                        var res = RunWinget(exe, "list --accept-source-agreements --disable-interactivity", Min(ListTimeout, ItemLimit("winget")), cancel);
                        if (!res.StartFailed && !res.TimedOut && !res.Cancelled)
                        {
                            var t = WingetOutput.ParseListTable(res.Output);
                            // Only an English table is used. Other languages leave listed null,
                            // just like a failed run.
                            if (t.Kind == WingetTableKind.English) listed = t.Updates;
                        }
                    }
                } catch (Exception e) { Log("[SoftwareUpdater] list failed: " + e.Message); }
            }
            // Appended even when the list was skipped, so the timing line keeps the same shape.
            _timing += ", list " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s";
            sw.Restart();

            List<InstalledProgram> installed = new List<InstalledProgram>();
            if (IsOn("selfupdaters") && !cancel.IsCancellationRequested)
            {
                try
                {
                    var reader = InstalledPrograms();
                    List<InstalledProgram> list;
                    // installed replaces the empty default only when Bounded.Run reports success
                    // and returns a non-null list.
                    if (reader != null && Services.Utils.Bounded.Run(() => reader.List(), ItemLimit("uninstallKeys"), cancel, out list, "uninstallKeys")) if (list != null) installed = list;
                }
                catch (Exception e) { Log("[SoftwareUpdater] installed programs failed: " + e.Message); }
            }
            // With the "selfupdaters" flag off, progs stays empty, so Classify marks nothing as
            // self-updating.
            var progs = new List<SelfUpdatingProgram>();
            if (IsOn("selfupdaters"))
            {
                try { progs = SelfUpdatingPrograms() ?? progs; }
                catch (Exception e) { Log("[SoftwareUpdater] self-updating list failed: " + e.Message); }
            }
            // Classify mutates r in place: Updates, UpToDate, SelfUpdatingCurrent and
            // UpToDateChecked.
            Classify(r, listed, installed, progs);
            // update triggers for the self-updating ones
            var self = r.Updates.Where(u => u.State == SoftwareUpdateState.SelfUpdating)
                                .Concat(r.SelfUpdatingCurrent).ToList();
            if (self.Count > 0 && !cancel.IsCancellationRequested)
            {
                try
                {
                    var shell = UserShell();
                    // Caps the trigger search at 30 seconds under the "selfupdaters" name. Its
                    // success flag is not checked.
                    Services.Utils.Bounded.Run(() =>
                    {
                        foreach (var u in self) u.Trigger = SelfUpdateRunner.FirstAvailable(u.SelfUpdate, u.Installed, shell);
                        return true;
                    }, TimeSpan.FromSeconds(30), cancel, false, "selfupdaters");
                }
                catch (Exception e) { Log("[SoftwareUpdater] triggers failed: " + e.Message); }
            }
            _timing += ", installed + self-updating " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s";
            sw.Restart();

            // Off takes precedence; no wait happens here.
            if (system || !IsOn("windowsupdates")) { r.Windows = WindowsUpdateScan.Off(); return; }
            if (windowsSearch != null)
            {
                // Show winget's results now; don't make the user wait for the
                // slower Windows Update check. Windows updates arrive after.
                if (!windowsSearch.IsCompleted && r.State == SoftwareScanState.Found && !cancel.IsCancellationRequested)
                {
                    // Placeholder state that early handlers see. It is overwritten by the awaited
                    // result two lines later.
                    r.Windows = WindowsUpdateScan.NotChecked("StillChecking");
                    Log("[SoftwareUpdater] winget's results are ready; Windows Update is still checking");
                    try { WingetResultReady?.Invoke(r); } catch (Exception e) { Log("[SoftwareUpdater] early result failed: " + e.Message); }
                }
                // Blocks until the search task ends. The task catches its own errors, so this
                // catch mostly covers a cancelled task.
                try { r.Windows = windowsSearch.GetAwaiter().GetResult(); }
                catch (Exception) { r.Windows = WindowsUpdateScan.NotChecked(cancel.IsCancellationRequested ? "Cancelled" : "Failed"); }
                _timing += ", waited for Windows updates " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s";
            }
            else
            {
                // Runs the search synchronously when no task was passed in, unless the scan was
                // already cancelled.
                if (cancel.IsCancellationRequested) { r.Windows = WindowsUpdateScan.NotChecked("Cancelled"); return; }
                IWindowsUpdateSearch searcher = null;
                try { searcher = WindowsUpdates?.Invoke(); } catch (Exception) { }
                r.Windows = Services.SoftwareUpdater.WindowsUpdates.Check(searcher, ItemLimit("wua"), cancel, s => Log(s));
                try { SaveWindowsUpdates?.Invoke(r.Windows); } catch (Exception) { } // best-effort
            }
        }

        static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

        /// <summary>
        /// Example: "  Foo Bar…  " becomes "Foo Bar". Null becomes "".
        /// </summary>
        static string Norm(string name) { return (name ?? "").Trim().TrimEnd('…').Trim(); }

        /// <summary>
        /// Example: "Foo Editor…" vs "Foo Editor Pro" normalises to "Foo Editor" vs "Foo Editor
        /// Pro". The first ends with an ellipsis and the second starts with "Foo Editor", so the
        /// result is true. Blank input on either side is false.
        /// </summary>
        public static bool SameName(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            var x = Norm(a); var y = Norm(b);
            if (string.Equals(x, y, StringComparison.OrdinalIgnoreCase)) return true;
            // truncated in winget's table: compare common prefix
            bool ea = a.Trim().EndsWith("…"), eb = b.Trim().EndsWith("…");
            return (ea && y.StartsWith(x, StringComparison.OrdinalIgnoreCase)) ||
                   (eb && x.StartsWith(y, StringComparison.OrdinalIgnoreCase));
        }

        // Marks the self-updating programs in the updates list, moves entries
        // that only add a build number to up to date, and appends up-to-date
        // winget programs and self-updating ones.
        // (listed = null when winget's list couldn't be read: only the
        // self-updating pass runs.)
        public static void Classify(SoftwareUpdateScanResult r, List<SoftwareUpdate> listed,
                                    List<InstalledProgram> installed, List<SelfUpdatingProgram> progs)
        {
            // Null lists are treated as empty so every pass below can iterate them.
            installed = installed ?? new List<InstalledProgram>();
            progs = progs ?? new List<SelfUpdatingProgram>();

            // build/revision stamps everywhere (outdated, up to date,
            // self-updating): what the user sees must agree
            foreach (var u in r.Updates.Where(u => VersionCompare.OnlyBuildNumberAdded(u.Version, u.AvailableVersion)).ToList())
            {
                r.Updates.Remove(u);
                if (u.State == SoftwareUpdateState.Updatable && !string.IsNullOrEmpty(u.Source)) r.UpToDate.Add(u);
            }

            // First installed entry whose DisplayName matches by SameName, or null.
            InstalledProgram arpOf(SoftwareUpdate u) => installed.FirstOrDefault(p => SameName(p.DisplayName, u.Name));

            // Looks the program up by winget id and name, plus the installed entry's publisher
            // when one matches.
            SelfUpdatingProgram findOf(SoftwareUpdate u)
            {
                SelfUpdatingProgram p = null;
                var ip = arpOf(u);
                p = SelfUpdatingList.Find(progs, u.Id, u.Name, ip?.Publisher);
                return p;
            }
            // Overwrites the state and clears NotUpdatableReason. It attaches the installed entry
            // only if none is set, and copies the publisher only when it is empty.
            void applyP(SoftwareUpdate u, SelfUpdatingProgram p)
            {
                u.State = SoftwareUpdateState.SelfUpdating;
                u.SelfUpdate = p;
                u.NotUpdatableReason = null;
                u.Installed = u.Installed ?? arpOf(u);
                if (u.Installed != null && string.IsNullOrEmpty(u.Publisher)) u.Publisher = u.Installed.Publisher;
            }

            // 1) updates list: self-updating winget entries get the self-updating state
            foreach (var u in r.Updates.Concat(r.Ignored))
            {
                var p = findOf(u);
                if (p != null) applyP(u, p);
            }
            // Tracks every entry already placed, so later passes add no duplicates.
            var seenInUpdates = new List<SoftwareUpdate>(r.Updates.Concat(r.Ignored));

            // 2) up-to-date list: self-updating and winget-listed ones join it
            if (listed != null)
            {
                // Set only when winget's full list was read; LogLines prints "-" for the
                // up-to-date count otherwise.
                r.UpToDateChecked = true;
                foreach (var u in listed)
                {
                    // Matched by id, case-insensitive: anything already in Updates or Ignored is
                    // skipped.
                    if (seenInUpdates.Any(k => string.Equals(k.Id, u.Id, StringComparison.OrdinalIgnoreCase))) continue;
                    // Entries with a newer version are left to the upgrade scan; if they aren't in
                    // Updates they were filtered or missed there, and are not shown as up to date.
                    if (u.HasNewerVersion) continue;
                    var p = findOf(u);
                    if (p != null)
                    {
                        applyP(u, p);
                        r.SelfUpdatingCurrent.Add(u);
                        seenInUpdates.Add(u);
                    }
                    else if (!string.IsNullOrEmpty(u.Source) && u.State == SoftwareUpdateState.Updatable)
                    {
                        r.UpToDate.Add(u);
                        seenInUpdates.Add(u);
                    }
                }
            }

            // 3) installed-programs pass
            foreach (var prog in installed)
            {
                // Lookup by installed name and publisher only; these entries have no winget id.
                var p = SelfUpdatingList.Find(progs, null, prog.DisplayName, prog.Publisher);
                if (p == null) continue;
                // Skipped when already represented by name or by the very same installed entry
                // object.
                if (seenInUpdates.Any(k => SameName(k.Name, prog.DisplayName) || (k.Installed != null && ReferenceEquals(k.Installed, prog)))) continue;
                // Synthetic entry with empty id, source and available version; it serves only the
                // self-updating list.
                var u2 = new SoftwareUpdate { Id = "", Name = prog.DisplayName, Version = prog.DisplayVersion, AvailableVersion = "", Source = "", Publisher = prog.Publisher, Installed = prog };
                applyP(u2, p);
                r.SelfUpdatingCurrent.Add(u2);
                seenInUpdates.Add(u2);
            }
            // self-updating-now programs: drop any whose key is also in the
            // updates list, and keep one per key (else name), the newest version
            var outdatedKeys = new HashSet<string>(r.Updates.Where(u => u.SelfUpdate != null).Select(u => u.SelfUpdate.Key), StringComparer.OrdinalIgnoreCase);
            // The "k:" and "n:" prefixes keep key groups and name groups apart. Within a group the
            // highest version wins: versions 1.0 and 1.2 under one key keep 1.2. An unparseable
            // comparison counts as 0, so the earlier entry stays.
            r.SelfUpdatingCurrent =
                r.SelfUpdatingCurrent.Where(u => u.SelfUpdate == null || !outdatedKeys.Contains(u.SelfUpdate.Key))
                   .GroupBy(u => u.SelfUpdate != null ? "k:" + u.SelfUpdate.Key : "n:" + u.Name, StringComparer.OrdinalIgnoreCase)
                   .Select(g => g.Aggregate((best, u) => (VersionCompare.Compare(u.Version, best.Version) ?? 0) > 0 ? u : best))
                   .ToList();
            // Sorted by name for display, culture-aware and case-insensitive.
            r.UpToDate = r.UpToDate.OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            r.SelfUpdatingCurrent = r.SelfUpdatingCurrent.OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // The upgrade scan, tried in order: the PowerShell module
        // (Microsoft.WinGet.Client) - all of winget's own fields, no
        // table to translate - then winget.exe's upgrade table. Either may
        // fail; the caller keeps whatever happens.
        SoftwareUpdateScanResult ScanCore(CancellationToken cancel)
        {
            // Under SYSTEM no process is started at all.
            if (IsSystemAccount()) return SoftwareUpdateScanResult.NotAvailable(SoftwareScanReason.SystemContext);
            var winget = LocateWinget();
            if (winget == null) return SoftwareUpdateScanResult.NotAvailable(SoftwareScanReason.AppInstallerMissing);
            // The module result wins when it is available; null means falling through to
            // winget.exe.
            var fromModule = TryModule(cancel);
            if (fromModule != null) return fromModule;
            // Checked after the module, so a cancelled module run doesn't go on to start the table
            // scan.
            if (cancel.IsCancellationRequested) return SoftwareUpdateScanResult.NotChecked(SoftwareScanReason.Cancelled, "none");
            var args = "upgrade --include-unknown --accept-source-agreements --disable-interactivity";
            // The first table run includes programs whose installed version is unknown.
            var res = RunWinget(winget, args, ScanTimeout, cancel);
            // winget rejected the arguments: retry with fewer flags
            if (!res.StartFailed && !res.TimedOut && !res.Cancelled && res.ExitCode == -1978335230)
                res = RunWinget(winget, "upgrade --accept-source-agreements", ScanTimeout, cancel);
            return FromTable(res);
        }

        public static SoftwareUpdateScanResult FromTable(ProcessResult res)
        {
            // Checked in order: StartFailed, then TimedOut, then Cancelled; only a completed run
            // reaches parsing.
            if (res.StartFailed) return SoftwareUpdateScanResult.NotAvailable(SoftwareScanReason.AppInstallerMissing);
            if (res.TimedOut) return SoftwareUpdateScanResult.NotChecked(SoftwareScanReason.TimedOut, "table");
            if (res.Cancelled) return SoftwareUpdateScanResult.NotChecked(SoftwareScanReason.Cancelled, "table");
            var table = WingetOutput.ParseUpgradeTable(res.Output);
            switch (table.Kind)
            {
                case WingetTableKind.English:
                    return SoftwareUpdateScanResult.Found(table.Updates, "table");
                case WingetTableKind.OtherLanguage:
                    return SoftwareUpdateScanResult.NotChecked(SoftwareScanReason.LanguageNotSupported, "table");
                default:
                    // nothing pending prints nothing (or only the source-agreement notice)
                    if (res.ExitCode == 0 || res.ExitCode == -1978335189 || res.ExitCode == -1978335212)
                        return SoftwareUpdateScanResult.Found(new List<SoftwareUpdate>(), "table");
                    return SoftwareUpdateScanResult.NotChecked(SoftwareScanReason.Failed, "table");
            }
        }

        // The module scan, or null when it can't (no module on this PC, the
        // bundled script or powershell.exe missing, its source feed
        // unreachable) - then the table scan runs instead.
        SoftwareUpdateScanResult TryModule(CancellationToken cancel)
        {
            try
            {
                // Without powershell.exe the module path is skipped silently.
                var powershell = PowerShellPath();
                if (string.IsNullOrEmpty(powershell)) return null;
                // A temp copy of the module script (embedded: stable across
                // DraleRel updates, and nothing to install alongside the exe).
                var dir = Path.Combine(Path.GetTempPath(), "DraleRel-scan");
                Directory.CreateDirectory(dir);
                var script = Path.Combine(dir, "winget-update-check.ps1");
                // Overwrites any earlier copy. The BOM lets Windows PowerShell read the script as
                // UTF-8.
                File.WriteAllText(script, "# DraleRel Software Updater: lists the programs winget can update (read-only)\r\n" + WingetOutput.ModuleScript + "\r\n", new UTF8Encoding(true));
                try
                {
                    // A throw here reaches the outer catch and returns null, so the table scan
                    // runs.
                    var res = RunProcess(new ProcessRequest
                    {
                        FileName = powershell,
                        // RemoteSigned: plenty of systems run with the
                        // Restricted policy, which would refuse the script.
                        Arguments = "-NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -File \"" + script + "\"",
                        WorkingDirectory = ProcessRunner.System32,
                        Timeout = ModuleTimeout,
                        Cancel = cancel
                    });
                    return FromModule(res, s => Log(s));
                }
                finally { try { File.Delete(script); } catch (Exception) { } }
            }
            catch (Exception e)
            {
                Log("[SoftwareUpdater] module check failed: " + e.Message);
                return null;
            }
        }

        // The module scan's result, or null to fall back to winget.exe.
        public static SoftwareUpdateScanResult FromModule(ProcessResult res, Action<string> log = null)
        {
            // Picks one reason for the log: null result, then timeout, then cancellation, else a
            // start failure.
            if (res == null || res.StartFailed || res.TimedOut || res.Cancelled)
            { if (log != null) log("[SoftwareUpdater] module: " + (res == null ? "no result" : res.TimedOut ? "timed out" : res.Cancelled ? "cancelled" : "couldn't start") + ", using winget.exe"); return null; }
            // A missing module falls back without a log line.
            if (WingetOutput.ModuleMissing(res.Output)) return null;
            // Only exit code 0 output is parsed. A null parse result, or a non-zero exit, falls
            // back to winget.exe.
            var updates = res.ExitCode == 0 ? WingetOutput.ParseModuleJson(res.Output) : null;
            if (updates == null) { if (log != null) log("[SoftwareUpdater] module: exit " + res.ExitCode + ", no JSON, using winget.exe"); return null; }
            return SoftwareUpdateScanResult.Found(updates, "module");
        }

        /// <summary>
        /// Converts a thrown start error into StartFailed, so FromTable reports AppInstallerMissing
        /// and FromUpdateRun reports WingetMissing.
        /// </summary>
        ProcessResult RunWinget(string winget, string args, TimeSpan timeout, CancellationToken cancel)
        {
            try
            {
                return RunProcess(new ProcessRequest
                {
                    FileName = winget,
                    Arguments = args,
                    WorkingDirectory = ProcessRunner.System32, // never inherit a user's current folder
                    Timeout = timeout,
                    Cancel = cancel
                });
            }
            catch (Exception e) { return new ProcessResult { StartFailed = true, Error = e.Message }; }
        }

        void LogResult(SoftwareUpdateScanResult r)
        {
            foreach (var line in LogLines(r)) Log(line);
        }

        /// <summary>
        /// Pure formatting. Lines follow this order: found updates, current self-updating entries,
        /// outdated self-updating entries, ignored entries, the summary, the list counts, then the
        /// Windows lines.
        /// </summary>
        public static List<string> LogLines(SoftwareUpdateScanResult r)
        {
            var lines = new List<string>();
            // Updates are listed only for a Found result.
            if (r.State == SoftwareScanState.Found)
                foreach (var u in r.Updates) lines.Add("[SoftwareUpdater] found id=" + Q(u.Id) + " name=" + Q(u.Name)
                    + " installed=" + Q(u.Version) + " available=" + Q(u.AvailableVersion) + " source=" + Q(u.Source) + " state=" + u.StateKey
                    + (u.RequiresExplicitTarget ? " explicit=1" : ""));
            foreach (var u in r.SelfUpdatingCurrent) lines.Add("[SoftwareUpdater] selfupdating id=" + Q(u.Id) + " name=" + Q(u.Name) + " installed=" + Q(u.Version)
                + " key=" + Q(u.SelfUpdate?.Key) + " trigger=" + Q(u.Trigger?.ToString()));
            foreach (var u in r.Updates.Where(u => u.State == SoftwareUpdateState.SelfUpdating))
                lines.Add("[SoftwareUpdater] selfupdating-outdated id=" + Q(u.Id) + " key=" + Q(u.SelfUpdate?.Key) + " trigger=" + Q(u.Trigger?.ToString()));
            foreach (var u in r.Ignored) lines.Add("[SoftwareUpdater] ignored id=" + Q(u.Id) + " name=" + Q(u.Name));
            // The count is 0 for any state other than Found.
            lines.Add("[SoftwareUpdater] result=" + r.State + " count=" + (r.State == SoftwareScanState.Found ? r.Updates.Count : 0)
                + " via=" + r.Via + " reason=" + r.Reason);
            // The list-counts line is written only when there is something to report.
            if (r.UpToDateChecked || r.SelfUpdatingCurrent.Count > 0 || r.Ignored.Count > 0)
                lines.Add("[SoftwareUpdater] lists uptodate=" + (r.UpToDateChecked ? r.UpToDate.Count.ToString() : "-")
                    + " selfupdating=" + r.SelfUpdatingCurrent.Count + " ignored=" + r.Ignored.Count);
            lines.AddRange(Services.SoftwareUpdater.WindowsUpdates.LogLines(r.Windows));
            return lines;
        }

        /// <summary>
        /// Examples: abc stays abc; "" becomes two quotes; a b becomes "a b"; say "hi" becomes "say
        /// ""hi""". Whitespace, quotes or '=' force quoting so key=value lines stay parseable.
        /// </summary>
        static string Q(string v) { v = v ?? ""; return v.Length > 0 && !v.Any(c => char.IsWhiteSpace(c) || c == '"' || c == '=') ? v : "\"" + v.Replace("\"", "\"\"") + "\""; }

        // -------------------------------------------------------------- update

        public Task<SoftwareUpdateResult> UpdateAppAsync(SoftwareUpdate app, CancellationToken cancel = default(CancellationToken))
        {
            // Runs on a thread-pool thread because the install blocks on winget.
            return Task.Run(() => Update(app, cancel));
        }

        public SoftwareUpdateResult Update(SoftwareUpdate app, CancellationToken cancel = default(CancellationToken))
        {
            SoftwareUpdateResult r;
            // Any exception becomes Failed with a fixed exit code, so the caller always gets a
            // result.
            try { r = UpdateCore(app, cancel); }
            catch (Exception e) { Log("[SoftwareUpdater] update failed: " + e); r = new SoftwareUpdateResult { Status = SoftwareUpdateStatus.Failed, ExitCode = -1978335231 }; }
            // Q turns a null app id into an empty quoted value rather than throwing.
            Log("[SoftwareUpdater] update id=" + Q(app?.Id) + " status=" + r.Status + " exit=" + SoftwareUpdateResult.Hex(r.ExitCode)
                + (r.InstallerCode.HasValue ? " installer=" + r.InstallerCode.Value : "") + (r.DownloadUrl != null ? " page=" + r.DownloadUrl : ""));
            return r;
        }

        // The winget command that downloads and installs the update. Refuses
        // anything without a safe package id and source: a bare
        // "winget upgrade" could pick up other programs too.
        public static string UpdateArguments(SoftwareUpdate app)
        {
            // Refuses a null app, NotUpdatableHere, anything self-updating by state or by attached
            // SelfUpdate, and any id or source that fails the safety checks.
            if (app == null || app.State == SoftwareUpdateState.NotUpdatableHere || app.State == SoftwareUpdateState.SelfUpdating || app.SelfUpdate != null || !WingetOutput.IsSafeId(app.Id) || !WingetOutput.IsSafeSource(app.Source)) return null;
            // Example: id Foo.Bar with source winget gives: upgrade --id "Foo.Bar" --exact
            // --source winget --silent --disable-interactivity --accept-source-agreements
            // --accept-package-agreements.
            var args = new System.Text.StringBuilder("upgrade --id \"").Append(app.Id).Append("\" --exact");
            if (!string.IsNullOrEmpty(app.Source)) args.Append(" --source ").Append(app.Source);
            args.Append(" --silent --disable-interactivity --accept-source-agreements --accept-package-agreements");
            // Without this flag, an entry with an unknown version would not be matched by the
            // upgrade.
            if (app.State == SoftwareUpdateState.UnknownVersion) args.Append(" --include-unknown");
            return args.ToString();
        }

        SoftwareUpdateResult UpdateCore(SoftwareUpdate app, CancellationToken cancel)
        {
            // Under SYSTEM the update reports WingetMissing, and no page is looked up.
            if (IsSystemAccount()) return new SoftwareUpdateResult { Status = SoftwareUpdateStatus.WingetMissing };
            var args = UpdateArguments(app);
            // Refused apps still get a download page when their id and source are safe; WithPage
            // locates winget itself.
            if (args == null) return WithPage(new SoftwareUpdateResult { Status = SoftwareUpdateStatus.NotUpdatableHere }, app, null, cancel);
            // Already newer than the catalog: refuse before downloading
            // anything, so the user isn't shown an installer's
            // "newer version is installed" page.
            if (VersionCompare.InstalledIsNewer(app.Version, app.AvailableVersion))
                return new SoftwareUpdateResult { Status = SoftwareUpdateStatus.AlreadyNewer, ProgramName = app.Name, InstalledVersion = app.Version, CatalogVersion = app.AvailableVersion };
            var winget = LocateWinget();
            if (winget == null) return new SoftwareUpdateResult { Status = SoftwareUpdateStatus.WingetMissing };
            var res = RunWinget(winget, args, UpdateTimeout, cancel);
            // The retry drops only --disable-interactivity; the package and source stay the same.
            if (!res.StartFailed && !res.TimedOut && !res.Cancelled && res.ExitCode == -1978335230)
                res = RunWinget(winget, args.Replace(" --disable-interactivity", ""), UpdateTimeout, cancel);
            // The program name and both versions are copied onto the result for the user
            // interface.
            var r = FromUpdateRun(res);
            r.ProgramName = app.Name;
            r.InstalledVersion = app.Version;
            r.CatalogVersion = app.AvailableVersion;
            // A successful exit is only a claim: re-read the version to confirm it.
            if (r.Succeeded && IsOn("swupdverify") && !cancel.IsCancellationRequested)
            {
                string reported = null;
                try { reported = ReadInstalledVersion(winget, app, cancel); }
                catch (Exception e) { Log("[SoftwareUpdater] version re-read failed: " + e.Message); }
                // A null reported version yields Unreadable, not a failure.
                Verify(r, app, reported);
            }
            // Passes along the winget path already located, so WithPage doesn't search again.
            return WithPage(r, app, winget, cancel);
        }

        // The version winget now reports for the program: a scoped winget list,
        // else the installed-programs reader. Null when it can't be read - the
        // result stays a claim.
        string ReadInstalledVersion(string winget, SoftwareUpdate app, CancellationToken cancel)
        {
            // a scoped list needs a safe id and source
            if (WingetOutput.IsSafeId(app.Id) && WingetOutput.IsSafeSource(app.Source))
            {
                // A scoped list runs only when the id and source pass the same checks as
                // UpdateArguments.
                var args = "list --id \"" + app.Id + "\" --exact" + (string.IsNullOrEmpty(app.Source) ? "" : " --source " + app.Source)
                    + " --accept-source-agreements --disable-interactivity";
                // Falls through to the installed-programs reader when the list yields no version.
                var v = VersionFromList(RunWinget(winget, args, ShowTimeout, cancel), app.Id);
                if (v != null) return v;
            }
            try
            {
                var reader = InstalledPrograms();
                List<InstalledProgram> list;
                if (reader != null && Services.Utils.Bounded.Run(() => reader.List(), ItemLimit("uninstallKeys"), cancel, out list, "uninstallKeys") && list != null)
                {
                    // The first installed entry matching by SameName that has a version; other
                    // entries with the same name are not compared.
                    var p = list.FirstOrDefault(x => SameName(x.DisplayName, app.Name) && !string.IsNullOrWhiteSpace(x.DisplayVersion));
                    if (p != null) return p.DisplayVersion;
                }
            }
            catch (Exception) { }
            return null;
        }

        // The version a winget list --id shows for that exact package; null when
        // the list failed or shows no real version (unknown/"<"/">").
        public static string VersionFromList(ProcessResult res, string id)
        {
            // Any unfinished run yields null; the caller then tries the installed-programs reader.
            if (res == null || res.StartFailed || res.TimedOut || res.Cancelled) return null;
            var t = WingetOutput.ParseListTable(res.Output);
            if (t.Kind != WingetTableKind.English) return null;
            var u = t.Updates.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // Matches the id exactly, case-insensitive. A version that passes IsUnknownVersion has
            // leading '<', '>' and spaces trimmed, e.g. "< 2.0" would become "2.0".
            return u != null && !WingetOutput.IsUnknownVersion(u.Version) ? u.Version.TrimStart('<', '>', ' ') : null;
        }

        public static SoftwareUpdateResult Verify(SoftwareUpdateResult r, SoftwareUpdate app, string reported)
        {
            // Results that didn't succeed are returned untouched.
            if (r == null || !r.Succeeded) return r;
            r.ReportedVersion = reported;
            r.ProgramName = r.ProgramName ?? app?.Name;
            // Order matters: blank gives Unreadable, at least the catalog version gives Confirmed,
            // incomparable gives Unreadable, else StillOld. Examples: 2.1 vs 2.1 is Confirmed; 2.0
            // vs 2.1 is StillOld.
            if (string.IsNullOrWhiteSpace(reported)) r.Verification = UpdateVerification.Unreadable;
            else if (VersionCompare.AtLeast(reported, app?.AvailableVersion)) r.Verification = UpdateVerification.Confirmed;
            else if (VersionCompare.Compare(reported, app?.AvailableVersion) == null) r.Verification = UpdateVerification.Unreadable;
            else r.Verification = UpdateVerification.StillOld;
            return r;
        }

        // Reads the process exit code into a result. No diagnosis text here:
        // translation is the user interface's job, against its own catalog.
        public static SoftwareUpdateResult FromUpdateRun(ProcessResult res)
        {
            // Same order as FromTable: start failure, then timeout, then cancellation.
            if (res.StartFailed) return new SoftwareUpdateResult { Status = SoftwareUpdateStatus.WingetMissing };
            if (res.TimedOut) return new SoftwareUpdateResult { Status = SoftwareUpdateStatus.TimedOut };
            if (res.Cancelled) return new SoftwareUpdateResult { Status = SoftwareUpdateStatus.Cancelled };
            // StatusOf maps the exit code. The installer's own code is pulled from the output only
            // for InstallerFailed.
            var status = WingetResultCodes.StatusOf(res.ExitCode);
            return new SoftwareUpdateResult
            {
                Status = status,
                ExitCode = res.ExitCode,
                InstallerCode = status == SoftwareUpdateStatus.InstallerFailed ? WingetResultCodes.InstallerCodeFrom(res.Output) : (int?)null
            };
        }

        // For the results where the program stays unchanged, the user gets
        // the program's own download/update page, through "winget show".
        SoftwareUpdateResult WithPage(SoftwareUpdateResult r, SoftwareUpdate app, string winget, CancellationToken cancel)
        {
            // Only statuses that OffersDownloadPage accepts, with a non-null app and a safe id and
            // source, get a lookup.
            if (!WingetResultCodes.OffersDownloadPage(r.Status) || app == null || !WingetOutput.IsSafeId(app.Id) || !WingetOutput.IsSafeSource(app.Source)) return r;
            try
            {
                // winget is null when called from the refusal path in UpdateCore; it is located
                // here instead.
                winget = winget ?? LocateWinget();
                if (winget == null) return r;
                // app.Id is validated above, so the quoted argument can't break out
                var args = "show --id \"" + app.Id + "\" --exact" + (string.IsNullOrEmpty(app.Source) ? "" : " --source " + app.Source)
                    + " --accept-source-agreements --disable-interactivity";
                var res = RunWinget(winget, args, ShowTimeout, cancel);
                // On a failed or interrupted show, DownloadUrl stays unset and the result is
                // returned as is.
                if (!res.StartFailed && !res.TimedOut && !res.Cancelled)
                    r.DownloadUrl = WingetOutput.DownloadPageFromShow(res.Output);
            }
            catch (Exception e) { Log("[SoftwareUpdater] show failed: " + e.Message); }
            return r;
        }
    }
}
