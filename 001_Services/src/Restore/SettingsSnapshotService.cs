/*
 * Captures browser home, new-tab, startup and search settings, browser shortcuts, the hosts file,
 * per-user proxy values and DNS servers into a Snapshot, and keeps these snapshots in one JSON
 * file capped at the five newest. Take runs Capture and appends the result through Load and Save.
 * The restore methods read LastTrusted and write its values back, each inside a RescueCenter
 * transaction that backs up the current value first and commits in a finally block. PlanBrowser
 * decides between a direct restore and a list of choices, and WhatPutsItBack links a hijacked
 * value to persistence items by host name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.Persistence;
using Services.Rescue;
using Services.Utils;

namespace Services.Restore {
    // The settings in every browser and the shortcuts to them, the hosts file, the proxy, and DNS, kept as dated snapshots. The newest five survive, and the last trusted one is what a hijacked setting is put back to.
    public class SettingsSnapshotService
    {
        /// <summary>
        /// The snapshot store is never cached: every Load reads this file fresh and every Save
        /// rewrites it whole.
        /// </summary>
        public string File { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "settings-snapshots.json");
        /// <summary>
        /// The registry, clock, readers and process check are settable, so each source can be
        /// swapped without changing Capture or the restore methods.
        /// </summary>
        public IRegistryAccess Registry { get; set; } = new RealRegistry();
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
        public Func<List<BrowserSettings>> ReadBrowsers { get; set; } = DefaultReadBrowsers;
        public Func<Dictionary<string, string>> ReadShortcuts { get; set; } = DefaultReadShortcuts;
        public string HostsPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
        /// <summary>
        /// Only interfaces that are up and not loopback are read, keyed by interface name; if
        /// ToDictionary throws on a repeated name, Capture catches it and leaves Dns unset.
        /// </summary>
        public Func<Dictionary<string, string[]>> ReadDns { get; set; } = () => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .ToDictionary(n => n.Name, n => n.GetIPProperties().DnsAddresses.Select(a => a.ToString()).ToArray());
        /// <summary>
        /// Gets an executable name and looks for processes by that name without its extension, so
        /// "firefox.exe" looks for "firefox".
        /// </summary>
        public Func<string, bool> BrowserRunning { get; set; } = exe => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0;

        /// <summary>
        /// All three proxy values live under this HKCU key, so proxy capture and restore only touch
        /// the current user's settings.
        /// </summary>
        private const string Inet = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        public List<Snapshot> Load()
        {
            // A missing file, unreadable or malformed JSON, or a file holding JSON null all give
            // an empty list, so callers never get null.
            try { return System.IO.File.Exists(File) ? JsonConvert.DeserializeObject<List<Snapshot>>(System.IO.File.ReadAllText(File)) ?? new List<Snapshot>() : new List<Snapshot>(); }
            catch (Exception) { return new List<Snapshot>(); }
        }
        /// <summary>
        /// Only the five newest by WhenUtc are kept. With five stored and a sixth added by Take,
        /// the oldest is dropped on write. A trusted snapshot followed by five newer ones is
        /// dropped the same way, after which LastTrusted returns null.
        /// </summary>
        private void Save(List<Snapshot> l) => Services.Admin.DataFiles.WriteAllText(File, JsonConvert.SerializeObject(l.OrderByDescending(s => s.WhenUtc).Take(5).ToList(), Formatting.Indented));

        // Five things from each browser, and where each shortcut points and what it was given. Every read is skipped when it fails.
        public Snapshot Capture(string origin, bool trusted)
        {
            var s = new Snapshot { WhenUtc = Now(), Origin = origin, Trusted = trusted };
            try { s.Browsers = ReadBrowsers(); } catch (Exception) { }
            try { s.Shortcuts = ReadShortcuts(); } catch (Exception) { }
            // A missing hosts file is stored as null, and RestoreHosts treats a null Hosts as
            // nothing to restore.
            try { s.Hosts = System.IO.File.Exists(HostsPath) ? System.IO.File.ReadAllText(HostsPath) : null; } catch (Exception) { }
            object v; RegistryValueKind k;
            // A value that isn't present leaves its field null, and RestoreProxy later turns that
            // into deleting the value.
            if (Registry.TryGet("HKCU", Inet, "ProxyEnable", out v, out k)) s.ProxyEnable = Convert.ToInt32(v);
            if (Registry.TryGet("HKCU", Inet, "ProxyServer", out v, out k)) s.ProxyServer = v as string;
            if (Registry.TryGet("HKCU", Inet, "AutoConfigURL", out v, out k)) s.AutoConfigUrl = v as string;
            try { s.Dns = ReadDns(); } catch (Exception) { }
            return s;
        }

        public Snapshot Take(string origin, bool trusted)
        {
            // With the restoresettings flag off, nothing is captured or written, and callers get
            // null instead of a snapshot.
            if (!FeatureFlags.IsOn("restoresettings"))
            {
                return null;
            }
            var s = Capture(origin, trusted);
            List<Snapshot> all;
            try { all = System.IO.File.Exists(File) ? JsonConvert.DeserializeObject<List<Snapshot>>(System.IO.File.ReadAllText(File)) ?? new List<Snapshot>() : new List<Snapshot>(); }
            catch (JsonException) { all = new List<Snapshot>(); }
            catch (Exception) { return s; }
            all.Add(s);
            Save(all);
            return s;
        }

        public Snapshot LastTrusted() => Load().Where(s => s.Trusted).OrderByDescending(s => s.WhenUtc).FirstOrDefault();
        private Snapshot LastAny() => Load().OrderByDescending(s => s.WhenUtc).FirstOrDefault();

        // Restore to the last trusted copy when there is one; otherwise a list of choices, including what the setting was before.
        public RestorePlan PlanBrowser(string browser, string setting, string current)
        {
            var p = new RestorePlan
            {
                Area = browser + " " + setting,
                Current = current,
                OpensBrowserSettings = browser != "Firefox",
                SettingsUrl = browser == "Firefox" ? null :
                    (browser == "Edge" ? "edge://settings/" : browser == "Brave" ? "brave://settings/" : "chrome://settings/")
                    + (setting == "search engine" ? "searchEngines" : "onStartup")
            };
            // Picks this setting's value from the snapshot's entry for this browser: "search
            // engine" gives SearchEngine, "homepage" gives Homepage, "new tab page" gives
            // NewTabPage, and any other setting gives the first startup page. A null snapshot or
            // no entry for the browser gives null.
            Func<Snapshot, string> read = snap =>
            {
                var b = snap?.Browsers.FirstOrDefault(x => x.Browser == browser);
                if (b == null)
                {
                    return null;
                }
                if (setting == "search engine")
                {
                    return b.SearchEngine;
                }
                return setting == "homepage" ? b.Homepage : setting == "new tab page" ? b.NewTabPage : b.StartupPages.FirstOrDefault();
            };
            var good = read(LastTrusted());
            // A direct restore happens only when the trusted value differs from the current one,
            // ignoring case; when they match, the user gets choices instead.
            if (good != null && !string.Equals(good, current, StringComparison.OrdinalIgnoreCase))
            {
                p.RestoreTo = good;
                return p;
            }
            if (setting == "search engine")
            {
                p.Choices.AddRange(SearchChoices.Keys);
            }
            else
            {
                p.Choices.AddRange(new[] { "Google", "Bing" });
            }
            // Because Save keeps only the five newest, this is the oldest untrusted snapshot among
            // those five.
            var prior = read(Load().Where(s => !s.Trusted).OrderBy(s => s.WhenUtc).FirstOrDefault());
            // This earlier value is left out when it equals the current value ignoring case, or
            // exactly matches a choice already offered.
            if (prior != null && !string.Equals(prior, current, StringComparison.OrdinalIgnoreCase) && !p.Choices.Contains(prior))
            {
                p.Choices.Add(prior + " (what it was before)");
            }
            // "Keep it" is always the last choice.
            p.Choices.Add("Keep it");
            return p;
        }

        // The hosts file, put back the way it was in the last trusted copy. Begins with a backup of the file as it is now.
        public bool RestoreHosts(RescueCenter rc)
        {
            // Only a trusted snapshot with stored hosts text can be restored; otherwise nothing is
            // touched and false is returned.
            var good = LastTrusted()?.Hosts;
            if (good == null)
            {
                return false;
            }
            // With no RescueCenter passed, tx is null and the file is overwritten with no backup.
            var tx = rc?.Begin("Settings restored", RescueTitle.Of("Engine.Rescue.HostsRestored"));
            // Commit sits in finally, so the transaction is committed even when the write throws
            // and the exception leaves this method.
            try
            {
                tx?.BackupFile(HostsPath);
                System.IO.File.WriteAllText(HostsPath, good);
                return true;
            }
            finally { tx?.Commit(); }
        }

        public bool RestoreProxy(RescueCenter rc)
        {
            var good = LastTrusted();
            if (good == null)
            {
                return false;
            }
            var tx = rc?.Begin("Settings restored", RescueTitle.Of("Engine.Rescue.ProxyRestored"));
            try
            {
                // All three values are backed up before any is changed, so the backup holds the
                // state from before the restore.
                string[] names = new[] { "ProxyEnable", "ProxyServer", "AutoConfigURL" };
                foreach (var n in names)
                {
                    tx?.BackupRegistryValue("HKCU", Inet, n);
                }
                // Each value is set when the snapshot had it and deleted when it didn't, so the
                // key ends up matching the snapshot. For example, a snapshot with ProxyEnable 0
                // and no ProxyServer sets ProxyEnable to 0 and deletes ProxyServer.
                if (good.ProxyEnable.HasValue)
                {
                    Registry.Set("HKCU", Inet, "ProxyEnable", good.ProxyEnable.Value, RegistryValueKind.DWord);
                }
                else
                {
                    Registry.Delete("HKCU", Inet, "ProxyEnable");
                }
                if (good.ProxyServer != null)
                {
                    Registry.Set("HKCU", Inet, "ProxyServer", good.ProxyServer, RegistryValueKind.String);
                }
                else
                {
                    Registry.Delete("HKCU", Inet, "ProxyServer");
                }
                if (good.AutoConfigUrl != null)
                {
                    Registry.Set("HKCU", Inet, "AutoConfigURL", good.AutoConfigUrl, RegistryValueKind.String);
                }
                else
                {
                    Registry.Delete("HKCU", Inet, "AutoConfigURL");
                }
                return true;
            }
            finally { tx?.Commit(); }
        }

        // Firefox writes prefs.js while it is running and puts back over what it wrote, so this edits prefs.js only while Firefox is shut.
        public bool RestoreFirefoxHomepage(string prefsJs, string homepage, RescueCenter rc)
        {
            // Returns false without touching anything when a Firefox process exists or the given
            // prefs.js is missing.
            if (BrowserRunning("firefox.exe") || !System.IO.File.Exists(prefsJs))
            {
                return false;
            }
            var tx = rc?.Begin("Settings restored", RescueTitle.Of("Engine.Rescue.FirefoxHomeRestored", homepage));
            try
            {
                tx?.BackupFile(prefsJs);
                string t = System.IO.File.ReadAllText(prefsJs);
                // Double quotes are stripped from the homepage so it can't close the quoted string
                // early: a"b becomes ab.
                string pref = "user_pref(\"browser.startup.homepage\", \"" + homepage.Replace("\"", "") + "\");";
                // Every existing homepage line is replaced from the pref name up to the end of its
                // line; when there is none, the pref is appended on a line of its own.
                t = Regex.IsMatch(t, @"user_pref\(""browser\.startup\.homepage"",") ? Regex.Replace(t, @"user_pref\(""browser\.startup\.homepage"",[^\n]*", m => pref) : t + "\n" + pref + "\n";
                System.IO.File.WriteAllText(prefsJs, t);
                return true;
            }
            finally { tx?.Commit(); }
        }

        // The persistence items whose command or location names the host of the hijacking value.
        public static List<PersistenceItem> WhatPutsItBack(string hijackValue, IEnumerable<PersistenceItem> items)
        {
            string core = Regex.Match(hijackValue ?? "", @"^(?:https?://)?([^/:?#]+)").Groups[1].Value.ToLowerInvariant();
            if (core.StartsWith("www.")) core = core.Substring(4);
            // A host under four characters returns no items; this includes the empty result from a
            // null or unmatched value.
            if (core.Length < 4) return new List<PersistenceItem>();
            return items.Where(i => (i.Command ?? "").ToLowerInvariant().Contains(core) || (i.Location ?? "").ToLowerInvariant().Contains(core)).ToList();
        }

        private static readonly Dictionary<string, string> SearchChoices = new Dictionary<string, string>
        {
            { "Google", "https://www.google.com/search?q={searchTerms}" },
            { "Bing", "https://www.bing.com/search?q={searchTerms}" }
        };

        /// <summary>
        /// Only the Default profile of each Chromium browser is read. A browser whose file is
        /// missing or fails to parse is left out, and the others are still read.
        /// </summary>
        private static List<BrowserSettings> DefaultReadBrowsers()
        {
            var r = new List<BrowserSettings>();
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var e in new[]
            {
                Tuple.Create("Chrome", @"Google\Chrome\User Data\Default\Preferences"),
                Tuple.Create("Edge", @"Microsoft\Edge\User Data\Default\Preferences"),
                Tuple.Create("Brave", @"BraveSoftware\Brave-Browser\User Data\Default\Preferences")
            })
            {
                try
                {
                    string prefs = Path.Combine(lad, e.Item2);
                    if (!System.IO.File.Exists(prefs))
                    {
                        continue;
                    }
                    var p = JObject.Parse(ReadShared(prefs));
                    var b = new BrowserSettings
                    {
                        Browser = e.Item1,
                        Homepage = (string)p.SelectToken("homepage"),
                        NewTabPage = (bool?)p.SelectToken("homepage_is_newtabpage") == true ? "New Tab" : null
                    };
                    // A missing or non-array startup_urls gives no startup pages instead of an
                    // error.
                    foreach (JToken u in p.SelectToken("session.startup_urls") as JArray ?? new JArray())
                    {
                        b.StartupPages.Add((string)u);
                    }
                    b.SearchEngine = (string)p.SelectToken("default_search_provider_data.template_url_data.short_name");
                    b.SearchUrl = (string)p.SelectToken("default_search_provider_data.template_url_data.url");
                    r.Add(b);
                }
                catch (Exception) { }
            }
            try
            {
                // Firefox is read only from the first profile folder that holds a prefs.js, and
                // its entry carries the homepage alone.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\Profiles");
                foreach (string d in Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0])
                {
                    string prefs = Path.Combine(d, "prefs.js");
                    if (System.IO.File.Exists(prefs))
                    {
                        // The lazy match stops at the first quote followed by ")". When there is
                        // no homepage line, Homepage stays null but the Firefox entry is still
                        // added.
                        var m = Regex.Match(ReadShared(prefs), @"user_pref\(""browser\.startup\.homepage"",\s*""(.*?)""\)");
                        r.Add(new BrowserSettings { Browser = "Firefox", Homepage = m.Success ? m.Groups[1].Value : null });
                        break;
                    }
                }
            }
            catch (Exception) { }
            return r;
        }

        private static Dictionary<string, string> DefaultReadShortcuts()
        {
            // Keys are shortcut paths compared ignoring case; each value is the reader's Item1 and
            // Item2 joined by "|".
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string dir in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar")
            }.Where(Directory.Exists))
            {
                foreach (string f in Directory.GetFiles(dir, "*.lnk"))
                {
                    try
                    {
                        var t = PersistenceScanner.ShortcutReader(f);
                        // A shortcut is kept only when its target file name contains one of these
                        // browser names anywhere, in any case; a shortcut that fails to read is
                        // skipped.
                        if (Regex.IsMatch(Path.GetFileName(t.Item1 ?? ""), "chrome|msedge|firefox|brave|opera", RegexOptions.IgnoreCase))
                        {
                            d[f] = t.Item1 + "|" + t.Item2;
                        }
                    }
                    catch (Exception) { }
                }
            }
            return d;
        }

        // Reads a file that the browser may still hold open.
        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite and Delete let the open succeed while another process still has
            // the file open for writing or deleting.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
