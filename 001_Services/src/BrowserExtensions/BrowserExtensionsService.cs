/*
 * Collects installed browser add-ons for every catalogued browser that supports them, reading
 * Chromium-style profile folders and Gecko extensions.json files straight from disk, plus registry
 * force-install policies. Each reader appends BrowserExtension records to one shared list, filling
 * in identity, version, install time, origin flags, enabled state and a localized permission
 * summary. GetAll then tags the new records with their browser id, rates every record with Rate
 * and sorts the list. Rate uses only the flags the readers set, so a new reader must fill
 * FromStore, ForcedByPolicy, InstalledByProgram, ChangesSearchOrHomepage and ChangesNewTab for
 * ratings to mean anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.Browsers;
using Services.TrustRating;
using Services.Definitions;
using Services.Utils;

namespace Services.BrowserExtensions
{
    /// <summary>Browser extensions and themes across the various browsers - read straight from disk,
    /// with the trust rating worked out from what the app knows about them.</summary>
    public static class BrowserExtensionsService
    {
        /// <summary>Extra add-on ids to flag as adware or otherwise unwanted, on top of the definition lists.</summary>
        public static readonly HashSet<string> KnownAdwareIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Well-known add-ons by id, mapped to who makes them.</summary>
        public static readonly Dictionary<string, string> KnownPublisherIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ghbmnnjooekpmoecnnnilnnbdlolhkhi", "Google (Docs Offline)" },
            { "efaidnbmnnnibpcajpcglclefindmkaj", "Adobe (Acrobat)" },
            { "nmmhkkegccagdldgiimedpiccmgmieda", "Google (Payments)" },
            { "pjkljhegncpnkpknbcohdijeoejaedia", "Google (Gmail)" },
            { "aapocclcgogkmnckokdopfmhonfmgoek", "Google (Slides)" },
            { "felcaaldnbdncclmgdcncolpebgiejap", "Google (Sheets)" },
            { "aohghmighlieiainnegkcijnfilokake", "Google (Docs)" },
        };

        static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>Flag a loaded add-on by known adware/unwanted-software ids - the same list that's shown in the UI.</summary>
        public static bool IsKnownAdware(string id)
        {
            // A null or empty id is never flagged, and the id is trimmed before the lookup in the
            // list built from KnownAdwareIds.
            return !string.IsNullOrEmpty(id) && DefinitionLists.AdwareExtensionIds(KnownAdwareIds).Contains(id.Trim());
        }

        public static List<BrowserExtension> GetAll()
        {
            return GetAll(null);
        }

        /// <summary>As GetAll, but reading the browsers' data under the given roots. Null keeps the current user's.</summary>
        public static List<BrowserExtension> GetAll(Browsers.BrowserCatalog.Roots roots)
        {
            var all = new List<BrowserExtension>();
            // Only catalog entries with Extensions set are read, and each browser is wrapped in
            // its own try so a failure in one browser drops its add-ons without stopping the
            // others.
            foreach (var b in BrowserCatalog.All.Where(x => x.Extensions))
            {
                try
                {
                    // The count before this browser is read marks where its records start, so the
                    // loop after reading gives BrowserId only to records added for this browser.
                    int before = all.Count;
                    if (b.Engine == BrowserEngine.Gecko) Firefox(all, b, roots);
                    else if (b.OperaLayout)
                    {
                        // Opera's data directory is itself a profile, so it's read as one.
                        var operaForced = PolicyForcelist(@"SOFTWARE\Policies\Opera Software\Opera");
                        foreach (var userData in BrowserCatalog.DataDirs(b, roots))
                        {
                            // The data directory's own folder name becomes the Profile label for
                            // add-ons kept at the top level.
                            ChromiumProfile(all, b.Name, Path.GetFileName(userData), userData, operaForced);

                            // Any further profiles inside it are read too.
                            foreach (var profile in CacheLocations.ChromiumProfiles(userData))
                                ChromiumProfile(all, b.Name, Path.GetFileName(profile), profile, operaForced);
                        }
                    }
                    else
                    {
                        // A null PolicyKey is replaced by a fixed key path, so PolicyForcelist
                        // always receives a string.
                        var forced = PolicyForcelist(b.PolicyKey ?? @"SOFTWARE\Policies\Google\Chrome\-none-");
                        foreach (var userData in BrowserCatalog.DataDirs(b, roots))
                            foreach (var profile in CacheLocations.ChromiumProfiles(userData))
                                ChromiumProfile(all, b.Name, Path.GetFileName(profile), profile, forced);
                    }

                    for (int i = before; i < all.Count; i++) all[i].BrowserId = b.Id;
                }
                catch (Exception) { }
            }
            // Rating waits until every browser has been read, and the result is ordered by the
            // trust level's sort key, then browser name, then add-on name.
            foreach (var e in all) e.Trust = Rate(e);
            return all.OrderBy(e => TrustRatingService.SortKey(e.Trust.Level))
                      .ThenBy(e => e.Browser).ThenBy(e => e.Name).ToList();
        }

        // Every browser is rated the same way. A well-known publisher's item is trusted unless something
        // about it is suspicious; what's left is rated on what it changes and where it came from.
        public static TrustResult Rate(BrowserExtension e)
        {
            var h = new List<string>();
            // The null id is swapped for an empty string because Dictionary.TryGetValue throws on
            // a null key.
            bool knownPublisher = KnownPublisherIds.TryGetValue(e.Id ?? "", out string publisher);
            // A known publisher is exempt from the policy and other-program hints only; search,
            // new tab and adware hints still apply to it.
            if (e.ForcedByPolicy && !knownPublisher) h.Add("force-installed by a policy");
            if (e.InstalledByProgram && !knownPublisher) h.Add("installed by another program");
            if (e.ChangesSearchOrHomepage) h.Add("changes your search engine or homepage");
            if (e.ChangesNewTab) h.Add("replaces your new tab page");
            if (IsKnownAdware(e.Id)) h.Add("known adware");
            // Any hint makes the item Suspicious and the reasons are joined in order: an unknown
            // item that is force-installed and replaces the new tab gets "force-installed by a
            // policy, replaces your new tab page".
            if (h.Count > 0) return new TrustResult { Level = TrustLevel.Suspicious, Publisher = e.FromStore ? "Store" : "Not from the store", Reason = string.Join(", ", h) };
            if (knownPublisher) return new TrustResult { Level = TrustLevel.Safe, Publisher = publisher };
            if (e.FromStore) return new TrustResult { Level = TrustLevel.Safe, Publisher = "Store" };
            // Reached only with no hints, no known publisher and FromStore false.
            return new TrustResult { Level = TrustLevel.Unknown, Publisher = "Not from the store", Reason = "installed from outside the browser's store" };
        }

        /// <summary>Force-installed extension IDs from the policy's ExtensionInstallForcelist, across HKLM & HKCU.</summary>
        static HashSet<string> PolicyForcelist(string policyKey)
        {
            var forced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both hives are read into one set, so an id listed in either counts, and a failure in
            // one hive still keeps what the other gave.
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            try
            {
                using (var key = root.OpenSubKey(policyKey + @"\ExtensionInstallForcelist"))
                {
                    if (key == null) continue;
                    foreach (var name in key.GetValueNames())
                    {
                        var entry = key.GetValue(name) as string;
                        if (string.IsNullOrEmpty(entry)) continue;
                        // Each value is an id, sometimes followed by ";" and an update URL, so
                        // only the text before the first ";" is kept: "id;url" adds "id".
                        forced.Add((entry.Split(';')[0] ?? "").Trim());       // "<id>" sometimes ";<update url>"
                    }
                }
            }
            catch (Exception) { }
            return forced;
        }

        static void Chromium(List<BrowserExtension> all, string browser, string userData, string policyKey)
        {
            // With no user data folder, no policy is read and nothing is added.
            if (!Directory.Exists(userData)) return;
            var forced = PolicyForcelist(policyKey);
            foreach (string profile in Directory.GetDirectories(userData))
            {
                string name = Path.GetFileName(profile);
                // Only folders named "Default" or starting with "Profile " are treated as profiles
                // here, compared case-sensitively.
                if (name != "Default" && !name.StartsWith("Profile ", StringComparison.Ordinal)) continue;
                ChromiumProfile(all, browser, name, profile, forced);
            }
        }

        /// <summary>
        /// Reads a Chromium profile's installed extensions: each one lives in a directory named by its ID,
        /// with one subfolder per installed version. The highest version folder is read; an ID folder
        /// without versions or without a manifest is skipped. The profile's Preferences and Secure Preferences
        /// supply each extension's state: whether it's enabled, when it was installed, and where it came from.
        /// </summary>
        static void ChromiumProfile(List<BrowserExtension> all, string browser, string profile, string profileDir, HashSet<string> forced)
        {
            string extRoot = Path.Combine(profileDir, "Extensions");
            if (!Directory.Exists(extRoot)) return;

            // Both preference files may hold extension state; where both have an entry, Secure Preferences wins.
            // The browser may have them open, so they're read with shared access.
            var settings = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            // Preferences is read first and Secure Preferences second, so a later entry replaces
            // the whole earlier object for that id rather than merging fields.
            foreach (string pref in new[] { "Preferences", "Secure Preferences" })
            try
            {
                string prefFile = Path.Combine(profileDir, pref);
                if (!File.Exists(prefFile)) continue;
                // Extension state is keyed by extension id under extensions.settings; a file
                // without that object adds nothing, and a file that fails to parse is skipped.
                JObject extSettings = JObject.Parse(ReadShared(prefFile)).SelectToken("extensions.settings") as JObject;
                if (extSettings == null) continue;
                foreach (var prop in extSettings.Properties())
                    if (prop.Value is JObject o) settings[prop.Name] = o;
            }
            catch (Exception) { }

            // The try is the loop body, so one unreadable or malformed extension is skipped and
            // the rest are still read.
            foreach (string extId in Directory.GetDirectories(extRoot))
            try
            {
                string id = Path.GetFileName(extId);
                // The version folder is picked by comparing folder names as numeric versions and
                // taking the highest, with full paths as strings breaking ties.
                string versionDir = Directory.GetDirectories(extId).OrderByDescending(d => FolderVersion(d)).ThenByDescending(d => d).FirstOrDefault();
                if (versionDir == null) continue;                                         // an empty ID folder - nothing to read
                string manifestFile = Path.Combine(versionDir, "manifest.json");
                if (!File.Exists(manifestFile)) continue;

                var manifest = JObject.Parse(ReadShared(manifestFile));
                settings.TryGetValue(id, out JObject state);
                // An extension with no settings entry, or one without "location", is treated as
                // location 1.
                int location = (int?)state?["location"] ?? 1;
                // Items with these locations are left out of the results entirely.
                if (location == 5 || location == 10) continue;      // component extension, built into the browser

                var ext = new BrowserExtension { Browser = browser, Profile = profile, Id = id, FolderPath = extId, Version = (string)manifest["version"] };
                ext.Name = Localize((string)manifest["name"], versionDir, (string)manifest["default_locale"]) ?? id;
                // An explicit from_webstore value wins; without it, an item counts as from the
                // store only when it has an install_time and location is 1, so an item with no
                // settings entry is never from the store here.
                ext.FromStore = (bool?)state?["from_webstore"] ?? (state?["install_time"] != null && location == 1);
                // Listed in the registry force-install list, or at location 7 or 9, counts as
                // policy-installed.
                ext.ForcedByPolicy = forced.Contains(id) || location == 7 || location == 9;
                ext.InstalledByProgram = location == 2 || location == 3 || location == 6;
                ext.Enabled = ChromiumEnabled(state);
                // install_time is parsed by ChromeTime; when it is missing or unusable, the ID
                // folder's creation time is used instead.
                ext.Installed = ChromeTime((string)state?["install_time"]) ?? Directory.GetCreationTime(extId);

                // For Opera browsers, an item at location 1 whose manifest updates from Opera's
                // own extension update host is also counted as from the store, overriding the
                // value set above.
                if (browser == "Opera" || browser == "Opera GX")
                    if (location == 1 && ((string)manifest["update_url"] ?? "").StartsWith("https://extension-updates.opera.com/", StringComparison.OrdinalIgnoreCase)) ext.FromStore = true;

                var over = manifest["chrome_settings_overrides"] as JObject;
                // Any one of search_provider, homepage or startup_pages in
                // chrome_settings_overrides sets the flag.
                ext.ChangesSearchOrHomepage = over != null && (over["search_provider"] != null || over["homepage"] != null || over["startup_pages"] != null);
                ext.ChangesNewTab = manifest.SelectToken("chrome_url_overrides.newtab") != null;
                // Manifest permissions, host_permissions and every content script's "matches"
                // patterns all feed the summary; missing arrays arrive as null and are handled
                // there.
                ext.Permissions = SummarizePermissions(
                    (manifest["permissions"] as JArray)?.Select(t => t.ToString()),
                    (manifest["host_permissions"] as JArray)?.Select(t => t.ToString()),
                    (manifest["content_scripts"] as JArray)?.SelectMany(cs => (cs["matches"] as JArray)?.Select(t => t.ToString()) ?? Enumerable.Empty<string>()),
                    ext.ChangesSearchOrHomepage, ext.ChangesNewTab);

                // The record is added only after every field was read, so a failure partway leaves
                // no partial entry.
                all.Add(ext);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Whether an extension is switched on: an integer "state" other than 1 means off, and so does
        /// a non-empty "disable_reasons" list or a non-zero "disable_reasons" number.
        /// </summary>
        public static bool ChromiumEnabled(JObject settings)
        {
            // Without a settings entry there is nothing that marks the item disabled.
            if (settings == null) return true;                       // no settings entry means enabled
            var state = settings["state"];
            // A non-integer "state" is ignored; an integer state of 0 returns false and 1 moves on
            // to the reasons check.
            if (state != null && state.Type == JTokenType.Integer && (int)state != 1) return false;
            var reasons = settings["disable_reasons"];
            if (reasons == null || reasons.Type == JTokenType.Null) return true;
            if (reasons.Type == JTokenType.Array) return !reasons.HasValues;
            // A reasons number of 0 means enabled and 4 means disabled; a value of any other type,
            // such as a string, is treated as enabled.
            return reasons.Type != JTokenType.Integer || (long)reasons == 0;
        }

        private static Version FolderVersion(string dir)
        {
            string name = Path.GetFileName(dir) ?? "";
            int cut = name.IndexOf('_');
            return Version.TryParse(cut >= 0 ? name.Substring(0, cut) : name, out Version v) ? v : new Version(0, 0);
        }

        static string ReadShared(string file)
        {
            // StreamReader detects a byte order mark and otherwise decodes as UTF-8.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs)) return reader.ReadToEnd();
        }

        /// <summary>Resolve a manifest's __MSG_name__ placeholder against the extension's own messages file -
        /// trying the English copies first, then the extension's default_locale.</summary>
        static string Localize(string value, string versionDir, string defaultLocale)
        {
            // Any value that is not a whole __MSG_..__ placeholder is returned unchanged,
            // including null or empty.
            if (string.IsNullOrEmpty(value) || !value.StartsWith("__MSG_") || !value.EndsWith("__")) return value;
            // Six characters of prefix and two of suffix are cut away: "__MSG_appName__" has
            // length 15, so Substring(6, 7) gives "appName".
            string key = value.Substring(6, value.Length - 8);
            // Locales are tried in this order and a missing default_locale is dropped; the first
            // messages file with a non-empty message for the key wins.
            foreach (string locale in new[] { "en", "en_US", "en_GB", defaultLocale }.Where(l => !string.IsNullOrEmpty(l)))
            try
            {
                string file = Path.Combine(versionDir, "_locales", locale, "messages.json");
                if (!File.Exists(file)) continue;
                var messages = JObject.Parse(ReadShared(file));
                // The key is matched case-insensitively against the file's top-level names and the
                // text is read from that entry's "message" field.
                string message = (string)messages.Properties().FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase))?.Value?["message"];
                if (!string.IsNullOrEmpty(message)) return message;
            }
            catch (Exception) { }
            // Null tells ChromiumProfile to fall back to the extension id as its name.
            return null;
        }

        /// <summary>Chrome/Edge/Opera store timestamps as "microseconds since 1601-01-01" (WebKit epoch), as a string.</summary>
        static DateTime? ChromeTime(string value)
        {
            // Missing, non-numeric, zero or negative values give null, which sends the caller to
            // its fallback time.
            if (string.IsNullOrEmpty(value) || !long.TryParse(value, out long us) || us <= 0) return null;
            // One microsecond is ten 100-nanosecond file-time ticks, and FromFileTimeUtc counts
            // from the same 1601 epoch, so multiplying by 10 converts directly.
            try { return DateTime.FromFileTimeUtc(us * 10).ToLocalTime(); }
            catch (Exception) { return null; }
        }

        static void Firefox(List<BrowserExtension> all, BrowserDef b, BrowserCatalog.Roots roots)
        {
            // Only HKLM is read here, and each subkey name under ExtensionSettings is taken as a
            // policy-listed add-on id.
            var forced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (b.PolicyKey != null)
                using (var key = Registry.LocalMachine.OpenSubKey(b.PolicyKey + @"\ExtensionSettings"))
                    if (key != null) foreach (var n in key.GetSubKeyNames()) forced.Add(n);
            }
            catch (Exception) { }

            // Every profile, not just the default one.
            foreach (var home in BrowserCatalog.GeckoProfiles(b, roots))
            try
            {
                // Each profile is read on its own, so a missing or malformed extensions.json skips
                // only that profile.
                string file = Path.Combine(home, "extensions.json");
                if (!File.Exists(file)) continue;
                var addons = JObject.Parse(ReadShared(file))["addons"] as JArray;
                if (addons == null) continue;
                foreach (JObject a in addons)
                {
                    // Any other type, including a missing one, is skipped.
                    if ((string)a["type"] != "extension") continue;     // extensions only
                    string location = (string)a["location"] ?? "";
                    // Items installed with the application itself are left out.
                    if (location.StartsWith("app-builtin") || location == "app-system-defaults" || location == "app-system-addons") continue;   // ships with the app
                    if ((bool?)a["isSystem"] == true || (bool?)a["isBuiltin"] == true) continue;   // part of the browser itself

                    var ext = new BrowserExtension { Browser = b.Name, Profile = Path.GetFileName(home), Id = (string)a["id"] };
                    ext.Name = (string)a.SelectToken("defaultLocale.name") ?? (string)a["id"];
                    ext.Version = (string)a["version"];
                    long? ms = (long?)a["installDate"];
                    // installDate is milliseconds since the Unix epoch, shown in local time;
                    // without it Installed stays null.
                    ext.Installed = ms.HasValue ? (DateTime?)DateTimeOffset.FromUnixTimeMilliseconds(ms.Value).LocalDateTime : null;
                    // From the store needs a signedState of at least 2, a profile install and no
                    // foreign install; a missing signedState compares as false.
                    ext.FromStore = (int?)a["signedState"] >= 2 && location == "app-profile" && (bool?)a["foreignInstall"] != true;
                    // Items installed from the system-wide share location count as
                    // policy-installed as well as those named in the policy key.
                    ext.ForcedByPolicy = forced.Contains((string)a["id"] ?? "") || location == "app-system-share";
                    ext.InstalledByProgram = (bool?)a["foreignInstall"] == true;
                    // A missing "active" value is treated as enabled.
                    ext.Enabled = (bool?)a["active"] ?? true;
                    ext.FolderPath = (string)a["path"];
                    var permsHosts = a.SelectToken("userPermissions.permissions") as JArray;
                    var origins = a.SelectToken("userPermissions.origins") as JArray;
                    // Only the user-granted permissions and origins are summarised; with no
                    // content script patterns and both override flags false, the search, homepage
                    // and new tab hints are never set for these items.
                    ext.Permissions = SummarizePermissions(permsHosts?.Select(t => t.ToString()), origins?.Select(t => t.ToString()), Enumerable.Empty<string>(), false, false);
                    all.Add(ext);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Is this permissions line the "no special permissions" summary - in English or in the
        /// app's current language?</summary>
        public static bool IsNoSpecialPermissions(string line)
            => line == "No special permissions" || line == Localization.Loc.T("Engine.Ext.Perm.None");

        /// <summary>Plain-English list of what an extension or theme can do.</summary>
        public static List<string> SummarizePermissions(IEnumerable<string> permissions, IEnumerable<string> hosts, IEnumerable<string> contentMatches, bool changesSearch, bool changesNewTab)
        {
            // Permission names are compared case-insensitively and duplicates collapse.
            var perms = new HashSet<string>(permissions ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var urls = (hosts ?? Enumerable.Empty<string>()).Concat(contentMatches ?? Enumerable.Empty<string>())
                       .Concat(perms.Where(x => x.Contains("://") || x == "<all_urls>")).ToList();
            var s = new List<string>();
            if (urls.Any(x => x == "<all_urls>" || x.StartsWith("*://*/") || x.StartsWith("http://*/") || x.StartsWith("https://*/")))
                s.Add(Localization.Loc.T("Engine.Ext.Perm.AllSites"));
            else if (urls.Count > 0) s.Add(Localization.Loc.T("Engine.Ext.Perm.SomeSites"));
            if (perms.Contains("history") || perms.Contains("tabs") || perms.Contains("webNavigation")) s.Add(Localization.Loc.T("Engine.Ext.Perm.History"));
            if (perms.Contains("cookies")) s.Add(Localization.Loc.T("Engine.Ext.Perm.Cookies"));
            if (perms.Contains("webRequest") || perms.Contains("webRequestBlocking") || perms.Contains("declarativeNetRequest") || perms.Contains("proxy")) s.Add(Localization.Loc.T("Engine.Ext.Perm.Traffic"));
            if (perms.Contains("downloads")) s.Add(Localization.Loc.T("Engine.Ext.Perm.Downloads"));
            if (perms.Contains("management")) s.Add(Localization.Loc.T("Engine.Ext.Perm.Management"));
            if (perms.Contains("nativeMessaging")) s.Add(Localization.Loc.T("Engine.Ext.Perm.Native"));
            if (perms.Contains("clipboardRead")) s.Add(Localization.Loc.T("Engine.Ext.Perm.Clipboard"));
            if (changesSearch) s.Add(Localization.Loc.T("Engine.Ext.Perm.Search"));
            if (changesNewTab) s.Add(Localization.Loc.T("Engine.Ext.Perm.NewTab"));
            // The none line appears only when no other line was added, which is what
            // IsNoSpecialPermissions looks for.
            if (s.Count == 0) s.Add(Localization.Loc.T("Engine.Ext.Perm.None"));
            return s;
        }
    }
}
