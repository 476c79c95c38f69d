/*
 * Defines each anti-tracking protection as a list of registry values, then reads, writes and
 * defends those values. Definitions builds the values for each protection. Applicable drops values
 * for browsers that fail the install check. GetStates reports a protection as on only when every
 * remaining value matches its On value in the live registry. Set writes or removes only the values
 * that differ, and when a RescueCenter is attached it backs each one up first. Lock saves a flag
 * to a JSON file and, when arming, saves the ids that are on to a sibling file; EnforceLock reads
 * both files and switches back on any wanted protection that has gone off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Admin;
using Services.Localization;
using Services.Rescue;

namespace Services.AntiTracking
{
    /// <summary>
    /// One setting we want on. Browser policies live under <c>HKCU</c>; the Windows switches
    /// (ad-ID, diagnostics, tailored experiences) are per-user / per-machine values of their own.
    /// </summary>
    public class RegSetting
    {
        /// <summary>Browser key (<see cref="AntiTrackingService.AllBrowsers"/>) — or <c>null</c> for a Windows-wide setting.</summary>
        public string Browser { get; set; }
        /// <summary>Registry hive: <c>HKCU</c> or <c>HKLM</c>.</summary>
        public string Root { get; set; }
        /// <summary>Full registry path.</summary>
        public string Key { get; set; }
        /// <summary>Registry value name, e.g. <c>"TrackingPrevention"</c>.</summary>
        public string Name { get; set; }
        /// <summary>Value type — REG_DWORD for almost everything, REG_SZ for a few Firefox prefs.</summary>
        public RegistryValueKind Kind { get; set; } = RegistryValueKind.DWord;
        /// <summary>The value when the protection is ON — in its own registry type (number for DWORD, text for SZ).</summary>
        public object On { get; set; }
        /// <summary>
        /// The value when it's OFF. Set, the engine writes it back instead of deleting —
        /// needed for anything where "turn this off" means writing a value (Windows ad-ID:
        /// 1 = allowed). <c>null</c> = delete the value.
        /// </summary>
        public object Off { get; set; }
    }

    /// <summary>One protection, as the Settings page shows it.</summary>
    public class ProtectionDef
    {
        /// <summary>
        /// Stable identifier that Set and the lock's wanted file match on; the wanted file stores
        /// these ids, so renaming one leaves an already armed lock unable to find that protection.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>System-wide — applies to Windows itself rather than to a browser.</summary>
        public bool IsWindows { get; set; }
        /// <summary>
        /// Every value the protection needs; it counts as on only when all of the values that apply
        /// on this machine match their On value.
        /// </summary>
        public List<RegSetting> Settings { get; set; } = new List<RegSetting>();
    }

    /// <summary>
    /// Snapshot built by GetStates from the live registry; it is never saved and goes stale after
    /// any write.
    /// </summary>
    public class ProtectionState
    {
        public ProtectionDef Def { get; set; }
        /// <summary>
        /// True only when at least one applicable value exists and all of them match; a protection
        /// whose browsers are all absent always reads as off.
        /// </summary>
        public bool On { get; set; }
        /// <summary>Browsers this protection really covers on THIS machine (already narrowed to installed ones).</summary>
        public List<string> Browsers { get; set; } = new List<string>();
        /// <summary>Does it apply to anything installed here? A protection for Edge does nothing on a Chrome-only machine.</summary>
        public bool Applies { get { return Def.IsWindows || Browsers.Count > 0; } }
        /// <summary>What the card says it covers.</summary>
        public string Where { get { return Def.IsWindows ? "Windows" : string.Join(" · ", Browsers); } }
    }

    /// <summary>The lock's persisted state (antitracking-lock.json).</summary>
    public class LockState
    {
        /// <summary>Is the lock on.</summary>
        public bool Locked { get; set; }
        /// <summary>When the lock put protections back — kept for the last 62 days.</summary>
        public List<DateTime> ChangedBackUtc { get; set; } = new List<DateTime>();
    }

    /// <summary>
    /// Anti-Tracking — the protections DraleRel enforces (cookie blocking, strict
    /// tracking prevention, do-not-track, ad topics…) as <b>policies</b>
    /// (<c>Software\Policies\…</c>) that live until you undo them: Chrome, Edge, Brave and
    /// Firefox policy keys in HKCU, and Windows's own switches in their documented spots.
    /// Every protection names the browsers it really covers.
    /// </summary>
    public class AntiTrackingService
    {
        /// <summary>
        /// Common prefix of every browser policy path, relative to the hive named in each setting's
        /// Root.
        /// </summary>
        private const string Pol = @"Software\Policies\";

        /// <summary>Browsers with a persistent policy.</summary>
        public static readonly string[] AllBrowsers = { "Chrome", "Edge", "Firefox", "Brave" };

        private static string BrowserPolicyKey(string b)
        {
            // Any name other than the first three falls through to the last path, so an unknown
            // browser key still produces a path instead of failing.
            return b == "Chrome" ? Pol + "Google\\Chrome" : b == "Edge" ? Pol + "Microsoft\\Edge" : b == "Brave" ? Pol + "BraveSoftware\\Brave" : Pol + "Mozilla\\Firefox";
        }

        /// <summary>
        /// Builds a browser policy value that is always under HKCU, with an optional subkey
        /// appended and Off left null, so switching it off deletes the value. Example: a sub of
        /// "Cookies" turns policy path P into P\Cookies.
        /// </summary>
        private static RegSetting B(string browser, string name, object on, string sub = null, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            return new RegSetting
            {
                Browser = browser, Root = "HKCU",
                Key = BrowserPolicyKey(browser) + (sub == null ? "" : "\\" + sub),
                Name = name, On = on, Kind = kind
            };
        }

        /// <summary>
        /// Builds a Windows-wide value with no Browser, which Applicable always keeps; off is
        /// written back when switching off, or null means delete.
        /// </summary>
        private static RegSetting W(string root, string key, string name, object on, object off)
        {
            return new RegSetting { Root = root, Key = key, Name = name, On = on, Off = off };  // Windows-wide — one copy, no browser
        }

        /// <summary>All protections DraleRel knows how to turn on, with exactly which registry values each one uses.</summary>
        public static List<ProtectionDef> Definitions()
        {
            // Builds new objects on every call, with names and descriptions fetched through Loc.T
            // each time. The TrackingPrevention value sits in both the strict and fingerprint
            // protections, so switching either one off deletes it and both then read as off.
            return new List<ProtectionDef>
            {
                new ProtectionDef { Id = "cookies", Name = Loc.T("Engine.AntiTracking.Cookies.Name"),
                    Description = Loc.T("Engine.AntiTracking.Cookies.Desc"),
                    Settings = { B("Chrome","BlockThirdPartyCookies",1,null,RegistryValueKind.DWord),
                                 B("Edge","BlockThirdPartyCookies",1,null,RegistryValueKind.DWord),
                                 B("Brave","BlockThirdPartyCookies",1,null,RegistryValueKind.DWord),
                                 B("Firefox","Behavior","reject-tracker-and-partition-foreign","Cookies",RegistryValueKind.String) } },
                new ProtectionDef { Id = "strict", Name = Loc.T("Engine.AntiTracking.Strict.Name"),
                    Description = Loc.T("Engine.AntiTracking.Strict.Desc"),
                    Settings = { B("Edge","TrackingPrevention",3,null,RegistryValueKind.DWord),
                                 B("Firefox","Value",1,"EnableTrackingProtection",RegistryValueKind.DWord),
                                 B("Firefox","Cryptomining",1,"EnableTrackingProtection",RegistryValueKind.DWord) } },
                new ProtectionDef { Id = "fingerprint", Name = Loc.T("Engine.AntiTracking.Fingerprint.Name"),
                    Description = Loc.T("Engine.AntiTracking.Fingerprint.Desc"),
                    Settings = { B("Firefox","Fingerprinting",1,"EnableTrackingProtection",RegistryValueKind.DWord),
                                 B("Edge","TrackingPrevention",3,null,RegistryValueKind.DWord) } },
                new ProtectionDef { Id = "gpc", Name = Loc.T("Engine.AntiTracking.Gpc.Name"),
                    Description = Loc.T("Engine.AntiTracking.Gpc.Desc"),
                    Settings = { B("Edge","ConfigureDoNotTrack",1,null,RegistryValueKind.DWord) } },
                new ProtectionDef { Id = "adtopics", Name = Loc.T("Engine.AntiTracking.AdTopics.Name"),
                    Description = Loc.T("Engine.AntiTracking.AdTopics.Desc"),
                    Settings = { B("Chrome","PrivacySandboxAdTopicsEnabled",0,null,RegistryValueKind.DWord),
                                 B("Chrome","PrivacySandboxSiteEnabledAdsEnabled",0,null,RegistryValueKind.DWord),
                                 B("Chrome","PrivacySandboxAdMeasurementEnabled",0,null,RegistryValueKind.DWord),
                                 B("Chrome","PrivacySandboxPromptEnabled",0,null,RegistryValueKind.DWord) } },
                new ProtectionDef { Id = "adid", IsWindows = true, Name = Loc.T("Engine.AntiTracking.AdId.Name"),
                    Description = Loc.T("Engine.AntiTracking.AdId.Desc"),
                    Settings = { W("HKCU", @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0, 1) } },
                new ProtectionDef { Id = "diag", IsWindows = true, Name = Loc.T("Engine.AntiTracking.Diag.Name"),
                    Description = Loc.T("Engine.AntiTracking.Diag.Desc"),
                    Settings = { W("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 1, null) } },
                new ProtectionDef { Id = "activity", IsWindows = true, Name = Loc.T("Engine.AntiTracking.Activity.Name"),
                    Description = Loc.T("Engine.AntiTracking.Activity.Desc"),
                    Settings = { W("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\System", "PublishUserActivities", 0, null),
                                 W("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\System", "UploadUserActivities", 0, null) } },
                new ProtectionDef { Id = "tailored", IsWindows = true, Name = Loc.T("Engine.AntiTracking.Tailored.Name"),
                    Description = Loc.T("Engine.AntiTracking.Tailored.Desc"),
                    Settings = { W("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0, 1),
                                 W("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SystemPaneSuggestionsEnabled", 0, 1),
                                 W("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338388Enabled", 0, 1),
                                 W("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338387Enabled", 0, 1),
                                 W("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "RotatingLockScreenOverlayEnabled", 0, 1),
                                 W("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338393Enabled", 0, 1),
                                 W("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-353694Enabled", 0, 1),
                                 W("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-353696Enabled", 0, 1),
                                 W("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SoftLandingEnabled", 0, 1) } },
            };
        }

        /// <summary>Install check, injectable for tests — true when the browser has an "App Paths" registration.</summary>
        public Func<string, bool> IsBrowserInstalled { get; set; } = DefaultBrowserInstalled;

        /// <summary>
        /// Keeps Windows-wide values (Browser null) and values whose browser passes
        /// IsBrowserInstalled; the check reruns each time the sequence is enumerated.
        /// </summary>
        private IEnumerable<RegSetting> Applicable(ProtectionDef d){ return d.Settings.Where(s => s.Browser == null || IsBrowserInstalled(s.Browser)); }

        /// <summary>The registry, injectable for tests — defaults to the real one.</summary>
        public IRegistryAccess Registry { get; set; } = new RealRegistry();

        /// <summary>
        /// A value is set when its stored text equals the text of On, ignoring case, so a DWORD
        /// read back as the integer 1 matches an On of 1; the value kind is not compared.
        /// </summary>
        private bool IsSet(RegSetting s)
        {
            object v; RegistryValueKind kind;
            // A missing key or a missing value counts as not set.
            if (!Registry.TryGet(s.Root, s.Key, s.Name, out v, out kind)) return false;
            // Value semantics, not a raw string equality — "1" vs 1 must not disagree.
            return string.Equals(Convert.ToString(v), Convert.ToString(s.On), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Which protections are ON right now — derived from the live registry, so the state can't drift from reality.</summary>
        public List<ProtectionState> GetStates()
        {
            // One state per protection, in Definitions order; a Windows protection lists no
            // browsers, and its card shows "Windows" instead.
            return Definitions().Select(d =>
            {
                // Narrowed to what's installed.
                var settings = Applicable(d).ToList();
                // Browsers are deduplicated and ordered by their position in AllBrowsers, so a
                // browser with several values in one protection is listed once.
                return new ProtectionState { Def = d,
                    Browsers = d.IsWindows
                        ? new List<string>()
                        : settings.Select(s => s.Browser).Distinct().OrderBy(b => Array.IndexOf(AllBrowsers, b)).ToList(),
                    On = settings.Count > 0 && settings.All(IsSet) };
            }).ToList();
        }

        /// <summary>Turn the chosen protections on (<paramref name="on"/>) or off — one rescue point per change, so a mistaken switch-off undoes like anything else. <paramref name="title"/> lets a caller name the point itself. Returns the number of individual settings written.</summary>
        public int Set(IEnumerable<string> ids, bool on, string title = null)
        {
            // Unknown ids are ignored, so an empty or wholly unknown list leads to zero settings
            // and a return of 0.
            var defs = Definitions().Where(d => ids.Contains(d.Id)).ToList();
            // The IsSet filter runs over the whole list before any write, so the writes in the
            // loop can't change which values were chosen; for example, turning on a protection
            // with 3 of 4 values already matching writes just 1.
            var settings = defs.SelectMany(Applicable).Where(s => on ? !IsSet(s) : IsSet(s)).ToList();  // skip what's already right
            // Returning before Begin means no rescue point is recorded for a change that would
            // write nothing.
            if (settings.Count == 0) return 0;
            // Without a RescueCenter nothing is backed up. A caller's title is used word for word;
            // otherwise a plural catalog title is picked by direction and counted by protections,
            // not values, so two protections spanning five values give a count of 2.
            var tx = Rescue == null ? null : (title != null ? Rescue.Begin("Anti-Tracking", title) : Rescue.Begin("Anti-Tracking", RescueTitle.Plural(on ? "Engine.Rescue.AntiTrackingOn" : "Engine.Rescue.AntiTrackingOff", defs.Count)));
            try
            {
                foreach (var s in settings)
                {
                    // Each value is backed up just before it changes, so the transaction holds
                    // only the values the loop actually reached.
                    tx?.BackupRegistryValue(s.Root, s.Key, s.Name);
                    // Writes On with its declared kind; with the real registry, a missing policy
                    // key path is created on the way.
                    if (on) Registry.Set(s.Root, s.Key, s.Name, s.On, s.Kind);
                    else if (s.Off == null) Registry.Delete(s.Root, s.Key, s.Name);   // removing returns the browser to its default, which is "off"
                    else Registry.Set(s.Root, s.Key, s.Name, s.Off, s.Kind);          // an explicit "off" value (Windows ad-ID: 1)
                }
            }
            finally { tx?.Commit(); }   // commit what was backed up even if a write failed mid-sweep
            // Counts registry values written, not protections; if a write throws, the exception
            // propagates after the commit and this line is not reached.
            return settings.Count;
        }

        /// <summary>
        /// Turns on every applicable protection that is off, under a fixed title; protections for
        /// absent browsers are left out, and 0 comes back when everything is already on.
        /// </summary>
        public int TurnAllOn()
        {
            var off = GetStates().Where(p => p.Applies && !p.On).Select(p => p.Def.Id).ToList();
            return Set(off, true, "Anti-Tracking: all protections turned on");
        }

        /// <summary>
        /// A missing, unreadable or malformed lock file, or one holding JSON null, reads as an
        /// unlocked state with an empty history.
        /// </summary>
        public LockState LoadLock()
        {
            try { return File.Exists(LockFile) ? (JsonConvert.DeserializeObject<LockState>(File.ReadAllText(LockFile)) ?? new LockState()) : new LockState(); }
            catch (Exception) { return new LockState(); }
        }
        /// <summary>
        /// Replaces the whole stored state; callers load, change and then save.
        /// </summary>
        public void SaveLock(LockState s){ DataFiles.WriteAllText(LockFile, JsonConvert.SerializeObject(s)); }
        /// <summary>The protection set the lock defends — stored beside the lock file.</summary>
        public string WantedFile => System.IO.Path.ChangeExtension(LockFile, ".wanted.json");

        /// <summary>Arm or disarm the lock. Arming captures the CURRENT protection set as what it will defend — turn the protections you want on first.</summary>
        public void Lock(bool locked)
        {
            // The flag is saved before the set is captured. Arming with nothing on writes an empty
            // list, which makes EnforceLock restore nothing, and arming again replaces the earlier
            // set.
            var ls = LoadLock(); ls.Locked = locked; SaveLock(ls);
            // Capturing the set matters only when arming; on disarm the stale file is ignored anyway.
            if (locked)
                DataFiles.WriteAllText(WantedFile,
                    JsonConvert.SerializeObject(GetStates().Where(p => p.On).Select(p => p.Def.Id).ToList()));
        }

        /// <summary>
        /// The lock: while it's on, every protection in the defended set that has gone OFF (an update
        /// resetting cookie blocking…) is switched back on. Returns how many were put back. Idempotent; the watcher calls it.
        /// </summary>
        public int EnforceLock()
        {
            // Does nothing while disarmed, or before any arming has written the wanted file.
            var ls = LoadLock();
            if (!ls.Locked || !File.Exists(WantedFile)) return 0;
            // A wanted file holding JSON null counts as an empty set.
            var wanted = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(WantedFile)) ?? new List<string>();
            // Only wanted protections that still apply and read as off are restored; wanted ids no
            // longer in Definitions never match.
            var changedBack = GetStates()
                .Where(p => wanted.Contains(p.Def.Id) && p.Applies && !p.On)
                .Select(p => p.Def.Id).ToList();
            if (changedBack.Count == 0) return 0;
            // Set skips values that already match, so a protection that was only partly reset gets
            // just those values rewritten.
            Set(changedBack, true, "Anti-Tracking: " + changedBack.Count.ToString() + " protection(s) put back after an update");
            // Records one timestamp per enforcement run rather than per protection, then keeps
            // only entries younger than 62 days. That window always covers the whole current
            // month.
            ls.ChangedBackUtc.Add(DateTime.UtcNow);
            ls.ChangedBackUtc = ls.ChangedBackUtc.Where(t => DateTime.UtcNow - t < TimeSpan.FromDays(62)).ToList();
            SaveLock(ls);
            // Returns the number of protections restored, while Set's own return value counts
            // registry values.
            return changedBack.Count;
        }

        /// <summary>How many times the lock put protections back this month.</summary>
        public int ChangedBackThisMonth(){ var n = DateTime.UtcNow; return LoadLock().ChangedBackUtc.Count(t => t.Year == n.Year && t.Month == n.Month); }

        /// <summary>Default browser check: an "App Paths" registration pointing at an existing file.</summary>
        private static bool DefaultBrowserInstalled(string b)
        {
            // Any key other than the first three maps to the last executable name.
            string exe = b == "Chrome" ? "chrome.exe" : b == "Edge" ? "msedge.exe" : b == "Firefox" ? "firefox.exe" : "brave.exe";
            // Machine-wide registrations are checked before per-user ones, and either is enough.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                // Reads the default value of the App Paths key in the 64-bit view, strips
                // surrounding quotes and requires that file to exist, so a registration whose file
                // is gone doesn't count. An error opening a hive is swallowed and that hive is
                // skipped.
                try { using (var b64 = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                      using (var k = b64.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
                          if (k?.GetValue(null) is string p && !string.IsNullOrEmpty(p) && File.Exists(p.Trim('"'))) return true; }
                catch (Exception) { }
            }
            // False when neither hive has a registration pointing at an existing file.
            return false;
        }

        /// <summary>Rescue Center (for the per-change snapshots). Null = no per-change snapshot.</summary>
        public RescueCenter Rescue { get; set; }
        /// <summary>Where the lock is remembered between launches.</summary>
        public string LockFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "antitracking-lock.json");
    }
}
