/*
 * Finds and removes hijacked homepage, startup, new-tab and search settings in Gecko and Chromium
 * browser profiles. Scan walks every browser in Browsers, lists its profile folders with Profiles,
 * and reads each profile through ScanFirefox or ScanChromium. Both pass every candidate URL to the
 * replaceable IsHijacker check. Fix first refuses while the browser runs, then edits the files
 * through FixFirefox or FixChromium inside an optional rescue transaction that backs up each file
 * before it is written. It then rescans the profile to confirm the setting is gone and attaches a
 * sync warning if sync could restore it.
 */
using System.IO;
using System.Linq;
using System.Text;
using Services.Localization;
using Services.QuickCheck;
using Services.Rescue;
using Services.Utils;

namespace Services.Browsers
{
    public class BrowserHijackService
    {
        /// <summary>
        /// Every detection and removal decision goes through this one predicate, so replacing it
        /// changes both what Scan reports and what Fix deletes.
        /// </summary>
        public System.Func<string, bool> IsHijacker { get; set; } = Services.QuickCheck.QuickCheckService.IsHijacker;

        /// <summary>
        /// Gecko profiles and roaming Chromium browsers are looked up under AppData and the rest
        /// under LocalAppData (see Profiles).
        /// </summary>
        public string AppData { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        public string LocalAppData { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

        // the browsers the hijack pass inspects.
        public System.Collections.Generic.IEnumerable<BrowserDef> Browsers { get; set; } = Services.Browsers.BrowserCatalog.All.Where(b => b.Engine == BrowserEngine.Gecko || b.Engine == BrowserEngine.Chromium);

        // whether any of these processes is up. A running browser keeps its settings in memory and
        // writes them back on exit, so editing its files would have no lasting effect.
        public System.Func<string[], bool> IsRunning { get; set; } = names => names.Any(n =>
        {
            // A failed process lookup counts as not running, so one bad name can't block Fix on
            // its own.
            try
            {
                var ps = System.Diagnostics.Process.GetProcessesByName(n);
                var any = ps.Length > 0;
                // Every Process object returned is disposed, including when the array has several
                // entries.
                foreach (var p in ps) p.Dispose();
                return any;
            }
            catch (System.Exception) { return false; }
        });

        /// <summary>
        /// Collects findings from all profiles of all browsers. An exception from one browser is
        /// swallowed after its earlier profiles have been added, so the other browsers are still
        /// scanned.
        /// </summary>
        public System.Collections.Generic.List<HijackFinding> Scan()
        {
            var list = new System.Collections.Generic.List<HijackFinding>();
            foreach (var b in Browsers)
            {
                try
                {
                    foreach (var prof in Profiles(b))
                        list.AddRange(b.Engine == BrowserEngine.Gecko ? ScanFirefox(b, prof) : ScanChromium(b, prof));
                }
                catch (System.Exception) { }
            }
            return list;
        }

        public System.Collections.Generic.IEnumerable<string> Profiles(BrowserDef b)
        {
            if (b.DataFolder == null) yield break;
            // For example, a Gecko DataFolder is joined to AppData, while a non-roaming Chromium
            // one is joined to LocalAppData.
            string root = System.IO.Path.Combine(b.Engine == BrowserEngine.Gecko || b.Roaming ? AppData : LocalAppData, b.DataFolder);
            if (!System.IO.Directory.Exists(root)) yield break;
            if (b.Engine == BrowserEngine.Gecko)
            {
                // Paths are deduplicated ignoring case, so a profile listed in profiles.ini and
                // also found under Profiles is yielded only once.
                var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                string ini = System.IO.Path.Combine(root, "profiles.ini");
                if (System.IO.File.Exists(ini))
                {
                    string path = null; bool relative = true;
                    // The appended "[" acts as one more section header, so the last section's Path
                    // is flushed even though no header follows it.
                    foreach (var line in System.IO.File.ReadAllLines(ini).Concat(new[] { "[" }))
                    {
                        string l = line.Trim();
                        if (l.StartsWith("["))
                        {
                            if (path != null)
                            {
                                // With IsRelative=1 (the default when the key is absent),
                                // Path=Profiles/abc.default becomes root\Profiles\abc.default;
                                // otherwise Path is used as written.
                                string p = relative ? System.IO.Path.Combine(root, path.Replace('/', '\\')) : path;
                                if (System.IO.Directory.Exists(p) && seen.Add(p)) yield return p;
                            }
                            // State is reset at every header so a section without Path= yields
                            // nothing and can't inherit the previous one.
                            path = null; relative = true;
                        }
                        else if (l.StartsWith("Path=", System.StringComparison.OrdinalIgnoreCase)) path = l.Substring(5);
                        else if (l.StartsWith("IsRelative=", System.StringComparison.OrdinalIgnoreCase)) relative = l.EndsWith("1");
                    }
                }
                // Firefox also adopts Profiles\ directories that profiles.ini doesn't list
                string profiles = System.IO.Path.Combine(root, "Profiles");
                if (System.IO.Directory.Exists(profiles))
                    foreach (var d in System.IO.Directory.GetDirectories(profiles))
                        if (seen.Add(d)) yield return d;
                yield break;
            }
            // A Chromium root is a profile itself when it holds Preferences, and so is each direct
            // subfolder that holds one.
            if (System.IO.File.Exists(System.IO.Path.Combine(root, "Preferences"))) yield return root;
            foreach (var d in System.IO.Directory.GetDirectories(root))
                if (System.IO.File.Exists(System.IO.Path.Combine(d, "Preferences"))) yield return d;
        }

        /// <summary>
        /// A value may hold several URLs joined by '|', as Firefox homepages can, and one hijacking
        /// part is enough. A null or empty value never matches.
        /// </summary>
        bool HijackerIn(string value)
        {
            return !string.IsNullOrEmpty(value) && value.Split('|').Any(v => IsHijacker(v.Trim()));
        }

        // the few prefs the scanner reads.
        static readonly string[] FirefoxPrefs = { "browser.startup.homepage", "browser.newtab.url", "browser.search.defaulturl", "keyword.URL" };

        /// <summary>
        /// Reads prefs.js and user.js with the watched-pref reader, then the compressed search
        /// engine list. One finding is added per matching pref line or hijacker engine.
        /// </summary>
        System.Collections.Generic.List<HijackFinding> ScanFirefox(BrowserDef b, string prof)
        {
            var list = new System.Collections.Generic.List<HijackFinding>();
            foreach (var name in new[] { "prefs.js", "user.js" })
            {
                string f = System.IO.Path.Combine(prof, name);
                if (!System.IO.File.Exists(f)) continue;
                // browser.search.defaulturl and keyword.URL both fall through to the "search
                // engine" label below.
                foreach (var p in ReadFirefoxPrefs(ReadShared(f)))
                    if (HijackerIn(p.Value))
                        list.Add(new HijackFinding
                        {
                            BrowserId = b.Id, BrowserName = b.Name, Profile = prof, File = f, Value = p.Value,
                            Setting = p.Key == "browser.startup.homepage" ? "homepage" : p.Key == "browser.newtab.url" ? "new tab page" : "search engine"
                        });
            }
            string se = System.IO.Path.Combine(prof, "search.json.mozlz4");
            if (System.IO.File.Exists(se))
            {
                Newtonsoft.Json.Linq.JObject o = null;
                // An unreadable or corrupt search file leaves o null, which HijackerEngines turns
                // into no findings.
                try { o = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(MozLz4.Decompress(ReadSharedBytes(se)))); }
                catch (System.Exception) { }
                foreach (var eng in HijackerEngines(o))
                    list.Add(new HijackFinding { BrowserId = b.Id, BrowserName = b.Name, Profile = prof, File = se, Setting = "search engine", Value = EngineUrl(eng) ?? "" });
            }
            return list;
        }

        /// <summary>
        /// Yields only string-valued user_pref lines that start a line and name a watched pref. The
        /// value comes back as written, with backslash escapes not undone.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> ReadFirefoxPrefs(string text)
        {
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                text ?? "", "^\\s*user_pref\\(\\s*\"([^\"]+)\"\\s*,\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*\\);",
                System.Text.RegularExpressions.RegexOptions.Multiline))
                if (FirefoxPrefs.Contains(m.Groups[1].Value))
                    yield return new System.Collections.Generic.KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value);
        }

        /// <summary>
        /// Returns null when the engine has no _urls array or no non-empty template, and the caller
        /// stores "" instead.
        /// </summary>
        static string EngineUrl(Newtonsoft.Json.Linq.JToken e)
        {
            var urls = (e != null ? e["_urls"] : null) as Newtonsoft.Json.Linq.JArray;
            if (urls == null) return null;
            // the first non-empty template is the query endpoint
            return urls.Select(u => (string)(u != null ? u["template"] : null)).FirstOrDefault(t => !string.IsNullOrEmpty(t));
        }

        /// <summary>
        /// Uses the same match as RemoveHijackerEngines: an engine counts when any of its URL
        /// templates is a hijacker. A null document or missing engines array yields nothing.
        /// </summary>
        System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JToken> HijackerEngines(Newtonsoft.Json.Linq.JObject j)
        {
            return ((j?["engines"] as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray())
                .Where(e => (e != null ? e["_urls"] : null) is Newtonsoft.Json.Linq.JArray urls
                    && urls.Any(u => IsHijacker((string)(u != null ? u["template"] : null) ?? "")))
                .ToList();
        }

        /// <summary>
        /// Checks homepage, every startup URL and the default search URL in both Preferences and
        /// Secure Preferences, then the keywords table of Web Data. A file that is missing or fails
        /// to parse is skipped.
        /// </summary>
        System.Collections.Generic.List<HijackFinding> ScanChromium(BrowserDef b, string prof)
        {
            var list = new System.Collections.Generic.List<HijackFinding>();
            foreach (var name in new[] { "Preferences", "Secure Preferences" })
            {
                string p = System.IO.Path.Combine(prof, name);
                Newtonsoft.Json.Linq.JObject j = null;
                try { if (System.IO.File.Exists(p)) j = Newtonsoft.Json.Linq.JObject.Parse(ReadShared(p)); }
                catch (System.Exception) { }
                if (j == null) continue;
                // A missing key casts to null, which Add ignores through HijackerIn.
                Add(list, b, prof, p, "homepage", (string)j["homepage"]);
                foreach (var u in ((j.SelectToken("session.startup_urls") as Newtonsoft.Json.Linq.JArray) ?? new Newtonsoft.Json.Linq.JArray()).Select(x => (string)x))
                    Add(list, b, prof, p, "startup page", u);
                Add(list, b, prof, p, "search engine", (string)j.SelectToken("default_search_provider_data.template_url_data.url"));
            }
            string wd = System.IO.Path.Combine(prof, "Web Data");
            foreach (var r in KeywordRows(wd).Where(r => IsHijacker(r.Value)))
                list.Add(new HijackFinding { BrowserId = b.Id, BrowserName = b.Name, Profile = prof, File = wd, Setting = "search engine", Value = r.Value });
            return list;
        }

        /// <summary>
        /// Records a finding only when HijackerIn matches, so callers can pass null or empty values
        /// unchecked.
        /// </summary>
        void Add(System.Collections.Generic.List<HijackFinding> list, BrowserDef b, string prof, string file, string setting, string value)
        {
            if (!HijackerIn(value)) return;
            list.Add(new HijackFinding { BrowserId = b.Id, BrowserName = b.Name, Profile = prof, File = file, Setting = setting, Value = value });
        }

        // Web Data 'keywords' rows. The read-only open leaves the browser's file untouched.
        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, string>> KeywordRows(string db)
        {
            var rows = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, string>>();
            if (!System.IO.File.Exists(db)) return rows;
            try
            {
                // Opened read-only here. FixChromium opens the same file read-write for the
                // delete.
                using (var cn = new System.Data.SQLite.SQLiteConnection("Data Source=" + db + ";Version=3;Read Only=True;"))
                {
                    cn.Open();
                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = "select id, url from keywords";
                        using (var r = cmd.ExecuteReader()) while (r.Read())
                            rows.Add(new System.Collections.Generic.KeyValuePair<long, string>(r.GetInt64(0), r.IsDBNull(1) ? "" : r.GetString(1)));
                    }
                }
            }
            catch (System.Exception) { }
            finally { System.Data.SQLite.SQLiteConnection.ClearAllPools(); }
            return rows;
        }

        /// <summary>
        /// Returns BrowserOpen while any of the browser's processes runs, because the file would be
        /// overwritten on exit. A browser id no longer in Browsers gives Failed.
        /// </summary>
        public FixResult Fix(HijackFinding f, RescueCenter rc)
        {
            var b = Browsers.FirstOrDefault(x => x.Id == f.BrowserId);
            if (b == null) return FixResult.Not(CleanSkipReason.Failed, null);
            // running: the file holds what the browser remembered at startup, and it will write
            // that back over our edit on exit, so the finding would be back on the next pass.
            if (IsRunning(b.Processes ?? new string[0])) return FixResult.Not(CleanSkipReason.BrowserOpen, b.Name);
            // With no RescueCenter, tx is null and every backup, commit and discard below becomes
            // a no-op.
            var tx = rc?.Begin("Browser settings", RescueTitle.Of("Engine.Rescue.BrowserHijackRemoved", b.Name));
            try
            {
                if (b.Engine == BrowserEngine.Gecko) FixFirefox(f.Profile, tx);
                else FixChromium(f.Profile, tx);
            }
            catch (System.Exception e) when (e is System.UnauthorizedAccessException || e is System.IO.IOException)
            {
                // tx is set to null so the finally block below doesn't commit the discarded
                // transaction. Other exception types leave the function after the backups made so
                // far are committed.
                tx?.Discard(); tx = null;
                return FixResult.Not(CleanSkipReason.Failed, e.Message);
            }
            finally { try { tx?.Commit(); } catch (System.Exception) { } }
            // the proof: re-scan and make sure this finding really is gone
            if ((b.Engine == BrowserEngine.Gecko ? ScanFirefox(b, f.Profile) : ScanChromium(b, f.Profile)).Where(x => x.Setting == f.Setting).ToList().Count > 0)
                return FixResult.Not(CleanSkipReason.Failed, Loc.T("Engine.Clean.StillThere"));
            // The rescan checks only the setting kind in this profile. For example, a "search
            // engine" finding counts as fixed only if no file in the profile still reports a
            // hijacker search engine.
            var ok = FixResult.Ok();
            // Success is still reported when sync is on; the note warns that sync may restore the
            // setting.
            if (b.Engine == BrowserEngine.Gecko && FirefoxSyncOn(f.Profile))
                ok.Note = Loc.F("Engine.Clean.SyncNote", b.Name);
            else if (b.Engine == BrowserEngine.Chromium && ChromiumSettingsSyncOn(f.Profile))
                ok.Note = Loc.F("Engine.Clean.ChromiumSyncNote", b.Name);
            return ok;
        }

        public FixResult FixMatching(string browserName, string value, RescueCenter rc)
        {
            // Prefers a finding with the exact value and falls back to any finding for that
            // browser. Each lookup runs a full Scan, and finding nothing means the setting is
            // already gone.
            var f = Scan().FirstOrDefault(x => string.Equals(x.BrowserName, browserName, System.StringComparison.OrdinalIgnoreCase) && (value == null || x.Value == value))
                 ?? Scan().FirstOrDefault(x => string.Equals(x.BrowserName, browserName, System.StringComparison.OrdinalIgnoreCase));
            return f != null ? Fix(f, rc) : FixResult.Not(CleanSkipReason.AlreadyGone, null);
        }

        void FixFirefox(string prof, RescueTransaction tx)
        {
            foreach (var name in new[] { "prefs.js", "user.js" })
            {
                string f = System.IO.Path.Combine(prof, name);
                if (!System.IO.File.Exists(f)) continue;
                string old = System.IO.File.ReadAllText(f);
                string txt = RemoveFirefoxHijackPrefs(old, IsHijacker);
                // Unchanged files are neither backed up nor rewritten, so the transaction holds
                // only files that really changed.
                if (txt == old) continue;
                tx?.BackupFile(f);
                // The file is rewritten as UTF-8 without a byte order mark.
                System.IO.File.WriteAllText(f, txt, new System.Text.UTF8Encoding(false));
            }
            string se = System.IO.Path.Combine(prof, "search.json.mozlz4");
            if (System.IO.File.Exists(se))
            {
                // The search file is read without sharing flags, and a corrupt file is skipped as
                // in ScanFirefox. An IO or access error here reaches the handler in Fix.
                var bytes = System.IO.File.ReadAllBytes(se);
                Newtonsoft.Json.Linq.JObject j;
                try { j = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(MozLz4.Decompress(bytes))); }
                catch (System.Exception) { return; }
                if (RemoveHijackerEngines(j, IsHijacker))
                {
                    tx?.BackupFile(se);
                    // The engine list is saved compactly and wrapped again in a mozlz4 container
                    // through MozLz4.Compress.
                    System.IO.File.WriteAllBytes(se, MozLz4.Compress(System.Text.Encoding.UTF8.GetBytes(j.ToString(Newtonsoft.Json.Formatting.None))));
                }
            }
        }

        // Drop every line of a watched pref whose value has a hijacker anywhere in it.
        // All other lines are kept as they are.
        public static string RemoveFirefoxHijackPrefs(string text, System.Func<string, bool> isHijacker)
        {
            // If the file uses CRLF anywhere, all kept lines are rejoined with CRLF; otherwise
            // with LF.
            string eol = text.Contains("\r\n") ? "\r\n" : "\n";
            return string.Join(eol, text.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.None).Where(line =>
            {
                // For lines that aren't watched string prefs the reader yields nothing, so
                // pref.Key is null and the line is kept.
                var pref = ReadFirefoxPrefs(line).FirstOrDefault();
                // For example, user_pref("browser.startup.homepage", "a|b") where only b is a
                // hijacker drops the whole line, a included.
                return pref.Key == null || !pref.Value.Split('|').Any(v => isHijacker(v.Trim()));
            }));
        }

        // Strip the installed hijacker engines and, only when the metadata names one of them
        // as a default, the reference to it.
        public static bool RemoveHijackerEngines(Newtonsoft.Json.Linq.JObject j, System.Func<string, bool> isHijacker)
        {
            var engines = j["engines"] as Newtonsoft.Json.Linq.JArray;
            if (engines == null) return false;
            var removed = engines.Where(e => (e != null ? e["_urls"] : null) is Newtonsoft.Json.Linq.JArray urls
                && urls.Any(u => isHijacker((string)(u != null ? u["template"] : null) ?? ""))).ToList();
            // Returns false with the document unchanged when no engine matches, so the caller
            // skips the backup and write.
            if (removed.Count == 0) return false;
            // Ids and names are collected before the engines are removed; empty ones are dropped
            // so they can't match metadata.
            var ids = new System.Collections.Generic.HashSet<string>(
                removed.Select(e => (string)e["id"] ?? "").Where(s => s.Length > 0));
            var names = new System.Collections.Generic.HashSet<string>(
                removed.Select(e => (string)e["_name"] ?? "").Where(s => s.Length > 0));
            // removed is a materialized list, so removing its entries doesn't disturb the
            // enumeration.
            foreach (Newtonsoft.Json.Linq.JToken e in removed) e.Remove();
            var meta = j["metaData"] as Newtonsoft.Json.Linq.JObject;
            if (meta != null)
            {
                // Default references use engine ids and are dropped together with their hash
                // fields, only when they name a removed engine.
                if (ids.Contains((string)meta["defaultEngineId"] ?? "\0")) { meta.Remove("defaultEngineId"); meta.Remove("defaultEngineIdHash"); }
                if (ids.Contains((string)meta["privateDefaultEngineId"] ?? "\0")) { meta.Remove("privateDefaultEngineId"); meta.Remove("privateDefaultEngineIdHash"); }
                // current and private refer to engines by _name rather than id, so they are
                // matched against the names set.
                if (names.Contains((string)meta["current"] ?? "\0")) { meta.Remove("current"); meta.Remove("hash"); }
                if (names.Contains((string)meta["private"] ?? "\0")) { meta.Remove("private"); meta.Remove("privateHash"); }
            }
            return true;
        }

        /// <summary>
        /// Edits both JSON preference files in place, then deletes matching keyword rows from Web
        /// Data. Each file is backed up only when it will actually change.
        /// </summary>
        void FixChromium(string prof, RescueTransaction tx)
        {
            foreach (var name in new[] { "Preferences", "Secure Preferences" })
            {
                string f = System.IO.Path.Combine(prof, name);
                if (!System.IO.File.Exists(f)) continue;
                // Read without sharing flags, unlike the scan path; Fix only gets here when the
                // browser is not running. A corrupt file is skipped as in the scan.
                Newtonsoft.Json.Linq.JObject j;
                try { j = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(f)); }
                catch (Newtonsoft.Json.JsonException) { continue; }
                if (RemoveChromiumHijack(j, IsHijacker))
                {
                    tx?.BackupFile(f);
                    System.IO.File.WriteAllText(f, j.ToString(Newtonsoft.Json.Formatting.None), new System.Text.UTF8Encoding(false));
                }
            }
            string wd = System.IO.Path.Combine(prof, "Web Data");
            // The ids come from KeywordRows, which reads them as 64-bit integers, so the joined IN
            // list holds only numbers.
            var doomed = KeywordRows(wd).Where(r => IsHijacker(r.Value)).Select(r => r.Key).ToList();
            if (doomed.Count > 0)
            {
                // The database is backed up before the delete, so a restore recovers the removed
                // rows.
                tx?.BackupFile(wd);
                try
                {
                    // This connection is read-write so the delete can be applied; the pools are
                    // cleared afterwards as in KeywordRows.
                    using (var cn = new System.Data.SQLite.SQLiteConnection("Data Source=" + wd + ";Version=3;"))
                    {
                        cn.Open();
                        using (var cmd = cn.CreateCommand())
                        {
                            cmd.CommandText = "delete from keywords where id in (" + string.Join(",", doomed) + ")";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                finally { System.Data.SQLite.SQLiteConnection.ClearAllPools(); }
            }
        }

        // which hijacked parts of a Preferences / Secure Preferences document to remove.
        // The search engine entry is removed whole; the default_search_provider_data node itself stays.
        public static bool RemoveChromiumHijack(Newtonsoft.Json.Linq.JObject j, System.Func<string, bool> isHijacker)
        {
            // Returns true only if some node was removed, so a false result leaves the document
            // untouched.
            bool changed = false;
            string hp = (string)j["homepage"];
            if (!string.IsNullOrEmpty(hp) && isHijacker(hp)) { j.Remove("homepage"); changed = true; }
            // Matching startup URLs are listed first and then removed, so the array isn't changed
            // while it is being read.
            var urls = j.SelectToken("session.startup_urls") as Newtonsoft.Json.Linq.JArray;
            if (urls != null)
                foreach (var t in urls.Where(x => isHijacker((string)x ?? "")).ToList()) { t.Remove(); changed = true; }
            // Only template_url_data is removed; the default_search_provider_data node stays.
            string se = (string)j.SelectToken("default_search_provider_data.template_url_data.url");
            if (!string.IsNullOrEmpty(se) && isHijacker(se))
            {
                (j["default_search_provider_data"] as Newtonsoft.Json.Linq.JObject)?.Remove("template_url_data");
                changed = true;
            }
            return changed;
        }

        static bool FirefoxSyncOn(string prof)
        {
            try
            {
                string f = System.IO.Path.Combine(prof, "prefs.js");
                // The presence of the services.sync.username key in prefs.js is taken as Firefox
                // Sync being set up.
                return System.IO.File.Exists(f) && ReadShared(f).Contains("\"services.sync.username\"");
            }
            catch (System.Exception) { return false; }
        }

        public static bool ChromiumSettingsSyncOn(string prof)
        {
            try
            {
                string f = System.IO.Path.Combine(prof, "Preferences");
                if (!System.IO.File.Exists(f)) return false;
                var j = Newtonsoft.Json.Linq.JObject.Parse(ReadShared(f));
                // Sync must be set up and cover preferences, either directly or through
                // keep_everything_synced. Missing keys read as null and count as off.
                return (bool?)j.SelectToken("sync.has_setup_completed") == true
                    && ((bool?)j.SelectToken("sync.preferences") == true || (bool?)j.SelectToken("sync.keep_everything_synced") == true);
            }
            catch (System.Exception) { return false; }
        }

        static string ReadShared(string p)
        {
            // Sharing ReadWrite and Delete lets the file be read even while another process holds
            // it open for writing.
            using (var fs = new System.IO.FileStream(p, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
            using (var r = new System.IO.StreamReader(fs)) return r.ReadToEnd();
        }

        /// <summary>
        /// Same shared open as ReadShared, but returns the raw bytes for the mozlz4 decoder.
        /// </summary>
        static byte[] ReadSharedBytes(string p)
        {
            using (var fs = new System.IO.FileStream(p, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
            using (var m = new System.IO.MemoryStream()) { fs.CopyTo(m); return m.ToArray(); }
        }
    }
}
