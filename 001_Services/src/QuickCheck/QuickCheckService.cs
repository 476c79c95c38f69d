/*
 * Gathers candidates from running processes, autostart entries, extensions, browser hijacks,
 * browser policies, notification sites and footprint detections, and turns each hit into a
 * QuickFinding that carries its own Remove and Fix delegates bound to the item found. Scan only
 * reads; nothing changes until CleanChecked runs the Fix of each ticked finding and maps its
 * result or exception to an Outcome. Every data source is a settable delegate with a default, so a
 * caller can replace it before Scan, and a source that throws or returns null adds no findings.
 * Running and autostart files are matched through Lookup, which honours pulled detections and
 * switched-off definition categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Localization;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using Services.Antispyware;
using Services.BrowserExtensions;
using Services.Browsers;
using Services.NetworkSettings;
using Services.Persistence;
using Services.Definitions;
using Services.Reputation;
using Services.TrustRating;
using Services.Restore;
using Services.Rescue;
using Services.Footprints;
using Services.Admin;
using Services.SecurityExtras;
using Services.Utils;

namespace Services.QuickCheck
{
    /// <summary>
    /// The Quick Check: looks in the places a threat most often leaves traces - running
    /// programs, autostart entries, browser extensions, hijacked browser settings,
    /// browser policies, notification spam and leftover footprints.
    /// It never fixes on its own: the result is a list the person can act on.
    /// </summary>
    public class QuickCheckService
    {
        /// <summary>
        /// The default returns null for every path, so running and autostart files are flagged only
        /// once a caller sets a lookup that returns a threat name.
        /// </summary>
        public Func<string, string> KnownSpyware { get; set; } = path => null;
        public Func<List<string>> RunningFiles { get; set; } = DefaultRunningFiles;
        public Func<List<PersistenceItem>> Startup { get; set; } = () => new PersistenceScanner().Scan()
            .Where(i => new[] { "Run keys", "Startup folders", "Scheduled tasks", "Services" }.Contains(i.Category)).ToList();
        public Func<List<BrowserExtension>> Extensions { get; set; } = BrowserExtensionsService.GetAll;
        public Func<List<BrowserSettings>> BrowserSettings { get; set; } = () => new SettingsSnapshotService().Capture("quick check", false).Browsers;
        public Func<List<NetFinding>> Policies { get; set; } = () => new NetworkSettingsCheck().Scan().Where(f => f.Area == "Browser policies").ToList();
        public Func<List<NotificationSite>> Notifications { get; set; } = () => new NotificationSpam().Read(null, null, true);
        public Func<FootprintInputs, List<FootprintDetection>> Footprints { get; set; } = i => new FootprintEngine().Scan(i);
        public Func<FootprintRemover> FootprintRemover { get; set; } = () => new FootprintRemover();
        public Func<string, string, string, RescueCenter, FixResult> FixHijack { get; set; } = (b, setting, v, rc) => new BrowserHijackService().FixMatching(b, v, rc);
        /// <summary>Every browser setting someone else has taken over.</summary>
        public Func<List<HijackFinding>> Hijacks { get; set; } = () => new BrowserHijackService().Scan();
        /// <summary>
        /// When the plan offers a settings page, opens it in msedge.exe for Edge, brave.exe for
        /// Brave and chrome.exe for any other name; a launch failure is ignored, and the result is
        /// false in every case, so callers never count this as a change.
        /// </summary>
        public Func<string, string, string, RescueCenter, bool> RestoreHijack { get; set; } = (b, s, v, rc) =>
        {
            var plan = new SettingsSnapshotService().PlanBrowser(b, s, v);
            if (plan.OpensBrowserSettings && plan.SettingsUrl != null)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        b == "Edge" ? "msedge.exe" : b == "Brave" ? "brave.exe" : "chrome.exe", plan.SettingsUrl) { UseShellExecute = true });
                }
                catch (Exception) { }
                return false;   // a page to look at is a suggestion, not a change
            }
            return false;
        };

        /// <summary>
        /// Returns an empty list when the quickcheck flag is off. The autostart, extension and
        /// browser lists are kept in locals because the footprint step reuses them.
        /// </summary>
        public List<QuickFinding> Scan()
        {
            var findings = new List<QuickFinding>();
            if (!FeatureFlags.IsOn("quickcheck")) return findings;

            // Case-insensitive, so "C:\App\X.exe" and "c:\app\x.exe" are looked up only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Safe(RunningFiles))
                if (seen.Add(file))
                {
                    var threat = Lookup(file);
                    if (threat != null)
                        findings.Add(new QuickFinding { Place = "Running programs", Name = Path.GetFileName(file), Detail = file, Path = file, Threat = threat, Remove = rc => RemoveFile(file, threat), Fix = rc => RemoveFileChecked(file, threat) });
                }

            var startup = Safe(Startup).ToList();
            foreach (var item in startup)
            {
                var file = item.FilePath;
                // An entry with no file path skips the direct lookup and goes straight to the
                // other files its command launches.
                var threat = string.IsNullOrEmpty(file) ? null : Lookup(file);
                // Tries the other launch files, skipping the one already checked; the first one
                // Lookup flags becomes the finding's Path, so Remove and Fix delete that file
                // rather than FilePath.
                if (threat == null)
                    foreach (var other in AutostartTargets.LaunchFiles(item.Command))
                        if (!string.Equals(other, file, StringComparison.OrdinalIgnoreCase))
                        {
                            var th = Lookup(other);
                            if (th != null) { file = other; threat = th; break; }
                        }
                if (threat != null)
                {
                    var it = item;
                    // The Fix removes the autostart entry first; if that is not Done its result is
                    // reported, otherwise the file removal's result is, so a kept entry is never
                    // hidden by a deleted file.
                    findings.Add(new QuickFinding { Place = Loc.T("Engine.QuickCheck.Place.Startup"), Name = item.Name, Detail = Loc.F("Engine.QuickCheck.Detail", TrustDisplay.Text(item.Category), item.Command), Path = file, Threat = threat,
                        Remove = rc => { new PersistenceScanner().Remove(it, rc); RemoveFile(file, threat); },
                        Fix = rc => { var autostart = new PersistenceScanner().RemoveChecked(it, rc); var removed = RemoveFileChecked(file, threat); return autostart.Done ? removed : autostart; } });
                }
            }

            var extensions = Safe(Extensions).ToList();
            var browsers = Safe(BrowserSettings).ToList();
            // An extension qualifies when its id is known adware, or when it is rated Suspicious
            // and is also forced by policy or changes search or homepage; a null Trust fails the
            // Suspicious test.
            foreach (var e in extensions.Where(e => BrowserExtensionsService.IsKnownAdware(e.Id) || (e.Trust?.Level == TrustLevel.Suspicious && (e.ForcedByPolicy || e.ChangesSearchOrHomepage))))
            {
                var ext = e;
                findings.Add(new QuickFinding { Place = Loc.T("Engine.QuickCheck.Place.Browsers"), Name = e.Name, Detail = Loc.F("Engine.QuickCheck.ExtensionDetail", e.Browser, e.Trust?.Reason != null ? TrustDisplay.Text(e.Trust.Reason) : Loc.T("Engine.QuickCheck.KnownAdware")),
                    Threat = "Adware extension", Remove = rc => new BrowserExtensionRemover { Rescue = rc }.Remove(ext), Fix = rc => RemoveExtensionChecked(ext, rc) });
            }

            // Hits for the same browser, profile and setting collapse into one finding built from
            // the first hit, so two hits on one profile's homepage are listed once.
            foreach (var group in Safe(Hijacks).GroupBy(h => h.BrowserId + "|" + h.Profile + "|" + h.Setting))
            {
                var h = group.First();
                findings.Add(new QuickFinding { Place = Loc.T("Engine.QuickCheck.Place.Browsers"), Name = HijackedName(h.BrowserName, h.Setting), Detail = h.Value, Threat = "Browser hijacker", Source = h,
                    Remove = rc => { new BrowserHijackService().Fix(h, rc); },
                    Fix = rc => new BrowserHijackService().Fix(h, rc) });
            }

            // A policy needs a Suspicious rating plus either a hijacker host in its detail or
            // ExtensionInstallForcelist in its name.
            foreach (var p in Safe(Policies).Where(p => p.Trust == TrustLevel.Suspicious && (IsHijacker(p.Detail) || p.Name.Contains("ExtensionInstallForcelist"))))
            {
                var pol = p;
                findings.Add(new QuickFinding { Place = Loc.T("Engine.QuickCheck.Place.Browsers"), Name = p.Name, Detail = p.Detail, Threat = "Browser hijacker (policy)",
                    Remove = rc => new NetworkSettingsCheck().Fix(pol, rc),
                    Fix = rc => new NetworkSettingsCheck().FixChecked(pol, rc) });
            }

            foreach (var n in Safe(Notifications).Where(n => n.Rating == "Spam"))
            {
                var site = n;
                findings.Add(new QuickFinding { Place = Loc.T("Engine.QuickCheck.Place.Browsers"), Name = n.Domain, Detail = Loc.F("Engine.QuickCheck.NotificationSpam", n.Browser), Threat = "Notification spam",
                    Remove = rc => new NotificationSpam().Remove(site, rc, out _),
                    Fix = rc =>
                    {
                        if (new NotificationSpam().Remove(site, rc, out var why)) return FixResult.Ok();
                        // When the failure reason names the site's browser, the result is NeedsYou
                        // with that browser's name; any other failure is Failed with the reason
                        // itself.
                        var block = !string.IsNullOrEmpty(why) && why.IndexOf(site.Browser ?? "\0", StringComparison.OrdinalIgnoreCase) >= 0;
                        return FixResult.Not(block ? CleanSkipReason.NeedsYou : CleanSkipReason.Failed, block ? site.Browser : why);
                    } });
            }

            try
            {
                // The whole footprint step sits in a try, so a failing engine drops only its own
                // findings and keeps those already gathered.
                if (Footprints != null && FeatureFlags.IsOn("footprints"))
                {
                    var inputs = FootprintInputs.Defaults();
                    // Hands the engine the lists read above, so autostart entries, extensions and
                    // browser settings are not read a second time.
                    inputs.Persistence = () => startup;
                    inputs.Extensions = () => extensions;
                    inputs.Browsers = () => browsers;
                    foreach (var d in Footprints(inputs) ?? new List<FootprintDetection>())
                    {
                        var det = d;
                        // The Fix reports Done as Ok, otherwise Failed with at most the first two
                        // remover notes joined by "; ".
                        findings.Add(new QuickFinding { Place = PlaceOf(d), Name = d.ThreatName, Detail = d.Summary, Threat = d.ThreatName, Source = d,
                            Remove = rc => FootprintRemover().Remove(det, rc),
                            Fix = rc => { var r = FootprintRemover().Remove(det, rc); return r.Done ? FixResult.Ok() : FixResult.Not(CleanSkipReason.Failed, string.Join("; ", r.Notes.Take(2))); } });
                    }
                }
            }
            catch (Exception) { }

            // Drops every finding whose Threat name is pulled, which also covers extension,
            // hijack, policy and footprint findings that never passed through Lookup.
            return findings.Where(f => !PulledDetections.IsPulled(null, f.Threat)).ToList();
        }

        /// <summary>
        /// Counts only outcomes whose result is Done; unconfirmed, skipped and failed ones are left
        /// out.
        /// </summary>
        public int Clean(IEnumerable<QuickFinding> findings, RescueCenter rc)
            => CleanChecked(findings, rc).Count(r => r.Result.Done);

        public List<Outcome> CleanChecked(IEnumerable<QuickFinding> findings, RescueCenter rc)
        {
            var outcomes = new List<Outcome>();
            // Null input counts as empty; only non-null findings with Checked set are acted on, in
            // the order given.
            foreach (var f in (findings ?? Enumerable.Empty<QuickFinding>()).Where(x => x != null && x.Checked))
            {
                FixResult r;
                // Fix is preferred; a finding with only Remove is still run but reported
                // NotConfirmed, as is a Fix that returns null. Access and security exceptions
                // become NeedsAdmin and any other exception becomes Failed with its message, so
                // one failing finding never stops the rest.
                try
                {
                    if (f.Fix != null) r = f.Fix(rc) ?? FixResult.Not(CleanSkipReason.NotConfirmed, null);
                    else { f.Remove?.Invoke(rc); r = FixResult.Not(CleanSkipReason.NotConfirmed, null); }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException)
                { r = FixResult.Not(CleanSkipReason.NeedsAdmin, null); }
                catch (Exception ex) { r = FixResult.Not(CleanSkipReason.Failed, ex.Message); }
                outcomes.Add(new Outcome { Finding = f, Result = r });
            }
            return outcomes;
        }

        internal static FixResult RemoveFileChecked(string file, string threat)
        {
            // A missing or empty path counts as success, since there is nothing left to remove.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return FixResult.Ok();
            try { RemoveFile(file, threat); }
            catch (UnauthorizedAccessException) { return FixResult.Not(CleanSkipReason.NeedsAdmin, null); }
            // RemoveFile can return with the file still present, when it is scheduled for removal
            // at restart or MayRemove keeps it, so this existence check decides between Ok and
            // InUse.
            return File.Exists(file)
                ? FixResult.Not(CleanSkipReason.InUse, Loc.T("Engine.Clean.AtRestartOrKept"))
                : FixResult.Ok();
        }

        private static FixResult RemoveExtensionChecked(BrowserExtension ext, RescueCenter rc)
        {
            BrowserExtensionRemover.Result r;
            try { r = new BrowserExtensionRemover { Rescue = rc }.Remove(ext); }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException) { return FixResult.Not(CleanSkipReason.NeedsAdmin, null); }
            // A null result is Failed; a result that is not Done is NeedsYou with the remover's
            // message.
            if (r == null) return FixResult.Not(CleanSkipReason.Failed, null);
            return r.Done ? FixResult.Ok() : FixResult.Not(CleanSkipReason.NeedsYou, r.Message);
        }

        /// <summary>
        /// Returns the threat name for a file, or null when there is none, the detection is pulled,
        /// its category is switched off, or the lookup throws.
        /// </summary>
        private string Lookup(string file)
        {
            try
            {
                var l = KnownSpyware(file);
                if (l == null || PulledDetections.IsPulled(null, l)) return null;
                return DefinitionCategories.IsSwitchedOff(l, null) ? null : l;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A null result or an exception from the source both give an empty list.
        /// </summary>
        private static IEnumerable<T> Safe<T>(Func<List<T>> f) { try { return f() ?? new List<T>(); } catch (Exception) { return new List<T>(); } }

        /// <summary>
        /// The checks run in priority order: hits of Task and HijackUrl kind give Startup, a
        /// HijackUrl hit alone gives Browsers, and hits of neither group give Files.
        /// </summary>
        private static string PlaceOf(FootprintDetection d)
        {
            var kinds = d.Hits.Select(h => h.Element.Kind).ToList();
            if (kinds.Any(k => k == FootprintKind.Task || k == FootprintKind.Service)) return Loc.T("Engine.QuickCheck.Place.Startup");
            if (kinds.Any(k => k == FootprintKind.ExtensionId || k == FootprintKind.HijackUrl)) return Loc.T("Engine.QuickCheck.Place.Browsers");
            return Loc.T("Engine.QuickCheck.Place.Files");
        }

        private static string HijackedName(string browser, string setting)
        {
            switch (setting)
            {
                case "homepage": return Loc.F("Engine.QuickCheck.Hijacked.Homepage", browser);
                case "search engine": return Loc.F("Engine.QuickCheck.Hijacked.Search", browser);
                case "startup page": return Loc.F("Engine.QuickCheck.Hijacked.StartupPage", browser);
                default: return Loc.F("Engine.QuickCheck.Hijacked.Other", browser, setting);
            }
        }

        /// <summary>
        /// The built-in list; IsHijacker matches against what DefinitionLists.HijackerDomains
        /// returns when given it.
        /// </summary>
        public static List<string> HijackerDomains = new List<string>
        {
            "searchgoose.com", "search.myway.com", "trovi.com", "delta-search.com",
            "search.conduit.com", "isearch.babylon.com", "searchbaron.com", "nationzoom.com",
            "mystartsearch.com", "search.yourfreesearch.com", "search-boss.com"
        };

        /// <summary>Matched on the host, since policy entries are URLs rather than file paths.</summary>
        public static bool IsHijacker(string url)
        {
            var host = Regex.Match(url ?? "", @"^(?:[a-z-]+://)?([^/:?#]+)", RegexOptions.IgnoreCase).Groups[1].Value.ToLowerInvariant();
            return host.Length > 0 && Definitions.DefinitionLists.HijackerDomains(HijackerDomains).Any(d => host == d || host.EndsWith("." + d));
        }

        /// <summary>
        /// A service removal that reports "removed" ends here; otherwise processes whose image is
        /// this file are killed so it is not held open, a quarantine copy is added, and the file is
        /// deleted only if MayRemove allows it.
        /// </summary>
        internal static void RemoveFile(string file, string threat)
        {
            if (JunkViaService.Active() && JunkViaService.RemoveSpyware(file, ShredType.Simple) == "removed") return;
            try
            {
                foreach (var proc in System.Diagnostics.Process.GetProcesses())
                    using (proc) try { if (string.Equals(ProcessMonitorService.GetProcessPath(proc.Id), file, StringComparison.OrdinalIgnoreCase)) proc.Kill(); } catch (Exception) { }
            }
            catch (Exception) { }
            // MayRemove weighs the quarantine result, whether quarantine is on and whether the
            // file still exists, and may ask to remove without a backup; false returns without
            // error and leaves the file.
            if (!QuarantineService.MayRemove(QuarantineService.Default.Add(file, threat, "quickcheck"),
                    QuarantineService.QuarantineOn, File.Exists(file),
                    () => QuarantineService.ConfirmRemovalWithoutBackup(file, threat)))
                return;
            try { File.Delete(file); }
            catch (Exception)
            {
                // When deletion fails the file is scheduled for removal at restart; only if
                // nothing was scheduled and the file still exists does it throw
                // UnauthorizedAccessException, which callers report as NeedsAdmin.
                if (RebootRemovalUtils.ScheduleForRemovalAtRestart(new[] { file }).Count == 0 && File.Exists(file))
                    throw new UnauthorizedAccessException("not removed: " + file);
            }
        }

        /// <summary>
        /// Collects the executable path of every readable process; for executables rated Unknown or
        /// Suspicious it also adds every loaded module, so those files are looked up too.
        /// Unreadable processes or modules are skipped, and the list is deduplicated
        /// case-insensitively.
        /// </summary>
        private static List<string> DefaultRunningFiles()
        {
            var files = new List<string>();
            foreach (var proc in System.Diagnostics.Process.GetProcesses())
                using (proc)
                {
                    try
                    {
                        var exe = ProcessMonitorService.GetProcessPath(proc.Id);
                        if (string.IsNullOrEmpty(exe)) continue;
                        files.Add(exe);
                        var rated = TrustRatingService.GetTrustRating(exe);
                        if (rated.Level == TrustLevel.Unknown || rated.Level == TrustLevel.Suspicious)
                            foreach (System.Diagnostics.ProcessModule m in proc.Modules)
                                try { files.Add(m.FileName); } catch (Exception) { }
                    }
                    catch (Exception) { }
                }
            return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The result of fixing one finding.</summary>
        public class Outcome
        {
            public QuickFinding Finding;
            public FixResult Result;
        }
    }
}
