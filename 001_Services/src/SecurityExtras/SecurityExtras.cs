/*
 * Gathers privacy facts about a Windows PC and offers a few actions on them. Extension manifests
 * are read into keyed snapshots and compared with the previous run's snapshot, which is saved as
 * JSON. Only wider reach, a new owner or a new update source is reported. Camera and microphone
 * consent entries are read from the per-user and per-machine capability store, kept when used
 * recently or in use now, rated, and can be set to Deny inside a rescue transaction. Detection
 * names are classified through ThreatClassifier. Browser password and cookie databases are counted
 * through SQLiteUtils, and the same profile folders drive opening the password page and deleting
 * cookies and sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.Rescue;
using Services.BrowserExtensions;
using Services.TrustRating;
using Services.Utils;

namespace Services.SecurityExtras
{
    /// <summary>
    /// Browser extensions. Reads every extension out of every browser; a "broad"
    /// permission is the ones that matter — read/change every page, or a native messenger.
    /// </summary>
    public class ExtensionChangeWatch
    {
        /// <summary>
        /// Diff two snapshots of what extensions can do now. We don't alert on any change at
        /// all — a normal extension updates often — only when the thing that newly appeared
        /// is a broad permission: reading every page, changing every page, or reaching
        /// outside the browser.
        /// </summary>
        public static ExtensionChange Compare(ExtensionSnapshot before, ExtensionSnapshot after)
        {
            // A missing snapshot on either side returns null, the same value used below for no
            // reportable change.
            if (before == null || after == null) return null;
            var c = new ExtensionChange { Before = before, After = after };
            c.NewBroadPermissions = after.Permissions
                .Where(IsBroad)
                .Except(before.Permissions.Where(IsBroad))
                .ToList();
            // Chrome records exactly what the user was shown at install time, so skip an
            // all_urls it consented to before our snapshot file existed. A genuine upgrade
            // adds hosts to the list rather than doing this, so this doesn't suppress what we
            // want to catch.
            if (c.NewBroadPermissions.Contains("*://*/*") && before.Permissions.Contains("<all_urls>"))
                c.NewBroadPermissions.Remove("*://*/*");
            // Who wrote or aimed it has to be able to change, not merely to exist.
            c.OwnerChanged = !string.IsNullOrEmpty(before.Owner)
                && !string.Equals(before.Owner, after.Owner, StringComparison.OrdinalIgnoreCase);
            // A null and an empty update URL compare equal, and case is ignored.
            c.UpdateUrlChanged = !string.Equals(before.UpdateUrl ?? "", after.UpdateUrl ?? "", StringComparison.OrdinalIgnoreCase);
            // The change object is returned only when at least one of the three signals fired;
            // otherwise null, which Check skips.
            return c.NewBroadPermissions.Count > 0 || c.OwnerChanged || c.UpdateUrlChanged ? c : null;
        }

        /// <summary>
        /// Loads the previous run's snapshots and diffs each current extension that was already
        /// known against its old self through Compare. It then overwrites the state file with the
        /// current list, so the next call diffs against this one and each change is reported once.
        /// </summary>
        public List<ExtensionChange> Check(IEnumerable<ExtensionSnapshot> current)
        {
            // When the flag is off the list is returned empty and the state file is not touched.
            var changes = new List<ExtensionChange>();
            // A user can switch this off; off reads nothing and writes nothing.
            if (!FeatureFlags.IsOn("extwatch")) return changes;
            Dictionary<string, ExtensionSnapshot> old;
            try
            {
                // A missing file starts empty. An unreadable or malformed file, a JSON null, or
                // two snapshots with the same Key (ToDictionary throws) all land in the catch and
                // also start empty, so that run reports nothing and only records a fresh baseline.
                old = File.Exists(StateFile)
                    ? JsonConvert.DeserializeObject<List<ExtensionSnapshot>>(File.ReadAllText(StateFile)).ToDictionary(x => x.Key)
                    : new Dictionary<string, ExtensionSnapshot>();
            }
            catch { old = new Dictionary<string, ExtensionSnapshot>(); }

            // Materialised once because the same list is both diffed and written back.
            var now = current.ToList();
            foreach (var n in now)
            {
                // Only current keys are looped, so an extension removed since the last run is not
                // reported either.
                if (!old.TryGetValue(n.Key, out var o)) continue;         // new extension, nothing to diff
                var c = Compare(o, n);
                if (c != null) changes.Add(c);
            }
            // Creates the folder on first run; the write replaces the whole file even when no
            // change was found.
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
            File.WriteAllText(StateFile, JsonConvert.SerializeObject(now));
            return changes;
        }

        /// <summary>Where the previous snapshot lives — ProgramData, one per machine.</summary>
        public string StateFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SpyZooka", "extensions-snapshot.json");

        /// <summary>Snapshot of every installed extension, across Chrome, Edge, Brave and Firefox.</summary>
        public static List<ExtensionSnapshot> ReadInstalled()
        {
            // Each extension gets the key Browser|Profile|Id, which Check matches across runs, so
            // the same extension in two profiles is tracked separately.
            var result = new List<ExtensionSnapshot>();
            foreach (var ext in BrowserExtensionsService.GetAll())
            {
                try
                {
                    // An extension with no folder, or with no manifest.json in it, is skipped; any
                    // read or parse exception drops only that extension through the empty catch.
                    var manifest = string.IsNullOrEmpty(ext.FolderPath) ? null : Path.Combine(ext.FolderPath, "manifest.json");
                    if (manifest == null || !File.Exists(manifest)) continue;
                    // No owner is passed, so Owner falls back to the manifest's author field.
                    result.Add(FromManifest(ext.Browser + "|" + ext.Profile + "|" + ext.Id, File.ReadAllText(manifest)));
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Names IsBroad accepts verbatim; other host patterns are caught by the regex in IsBroad.
        /// </summary>
        private static readonly string[] Broad = { "<all_urls>", "*://*/*", "http://*/*", "https://*/*", "webRequest", "webRequestBlocking", "nativeMessaging", "management", "debugger", "proxy", "cookies" };

        /// <summary>A pattern that covers every site — read the page, change the page, or watch every request.</summary>
        public static bool IsBroad(string p)
        {
            return Broad.Contains(p) || Regex.IsMatch(p ?? "", @"^\*://\*/|^https?://\*/");
        }

        /// <summary>What an extension is allowed to do. Manifest v2 and v3 keep these in different places.</summary>
        public static ExtensionSnapshot FromManifest(string key, string manifestJson, string owner = null)
        {
            // Invalid JSON throws here; ReadInstalled catches that per extension.
            var m = JObject.Parse(manifestJson);
            var perms = new List<string>();
            // Missing arrays read as empty and non-string entries are skipped, so v2 and v3
            // manifests fill the same flat list.
            foreach (var k in new[] { "permissions", "host_permissions", "optional_permissions" })
                foreach (var p in m[k] as JArray ?? new JArray())
                    if (p.Type == JTokenType.String) perms.Add((string)p);
            // `matches` is where the sites an extension may touch are declared, so it has to
            // be part of what the comparison — and every poll — reads, not only of the diff.
            foreach (var cs in m["content_scripts"] as JArray ?? new JArray())
                foreach (var match in cs["matches"] as JArray ?? new JArray())
                    perms.Add((string)match);
            // Distinct removes entries declared in more than one place; name, version and
            // update_url stay null when absent.
            return new ExtensionSnapshot
            {
                Key = key,
                Name = (string)m["name"],
                Version = (string)m["version"],
                Permissions = perms.Distinct().ToList(),
                UpdateUrl = (string)m["update_url"],
                Owner = owner ?? (string)m["author"],
            };
        }
    }

    /// <summary>
    /// Camera and microphone. Windows remembers, per app, whether each may be used (privacy settings > camera/microphone)
    /// and since Windows 10 it keeps when it was last used. So: what is allowed that you have not used in a month, and
    /// what is using the microphone right now.
    /// </summary>
    public class DeviceUse
    {
        /// <summary>
        /// Set by CameraMic.Read from its device table.
        /// </summary>
        public string Device { get; set; }  // "Camera" / "Microphone"
        public string App { get; set; }
        /// <summary>
        /// True for packaged app names, false for NonPackaged entries, whose App holds a decoded
        /// file path.
        /// </summary>
        public bool Packaged { get; set; }
        /// <summary>
        /// UTC times converted from the registry's FILETIME values; null when the value is absent
        /// or zero.
        /// </summary>
        public DateTime? LastStart { get; set; }
        public DateTime? LastStop { get; set; }
        /// <summary>
        /// A start with no stop means the device is held now; CameraMic.Add leaves LastStop null
        /// while the stored stop value is zero.
        /// </summary>
        public bool InUse => LastStart.HasValue && !LastStop.HasValue;
        /// <summary>Still allowed, but the app it points at has been deleted.</summary>
        public bool NoLongerInstalled { get; set; }
        /// <summary>
        /// The registry's Value string, "Allow" when missing or not a string; Block sets it to
        /// "Deny".
        /// </summary>
        public string Consent { get; set; }
        /// <summary>
        /// Safe for packaged apps, otherwise the rating of the decoded path.
        /// </summary>
        public TrustLevel Trust { get; set; }
        /// <summary>
        /// Key and Root are the registry path and hive name ("HKCU" or "HKLM") of this entry, and
        /// Block writes back to exactly that place.
        /// </summary>
        public string Key { get; set; }
        public string Root { get; set; }
    }

    /// <summary>
    /// Reads consent entries through the Registry property and rates them through the Trust
    /// property; Read produces the DeviceUse list that UnknownInUse filters and Block acts on.
    /// </summary>
    public class CameraMic
    {
        /// <summary>
        /// Path relative to either hive; the device subkey name ("webcam" or "microphone") is
        /// appended to it.
        /// </summary>
        private const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

        /// <summary>
        /// The whole thing is a Windows 10/11 feature — older Windows has neither the CapabilityAccessManager store
        /// nor the in-use timestamps, so there is nothing to read there and we should say so rather than show an empty list.
        /// </summary>
        public static bool Supported => Environment.OSVersion.Version.Major >= 10
            || HasWebcamStore();

        private static bool HasWebcamStore()
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Store + "webcam"))
                return k != null;
        }

        /// <summary>
        /// Non-packaged apps are recorded with '#' in place of '\': the path
        /// C:\a\b becomes #?#C:#a#b.
        /// </summary>
        public static string DecodeNonPackaged(string name)
        {
            // Each '#' becomes a backslash; a null name gives an empty string.
            return (name ?? "").Replace('#', '\\');
        }

        private static DateTime? Ft(object v)
        {
            // Treats the value as a Windows FILETIME (100-nanosecond ticks since 1601 UTC); zero,
            // negative, null or non-numeric input gives null instead of an exception.
            try { var f = Convert.ToInt64(v); return f > 0 ? DateTime.FromFileTimeUtc(f) : (DateTime?)null; }
            catch { return null; }
        }

        /// <summary>
        /// The optional callback lists subkey names for a hive name and a path, so Read can run
        /// without the real registry; the default opens the live key and returns an empty array
        /// when the key does not exist.
        /// </summary>
        public List<DeviceUse> Read(Func<string, string, IEnumerable<string>> subKeys = null)
        {
            subKeys = subKeys ?? ((root, key) =>
            {
                using (var k = (root == "HKLM" ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser).OpenSubKey(key))
                    return k?.GetSubKeyNames() ?? new string[0];
            });

            var found = new List<DeviceUse>();
            // Four passes (camera and microphone, each in HKCU then HKLM), so one app can appear
            // once per device and hive.
            foreach (var dev in new[] { Tuple.Create("Camera", "webcam"), Tuple.Create("Microphone", "microphone") })
                foreach (var root in new[] { "HKCU", "HKLM" })   // per user, then per machine
                {
                    var key = Store + dev.Item2;
                    // Packaged apps are the direct subkeys; the NonPackaged container is excluded
                    // here and walked separately below with decoded paths.
                    foreach (var app in subKeys(root, key).Where(n => n != "NonPackaged"))
                        Add(found, dev.Item1, root, key + @"\" + app, app, true);
                    foreach (var app in subKeys(root, key + @"\NonPackaged"))
                        Add(found, dev.Item1, root, key + @"\NonPackaged\" + app, DecodeNonPackaged(app), false);
                }

            // An app that never asked keeps its Value and no timestamps, which is most of the list, so it
            // would push every real entry off the end. Keep only what has run in the last month, and
            // anything running now.
            var cutoff = DateTime.UtcNow.AddDays(-30);
            // Entries without LastStart never reach this point because Add drops them, so the
            // cutoff compares real times. InUse keeps a device held since before the cutoff:
            // started 40 days ago and never stopped stays, started 40 days ago and stopped is
            // dropped. The newest start comes first.
            return found.Where(u => u.InUse || (u.LastStart ?? DateTime.MinValue) >= cutoff)
                        .OrderByDescending(u => u.LastStart).ToList();
        }

        /// <summary>
        /// Builds one entry from the key's three values and appends it only when the app has a
        /// recorded start.
        /// </summary>
        private void Add(List<DeviceUse> l, string device, string root, string key, string app, bool packaged)
        {
            // These reads go through the Registry property, not the system registry class, so a
            // substituted IRegistryAccess sees them all.
            Registry.TryGet(root, key, "LastUsedTimeStart", out var start, out _);
            Registry.TryGet(root, key, "LastUsedTimeStop", out var stop, out _);
            Registry.TryGet(root, key, "Value", out var value, out _);
            // LastStop example: start set and stop 0 gives null, so InUse is true; start and stop
            // both set give both times, so InUse is false.
            var u = new DeviceUse
            {
                Device = device, App = app, Packaged = packaged,
                LastStart = Ft(start),
                // Windows leaves LastUsedTimeStop at zero while the app still has the device.
                LastStop = start == null || Convert.ToInt64(stop ?? 0L) != 0 ? Ft(stop) : (DateTime?)null,
                Consent = value as string ?? "Allow",
                Key = key, Root = root,
            };
            // Unrequested entries are dropped before the rating, so Trust is called only for apps
            // that have used the device.
            if (u.LastStart == null) return;   // never asked — Gadget stays off this, it is privacy settings' business
            // A null rating result counts as Unknown, which UnknownInUse treats as actionable.
            u.Trust = packaged ? TrustLevel.Safe : (Trust.Invoke(app)?.Level ?? TrustLevel.Unknown);
            // Only non-packaged paths are checked on disk.
            if (!packaged && !File.Exists(app)) u.NoLongerInstalled = true;
            l.Add(u);
        }

        /// <summary>Stop it asking — the same thing the Camera/Microphone toggle in privacy settings does.</summary>
        public void Block(DeviceUse u, RescueCenter rc)
        {
            // The rescue title names the device and the app's file name; with no RescueCenter, tx
            // is null and the value is written without a backup.
            var tx = rc?.Begin(
                "Camera & Mic",
                string.Equals(u.Device, "Microphone", StringComparison.OrdinalIgnoreCase)
                    ? RescueTitle.Of("Engine.Rescue.BlockedMic", new object[] { Path.GetFileName(u.App) })
                    : RescueTitle.Of("Engine.Rescue.BlockedCamera", new object[] { Path.GetFileName(u.App) }));
            try
            {
                // The backup is taken before Set so the earlier consent can be restored; Commit
                // runs in finally, so the transaction is closed even if the write throws.
                tx?.BackupRegistryValue(u.Root, u.Key, "Value");
                Registry.Set(u.Root, u.Key, "Value", "Deny", Microsoft.Win32.RegistryValueKind.String);
            }
            finally { tx?.Commit(); }
        }

        /// <summary>The ones a report and the stop-the-threat action act on.</summary>
        public List<DeviceUse> UnknownInUse(List<DeviceUse> current)
            => current.Where(u => u.InUse && !u.NoLongerInstalled
                && (u.Trust == TrustLevel.Unknown || u.Trust == TrustLevel.Suspicious)).ToList();

        /// <summary>
        /// Both properties are settable, so callers can supply their own registry access and
        /// rating.
        /// </summary>
        public IRegistryAccess Registry { get; set; } = new RealRegistry();
        public Func<string, TrustResult> Trust { get; set; } = TrustRatingService.GetTrustRating;
    }

    /// <summary>
    /// Stalkerware is deliberately flagged as something else by antivirus programs so that the flag can be defended as
    /// an accident. We detect it under its own name, label it as what it is, and offer the same help the Coalition
    /// Against Stalkerware site offers.
    /// </summary>
    public static class Stalkerware
    {
        /// <summary>
        /// Now subsumed by Definitions/ThreatClassifier.cs — every name in it is a Monitoring pattern there too.
        /// </summary>
        public static IReadOnlyList<string> NamePatterns
            => Definitions.ThreatClassifier.MonitoringNamePatterns;

        /// <summary>True for anything the engine flagged under one of these names.</summary>
        public static bool IsMonitoring(string detectionName)
            => Definitions.ThreatClassifier.ClassifyName(detectionName) == Definitions.ThreatCategory.Monitoring;

        /// <summary>
        /// Each of these properties looks up its text on every read, so it follows the current
        /// language.
        /// </summary>
        public static string Title => Services.Localization.Loc.T("Engine.Stalkerware.Title");
        public static string Body => Services.Localization.Loc.T("Engine.Stalkerware.Body");
        public static string Safety => Services.Localization.Loc.T("Engine.Stalkerware.Safety");
        public static string PrivacyLine => Services.Localization.Loc.T("Engine.Stalkerware.PrivacyLine");

        /// <summary>Strip out of history anything this was shown.</summary>
        public static IEnumerable<T> ForHistory<T>(IEnumerable<T> items, Func<T, string> name)
            => items.Where(i => !IsMonitoring(name(i)));
    }

    /// <summary>
    /// Online accounts. A password manager fills in passwords and keeps them out of sight; a cookie is what a website
    /// uses to know you are logged in — someone who is on your machine with that cookie is you, and no password is
    /// involved. Chrome, Edge, Brave, Opera and Firefox all keep both, in files the browser holds open while it runs.
    /// </summary>
    public class BrowserAccounts
    {
        public string Browser;
        public int SavedPasswords;   // -1 when the file could not be read
        public int SignedInSites;    // -1 when the file could not be read
        public string ProfileFolder;
        /// <summary>
        /// Non-null whenever either count is the -1 marker, which pairs that marker with the
        /// close-the-browser message.
        /// </summary>
        public string Note => SavedPasswords < 0 || SignedInSites < 0
            ? $"Close {Browser} to see these numbers."
            : null;
        /// <summary>
        /// Read fills it with one domain per saved login, then replaces it with a sorted list
        /// without duplicates.
        /// </summary>
        public List<string> PasswordSites = new List<string>();
    }

    /// <summary>
    /// Finds each browser's profile data and launcher, counts saved logins and login-like cookies,
    /// and removes cookies and sessions on request; Read supplies the BrowserAccounts that
    /// SignOutEverywhere consumes.
    /// </summary>
    public class AccountProtection
    {
        // Where each browser's "open the password manager" page lives. A browser that is not
        // installed isn't shown at all, and the button on a found-account card stays in step
        // with which browsers actually are.
        public static System.Tuple<string, string> PasswordPageFor(string browser)
            => browser == "Chrome" ? System.Tuple.Create("chrome.exe", "chrome://password-manager/passwords")
             : browser == "Edge"   ? System.Tuple.Create("msedge.exe", "edge://wallet/passwords")
             : browser == "Brave"  ? System.Tuple.Create("brave.exe", "brave://settings/passwords")
             : browser == "Opera"  ? System.Tuple.Create("opera.exe", "opera://settings/passwords")
             : browser == "Firefox" ? System.Tuple.Create("firefox.exe", "about:logins")
             : null;

        public static bool IsInstalled(string browser)
        {
            // A browser counts as installed only when it has a password page entry and
            // FindBrowserExe finds an existing executable; any exception reads as not installed.
            var page = PasswordPageFor(browser);
            try { return page != null && FindBrowserExe(page.Item1) != null; } catch { return false; }
        }

        /// <summary>Put the page in front of the user — it is theirs to use, the antivirus doesn't write to it.</summary>
        public static bool OpenPasswordPage(string browser)
        {
            // Returns false for an unknown browser, a missing executable or a failed start, and
            // true once the process is launched.
            var page = PasswordPageFor(browser);
            if (page == null) return false;
            var exe = FindBrowserExe(page.Item1);
            if (exe == null) return false;   // nothing to open a page in
            try
            {
                // The executable is started directly with the page address as its argument; the
                // Process object is disposed at once, and the browser keeps running.
                var psi = new ProcessStartInfo(exe, page.Item2) { UseShellExecute = false };
                using (Process.Start(psi)) { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A public static field, so it can be replaced. It looks in HKCU then HKLM, each in the
        /// 64-bit then 32-bit view, and returns the first App Paths default value that names an
        /// existing file.
        /// </summary>
        public static Func<string, string> FindBrowserExe = (exe) =>
        {
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
                foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
                {
                    try
                    {
                        using (var b = Microsoft.Win32.RegistryKey.OpenBaseKey(hive == Microsoft.Win32.Registry.CurrentUser ? Microsoft.Win32.RegistryHive.CurrentUser : Microsoft.Win32.RegistryHive.LocalMachine, view))
                        using (var k = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
                        {
                            // Quotes are trimmed; an empty or stale path falls through to the next
                            // hive or view, and exceptions per key are swallowed.
                            var path = ((k?.GetValue(null) as string) ?? "").Trim('"');
                            if (path.Length > 0 && File.Exists(path)) return path;
                        }
                    }
                    catch { }
                }
            // Opera's Chromium "stable" is a per-user install with no App Paths entry of its own.
            if (string.Equals(exe, "opera.exe", StringComparison.OrdinalIgnoreCase))
            {
                var userPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Opera\opera.exe");
                if (File.Exists(userPath)) return userPath;
            }
            // Null means nothing was found, and callers treat that as not installed.
            return null;
        };

        /// <summary>
        /// Folders can be passed in to read another tree; each profile folder that exists yields
        /// one entry, the four other browsers first and then one per Firefox profile.
        /// </summary>
        public static List<BrowserAccounts> Read(string localAppData = null, string roamingAppData = null)
        {
            localAppData = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            roamingAppData = roamingAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var bad = new List<BrowserAccounts>();

            foreach (var b in new[] {
                Tuple.Create("Chrome", System.IO.Path.Combine(localAppData, @"Google\Chrome\User Data\Default")),
                Tuple.Create("Edge", System.IO.Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default")),
                Tuple.Create("Brave", System.IO.Path.Combine(localAppData, @"BraveSoftware\Brave-Browser\User Data\Default")),
                Tuple.Create("Opera", System.IO.Path.Combine(roamingAppData, @"Opera Software\Opera Stable"))})
            {
                // A browser whose folder is missing is left out rather than listed with zeros;
                // only the Default profile (Opera Stable for Opera) is read.
                if (!Directory.Exists(b.Item2)) continue;
                var a = new BrowserAccounts { Browser = b.Item1, ProfileFolder = b.Item2 };
                var login = Path.Combine(b.Item2, "Login Data");
                // QueryCopy hands the SQL and a per-row callback to SQLiteUtils.ReadInPlace and
                // returns its success flag. Rows marked never-save are excluded, and each
                // remaining row adds its domain when Domain can extract one.
                var pwOk = QueryCopy(login,
                    "SELECT origin_url FROM logins WHERE blacklisted_by_user = 0",
                    r => { var d = Domain(r.GetString(0)); if (d != null) a.PasswordSites.Add(d); });
                // The count is taken before duplicates are removed, so two logins on one site
                // count twice. A failed query on an existing file gives -1, no Login Data file
                // gives 0, and success gives the row count.
                a.SavedPasswords = pwOk || !File.Exists(login) ? a.PasswordSites.Count : -1;
                a.PasswordSites = a.PasswordSites.Distinct().OrderBy(x => x).ToList();

                // The newer layout keeps cookies under Network; the older top-level file is used
                // otherwise.
                var cookies = File.Exists(Path.Combine(b.Item2, @"Network\Cookies"))
                    ? Path.Combine(b.Item2, @"Network\Cookies") : Path.Combine(b.Item2, "Cookies");
                // LoginCookie matches names containing sess, auth, login, token or logged, or
                // equal to sid, ssid, hsid, user or uid, ignoring case (JSESSIONID matches through
                // sess). A failed query on an existing file marks -1; a missing file leaves the
                // default 0.
                if (!QueryCopy(cookies,
                        "SELECT COUNT(DISTINCT host_key) FROM cookies WHERE " + LoginCookie("name"),
                        r => a.SignedInSites = r.GetInt32(0))
                    && File.Exists(cookies)) a.SignedInSites = -1;

                bad.Add(a);
            }

            var root = Path.Combine(roamingAppData, @"Mozilla\Firefox\Profiles");
            // Every subfolder of Profiles is a candidate; only folders holding logins.json or
            // cookies.sqlite are listed.
            foreach (var p in Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0])
            {
                var logins = Path.Combine(p, "logins.json");
                if (!File.Exists(logins) && !File.Exists(Path.Combine(p, "cookies.sqlite"))) continue;
                var a = new BrowserAccounts { Browser = "Firefox", ProfileFolder = p };
                // A parse error stops at the failing entry but keeps the domains already added, so
                // saved passwords are never -1 for this browser.
                try
                {
                    if (File.Exists(logins))
                        foreach (var l in (JObject.Parse(File.ReadAllText(logins))["logins"] as JArray) ?? new JArray())
                        {
                            var d = Domain((string)l["hostname"]);
                            if (d != null) a.PasswordSites.Add(d);
                        }
                }
                catch { }
                // Counted before duplicates are removed, as above.
                a.SavedPasswords = a.PasswordSites.Count;
                a.PasswordSites = a.PasswordSites.Distinct().OrderBy(x => x).ToList();
                // A failed read of an existing file marks -1; a missing file leaves the default 0.
                if (!QueryCopy(Path.Combine(p, "cookies.sqlite"),
                    "SELECT COUNT(DISTINCT host) FROM moz_cookies WHERE " + LoginCookie("name"),
                    r => a.SignedInSites = r.GetInt32(0))
                    && File.Exists(Path.Combine(p, "cookies.sqlite"))) a.SignedInSites = -1;
                bad.Add(a);
            }

            return bad;
        }

        /// <summary>
        /// The domains every browser has a cookie for.
        /// </summary>
        public static List<string> CookieSites(string localAppData = null, string roamingAppData = null)
        {
            // Collects the hosts of every cookie, not only login-like ones, across the same
            // profiles as Read, into one set that ignores case.
            localAppData = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            roamingAppData = roamingAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = h =>
            {
                var x = (h ?? "").Trim().TrimStart('.');
                if (x.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) x = x.Substring(4);
                if (x.Contains(".")) hosts.Add(x.ToLowerInvariant());
            };
            // Unlike Read, there is no folder check here; a missing profile just gives a path to a
            // database that is not there, passed straight to QueryCopy.
            foreach (var p in new[] {
                Path.Combine(localAppData, @"Google\Chrome\User Data\Default"),
                Path.Combine(localAppData, @"Microsoft\Edge\User Data\Default"),
                Path.Combine(localAppData, @"BraveSoftware\Brave-Browser\User Data\Default"),
                Path.Combine(roamingAppData, @"Opera Software\Opera Stable") })
                QueryCopy(File.Exists(Path.Combine(p, @"Network\Cookies")) ? Path.Combine(p, @"Network\Cookies") : Path.Combine(p, "Cookies"),
                    "SELECT DISTINCT host_key FROM cookies", r => add(r.GetString(0)));
            var root = Path.Combine(roamingAppData, @"Mozilla\Firefox\Profiles");
            foreach (var p in Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0])
                QueryCopy(Path.Combine(p, "cookies.sqlite"), "SELECT DISTINCT host FROM moz_cookies", r => add(r.GetString(0)));
            return hosts.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // What a site sets when it believes you are signed in.
        private static string LoginCookie(string col) =>
            "(lower(" + col + ") LIKE '%sess%' OR lower(" + col + ") LIKE '%auth%' OR lower(" + col + ") LIKE '%login%' "
            + "OR lower(" + col + ") LIKE '%token%' OR lower(" + col + ") LIKE '%logged%' OR lower(" + col + ") IN ('sid','ssid','hsid','user','uid'))";

        private static string Domain(string url)
        {
            var m = System.Text.RegularExpressions.Regex.Match(url ?? "", @"^(?:[a-z-]+://)?(?:www\.)?([^/:]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A host with no dot, such as "localhost", returns null and callers skip it.
            return m.Success && m.Groups[1].Value.Contains(".") ? m.Groups[1].Value.ToLowerInvariant() : null;
        }

        // The browsers hold their database files open with SQLite's default exclusive lock while they
        // run, and blank out the -wal file, so the value can have to be read from the main file itself.
        // SQLiteUtils owns everything that needs to know that.
        private static bool QueryCopy(string db, string sql, Action<System.Data.SQLite.SQLiteDataReader> row)
            => SQLiteUtils.ReadInPlace(db, sql, row);

        /// <summary>
        /// Deletes the cookies and saved sessions of every browser that is not running.
        /// </summary>
        public List<string> SignOutEverywhere(IEnumerable<BrowserAccounts> browsers)
        {
            // Needs the ProfileFolder values Read filled in; returns one status line per browser.
            var stopped = new List<string>();
            foreach (var b in browsers)
            {
                // A running browser holds these files open, so it is skipped and reported instead.
                if (BrowserRunning(b.Browser)) { stopped.Add(b.Browser + ": close it first"); continue; }
                // Entries may be files or folders, and paths from both the newer and the older
                // layout are tried, whichever exists.
                var gone = b.Browser == "Firefox"
                    ? new[] { "cookies.sqlite", "cookies.sqlite-wal", "sessionstore.jsonlz4", "sessionstore-backups" }
                    : new[] { @"Network\Cookies", @"Network\Cookies-journal", "Cookies", "Cookies-journal", "Sessions", "Session Storage" };
                foreach (var f in gone)
                {
                    var p = Path.Combine(b.ProfileFolder, f);
                    try
                    {
                        // Folders are deleted with their contents; a failure on one entry is
                        // ignored and the rest are still tried.
                        if (File.Exists(p)) File.Delete(p);
                        else if (Directory.Exists(p)) Directory.Delete(p, true);
                    }
                    catch { }
                }
                // Reported as signed out once every entry was attempted, whether or not each
                // deletion succeeded.
                stopped.Add(b.Browser + ": signed out");
            }
            return stopped;
        }

        /// <summary>What the user has dealt with themselves.</summary>
        public static string ChecklistFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SpyZooka", "account-checklist.json");

        public static HashSet<string> LoadChecklist()
        {
            // A missing or unreadable file gives an empty set.
            try { return File.Exists(ChecklistFile) ? JsonConvert.DeserializeObject<HashSet<string>>(File.ReadAllText(ChecklistFile)) : new HashSet<string>(); }
            catch { return new HashSet<string>(); }
        }

        public static void SaveChecklist(HashSet<string> done)
        {
            // Writes the whole set and replaces the file, after creating the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(ChecklistFile));
            File.WriteAllText(ChecklistFile, JsonConvert.SerializeObject(done));
        }

        /// <summary>
        /// A FakeBrowser / password stealer — it copies this file somewhere, so it is the one thing Gadget mentions.
        /// Now subsumed by Definitions/ThreatClassifier.cs.
        /// </summary>
        public static bool IsPasswordStealer(string detectionName)
            => Definitions.ThreatClassifier.ClassifyName(detectionName) == Definitions.ThreatCategory.Stealer;

        /// <summary>
        /// Maps the browser label to its process name, and any other label is checked as "firefox";
        /// settable so a different check can be supplied.
        /// </summary>
        public Func<string, bool> BrowserRunning { get; set; }
            = b => Process.GetProcessesByName(b == "Chrome" ? "chrome" : b == "Edge" ? "msedge" : b == "Brave" ? "brave"
                   : b == "Opera" ? "opera" : "firefox").Length != 0;
    }
}
