/*
 * Finds clearable cache, history, cookie and update-download locations for the current Windows
 * user and turns each one that exists on disk into a FileScanRule. Roots supplies the base
 * folders. The builders for browser caches, cookies, history, app caches and Windows Update probe
 * the disk through shared helpers. These helpers parse profiles.ini, list Chromium-style profile
 * folders and expand per-profile cache subfolders. Each builder de-duplicates its own output, and
 * Build runs every builder with failures isolated, then drops any found rule that a fixed rule of
 * the same category already covers. The process helpers let a rule be skipped while its owning
 * program runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Services.Browsers;
using Services.Definitions;
using Services.Models;

namespace Services.Utils
{
    /// <summary>
    /// Stateless apart from the replaceable WindowsUpdateBusy delegate; every builder reads the
    /// disk afresh on each call, so results reflect the moment of the call.
    /// </summary>
    public static class CacheLocations
    {
        /// <summary>
        /// Base folders shared by all builders. Any of them may be null or empty; most builders
        /// substitute an empty string, so a missing root yields paths that fail the existence
        /// checks instead of throwing.
        /// </summary>
        public class Roots
        {
            public string Local;
            public string Roaming;
            public string LocalLow;
            public string ProgramData;
            public string Windows;

            public static Roots Current()
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return new Roots
                {
                    Local = local,
                    Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    LocalLow = Path.Combine(Path.GetDirectoryName(local.TrimEnd('\\')) ?? local, "LocalLow"),
                    ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                };
            }
        }

        /// <summary>
        /// Looked for inside each profile folder, while ChromiumRootCaches are looked for directly
        /// in the user data folder. Some names are in both arrays, so the same folder can be
        /// produced twice when the base folder is also treated as a profile; Distinct later
        /// collapses these.
        /// </summary>
        public static readonly string[] ChromiumProfileCaches = { "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache" };
        public static readonly string[] ChromiumRootCaches = { "ShaderCache", "GrShaderCache", "GraphiteDawnCache", "DawnGraphiteCache", "DawnWebGPUCache" };

        /// <summary>
        /// Item1 is a display name, Item2 the category for cache rules, Item3 picks Local (true) or
        /// Roaming as the base, and Item4 is the user data path below that base.
        /// </summary>
        private static readonly Tuple<string, ErrorTypes, bool, string>[] ChromiumBrowsers =
        {
            Tuple.Create("Chrome", ErrorTypes.ChromeInternetCache, true, @"Google\Chrome\User Data"),
            Tuple.Create("Edge", ErrorTypes.EdgeInternetCache, true, @"Microsoft\Edge\User Data"),
            Tuple.Create("Brave", ErrorTypes.BraveInternetCache, true, @"BraveSoftware\Brave-Browser\User Data"),
            Tuple.Create("Vivaldi", ErrorTypes.VivaldiInternetCache, true, @"Vivaldi\User Data")
        };

        /// <summary>
        /// Folder names tried beside each profile's cache2 path; only the ones that exist are
        /// returned.
        /// </summary>
        public static readonly string[] MozillaCacheNames = { "cache2", "startupCache" };

        public const string EdgeServiceWorkerLabel = "Edge Service Worker Storage";
        public const string WindowsUpdateDownloadsLabel = "Windows Update downloads";
        /// <summary>
        /// Compares case-insensitively after trailing backslashes are trimmed, so "...\Service
        /// Worker\CacheStorage\" matches. Null is treated as empty and gives false.
        /// </summary>
        public static bool IsServiceWorkerCache(string dir)
        {
            var d = (dir ?? "").TrimEnd('\\');
            return d.EndsWith(@"\Service Worker\CacheStorage", StringComparison.OrdinalIgnoreCase)
                || d.EndsWith(@"\Service Worker\ScriptCache", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns one (path, isRelative) pair per profile section, in file order. isRelative is
        /// true unless IsRelative is exactly "0". Keys are case-insensitive, and keys before the
        /// first section header are dropped because no section is open for them yet.
        /// </summary>
        public static List<KeyValuePair<string, bool>> ParseProfilesIni(string iniText)
        {
            var result = new List<KeyValuePair<string, bool>>();
            if (string.IsNullOrEmpty(iniText)) return result;

            string section = null;
            string path = null;
            bool relative = true;

            // Called at each section header and once at the end, so a section's Path and
            // IsRelative are both known regardless of their order within it. Only sections whose
            // name starts with "Profile" are kept, so General or Install sections are skipped.
            Action commit = () =>
            {
                if (section != null && section.StartsWith("Profile", StringComparison.OrdinalIgnoreCase) &&
                    path != null && path.Trim().Length > 0)
                {
                    // Forward slashes become backslashes and trailing separators are removed:
                    // "Profiles/abc.default/" becomes "Profiles\abc.default".
                    var p = path.Trim().Replace('/', '\\').TrimEnd('\\');
                    // A path listed twice (ignoring case) keeps only its first entry and that
                    // entry's relative flag.
                    if (!result.Any(r => string.Equals(r.Key, p, StringComparison.OrdinalIgnoreCase)))
                        result.Add(new KeyValuePair<string, bool>(p, relative));
                }
                // Reset per section so a section without IsRelative does not inherit the previous
                // one's value; the section name itself is replaced on the next header.
                path = null;
                relative = true;
            };

            // Splitting on both CR and LF with empty entries removed handles CRLF, LF and CR line
            // endings alike.
            foreach (var raw in iniText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                // Lines starting with ';' or '#' are comments.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    commit();
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                // Lines with no '=' or with '=' first have no key and are ignored.
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                if (key.Equals("Path", StringComparison.OrdinalIgnoreCase)) path = value;
                else if (key.Equals("IsRelative", StringComparison.OrdinalIgnoreCase)) relative = value != "0";
            }
            // Flushes the last section, which has no following header to trigger the commit.
            commit();
            return result;
        }

        /// <summary>
        /// Gathers existing cache folders for every Gecko-style profile. It first uses the
        /// profiles.ini in the roaming root, then every subfolder of the local Profiles folder, so
        /// profiles missing from the ini are still found. The results are existing directories
        /// only, without case-insensitive duplicates, in discovery order.
        /// </summary>
        public static List<string> MozillaCacheFolders(string roamingAppRoot, string localAppRoot)
        {
            var dirs = new List<string>();
            Action<string> addOne = d =>
            {
                // Only existing directories are kept, and the comparison ignores case so the two
                // discovery passes do not add the same folder twice.
                if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) return;
                if (!dirs.Any(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase))) dirs.Add(d);
            };
            // Takes a profile's cache2 path and uses its parent, the profile folder, to try every
            // name in MozillaCacheNames. A single call can therefore add both cache2 and
            // startupCache.
            Action<string> addName = cacheDir =>
            {
                var parent = Path.GetDirectoryName(cacheDir ?? "");
                foreach (var n in MozillaCacheNames)
                    addOne(Path.Combine(parent ?? "", n));
            };
            // Each discovery pass has its own try, so an unreadable or malformed profiles.ini does
            // not stop the directory scan below.
            try
            {
                var iniPath = Path.Combine(roamingAppRoot ?? "", "profiles.ini");
                if (File.Exists(iniPath))
                {
                    foreach (var pr in ParseProfilesIni(File.ReadAllText(iniPath)))
                    {
                        // A relative profile can keep its cache under either root, so both the
                        // local and roaming roots are tried; an absolute path is used as it
                        // stands.
                        if (pr.Value)
                        {
                            addName(Path.Combine(localAppRoot ?? "", pr.Key, "cache2"));
                            addName(Path.Combine(roamingAppRoot, pr.Key, "cache2"));
                        }
                        else addName(Path.Combine(pr.Key, "cache2"));
                    }
                }
            }
            catch (Exception) { }
            // Scans subfolders of local\Profiles directly, which also catches profiles that have
            // caches but no ini entry.
            try
            {
                var profilesRoot = Path.Combine(localAppRoot ?? "", "Profiles");
                if (Directory.Exists(profilesRoot))
                    foreach (var d in Directory.GetDirectories(profilesRoot))
                        addName(Path.Combine(d, "cache2"));
            }
            catch (Exception) { }
            return dirs;
        }

        /// <summary>
        /// profilesDir is a Profiles folder; profiles.ini is read from its parent. It returns full,
        /// trailing-slash-free paths of existing profile folders from the ini first, then every
        /// subfolder of profilesDir, with case-insensitive duplicates removed.
        /// </summary>
        public static List<string> MozillaProfileFolders(string profilesDir)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(profilesDir)) return result;

            // GetFullPath makes relative ini entries and directory listings comparable for
            // de-duplication. The per-entry try means one bad path, such as one GetFullPath
            // rejects, skips only that entry.
            Action<string> add = d =>
            {
                try
                {
                    if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) return;
                    var full = Path.GetFullPath(d).TrimEnd('\\');
                    if (!result.Any(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase)))
                        result.Add(full);
                }
                catch (Exception) { }
            };

            // Trimming first makes "C:\A\Profiles\" give the parent "C:\A" and not
            // "C:\A\Profiles".
            var root = profilesDir.TrimEnd('\\');
            try
            {
                var parent = Path.GetDirectoryName(root);
                var iniPath = Path.Combine(parent ?? "", "profiles.ini");
                // Relative ini entries are resolved against the ini's folder; absolute ones are
                // used as they stand.
                if (!string.IsNullOrEmpty(parent) && File.Exists(iniPath))
                    foreach (var pr in ParseProfilesIni(File.ReadAllText(iniPath)))
                        add(pr.Value ? Path.Combine(parent, pr.Key) : pr.Key);
            }
            catch (Exception) { }
            try
            {
                if (Directory.Exists(root))
                    foreach (var d in Directory.GetDirectories(root)) add(d);
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// The trailing space in "Profile " means "Profile 1" matches but a folder called
        /// "Profiles" does not.
        /// </summary>
        public static bool IsChromiumProfileName(string name)
        {
            return !string.IsNullOrEmpty(name) &&
                   (name.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Guest Profile", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("System Profile", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("WV2Profile_", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns subfolders of the user data folder that have a profile-style name or contain a
        /// Preferences file, plus every folder under _side_profiles without a name check. The
        /// result is sorted case-insensitively by full path, so the order is stable. A null or
        /// missing folder gives an empty list. An exception partway returns what was collected,
        /// still sorted.
        /// </summary>
        public static List<string> ChromiumProfiles(string userDataDir)
        {
            var result = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(userDataDir) || !Directory.Exists(userDataDir)) return result;
                foreach (var dir in Directory.GetDirectories(userDataDir))
                {
                    var name = Path.GetFileName(dir);
                    // Junctions and symlinks are skipped so scans never follow a link to a folder
                    // outside the user data tree.
                    if (IsReparsePoint(dir)) continue;
                    if (IsChromiumProfileName(name) || File.Exists(Path.Combine(dir, "Preferences")))
                        result.Add(dir);
                }

                var side = Path.Combine(userDataDir, "_side_profiles");
                if (Directory.Exists(side))
                    result.AddRange(Directory.GetDirectories(side).Where(d => !IsReparsePoint(d)));
            }
            catch (Exception) { }
            return result.OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// An attribute read that fails counts as a reparse point, so folders that cannot be
        /// inspected are skipped by every caller.
        /// </summary>
        private static bool IsReparsePoint(string dir)
        {
            try { return (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Builds an enabled rule that always scans subfolders. lockedCheck and skipIfRunning are
        /// passed through unchanged, and extensions defaults to all files.
        /// </summary>
        private static FileScanRule Rule(ErrorTypes category, string path, string label, string skipIfRunning = null,
            bool lockedCheck = false, string extensions = "*.*")
        {
            return new FileScanRule
            {
                IsEnabled = true,
                AllowSubFoldersScan = true,
                DoLockedFilesCheck = lockedCheck,
                Path = path,
                Extensions = extensions,
                Category = category,
                Label = label,
                SkipIfRunning = skipIfRunning
            };
        }

        /// <summary>
        /// A lazy iterator: the existence checks and profile listing run only when the caller
        /// enumerates it, and they repeat on each enumeration. It yields existing root-level caches
        /// first, then each profile's caches. With includeBaseAsProfile, baseDir is put first among
        /// the profiles for layouts where the data folder is itself a profile.
        /// </summary>
        public static IEnumerable<string> ChromiumCacheFolders(string baseDir, bool includeBaseAsProfile)
        {
            if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir)) yield break;
            foreach (var sub in ChromiumRootCaches)
            {
                var p = Path.Combine(baseDir, sub);
                if (Directory.Exists(p)) yield return p;
            }
            var profiles = ChromiumProfiles(baseDir);
            if (includeBaseAsProfile) profiles.Insert(0, baseDir);
            foreach (var prof in profiles)
                foreach (var sub in ChromiumProfileCaches)
                {
                    var p = Path.Combine(prof, sub);
                    if (Directory.Exists(p)) yield return p;
                }
        }

        /// <summary>
        /// Internet-cache rules for the fixed Chromium browsers, the Opera Software folders,
        /// catalog Chromium browsers, and the catalog entry whose caches sit in EBWebView folders.
        /// The builders run in that order, and because Distinct keeps the first rule for each key,
        /// an earlier source's category and label win over later duplicates.
        /// </summary>
        public static List<FileScanRule> BrowserRules(Roots r)
        {
            var rules = new List<FileScanRule>();

            foreach (var b in ChromiumBrowsers)
            {
                var baseDir = Path.Combine((b.Item3 ? r.Local : r.Roaming) ?? "", b.Item4);
                foreach (var d in ChromiumCacheFolders(baseDir, false))
                {
                    // Service worker cache folders of that entry get their own category and label,
                    // so they can be handled apart from the ordinary internet cache.
                    if (b.Item2 == ErrorTypes.EdgeInternetCache && IsServiceWorkerCache(d))
                        rules.Add(Rule(ErrorTypes.EdgeServiceWorkerStorage, d, EdgeServiceWorkerLabel));
                    else rules.Add(Rule(b.Item2, d, null));
                }
            }

            // Item2 is the label; the first entry has none, so its rules carry a null Label.
            var opera = new[]
            {
                Tuple.Create("Opera Stable", (string)null),
                Tuple.Create("Opera GX Stable", "Opera GX Internet Cache")
            };
            foreach (var o in opera)
                foreach (var root in new[] { r.Roaming, r.Local })
                {
                    // Both Roaming and Local are tried because either may hold these folders. The
                    // data folder itself is treated as a profile.
                    var baseDir = Path.Combine(root ?? "", "Opera Software", o.Item1);
                    foreach (var d in ChromiumCacheFolders(baseDir, true))
                        rules.Add(Rule(ErrorTypes.OperaInternetCache, d, o.Item2));
                    // The System Cache folder is checked in the base folder and in every profile
                    // below it.
                    foreach (var prof in new[] { baseDir }.Concat(ChromiumProfiles(baseDir)))
                    {
                        var sc = Path.Combine(prof, "System Cache");
                        if (Directory.Exists(sc)) rules.Add(Rule(ErrorTypes.OperaInternetCache, sc, o.Item2));
                    }
                }

            // Catalog browsers share one category, so Label and BrowserId are what tell their
            // rules apart.
            var roots = CatalogRoots(r);
            foreach (var b in ExtraChromium())
            {
                foreach (var dataDir in BrowserCatalog.DataDirs(b, roots))
                    foreach (var d in ChromiumCacheFolders(dataDir, false))
                        rules.Add(ForBrowser(Rule(ErrorTypes.ChromeInternetCache, d, b.Name + " Internet Cache"), b));
            }
            // This entry's user data folders are found by searching each data folder for EBWebView
            // folders up to the depth FindFolders allows.
            var ddg = BrowserCatalog.Get("duckduckgo");
            foreach (var dataDir in BrowserCatalog.DataDirs(ddg, roots))
                foreach (var user in FindFolders(dataDir, "EBWebView", 4))
                    foreach (var d in ChromiumCacheFolders(user, false))
                        rules.Add(ForBrowser(Rule(ErrorTypes.ChromeInternetCache, d, ddg.Name + " Internet Cache"), ddg));

            return Distinct(rules);
        }

        /// <summary>
        /// Sets BrowserId in place and returns the same instance; a null definition clears it.
        /// </summary>
        private static FileScanRule ForBrowser(FileScanRule rule, BrowserDef b)
        {
            rule.BrowserId = b == null ? null : b.Id;
            return rule;
        }

        private static BrowserCatalog.Roots CatalogRoots(Roots r)
        {
            return new BrowserCatalog.Roots { Local = r.Local, Roaming = r.Roaming };
        }

        /// <summary>
        /// Catalog entries the generic Chromium passes handle: marked for cleaning, Chromium
        /// engine, no ErrorTypePrefix, not OperaLayout. The duckduckgo entry is left out because
        /// BrowserRules gives it its own EBWebView search.
        /// </summary>
        public static IEnumerable<BrowserDef> ExtraChromium()
        {
            return BrowserCatalog.All.Where(b => b.Clean && b.Engine == BrowserEngine.Chromium &&
                b.ErrorTypePrefix == null && !b.OperaLayout && b.Id != "duckduckgo");
        }

        /// <summary>
        /// Gecko catalog entries marked for cleaning that have no ErrorTypePrefix.
        /// </summary>
        public static IEnumerable<BrowserDef> ExtraGecko()
        {
            return BrowserCatalog.All.Where(b => b.Clean && b.Engine == BrowserEngine.Gecko
                && b.ErrorTypePrefix == null);
        }

        /// <summary>
        /// Recursive search that stops descending at a match, so nested folders of the same name
        /// below a match are not reported. With depth 4, children from one to five levels below
        /// root are examined; depth below zero returns empty. An exception at one level keeps what
        /// was already found there, and the other levels are unaffected.
        /// </summary>
        private static IEnumerable<string> FindFolders(string root, string name, int depth)
        {
            var result = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(root) || depth < 0 || !Directory.Exists(root)) return result;
                foreach (var d in Directory.GetDirectories(root))
                {
                    if (IsReparsePoint(d)) continue;
                    if (string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase))
                        result.Add(d);
                    else result.AddRange(FindFolders(d, name, depth - 1));
                }
            }
            catch (Exception) { }
            return result;
        }
        /// <summary>
        /// History rules come in two kinds: database rules on the History file, one per
        /// DetectQuery, and file rules on companion files. Because DetectQuery and Extensions are
        /// part of the Distinct key, several rules on the same History file all survive
        /// de-duplication.
        /// </summary>
        public static List<FileScanRule> HistoryRules(Roots r)
        {
            var rules = new List<FileScanRule>();
            var roots = CatalogRoots(r);

            // Used for catalog browsers, so each rule carries the browser's name in its label and
            // its BrowserId.
            Action<BrowserDef, string> addChromium = (b, prof) =>
            {
                var history = Path.Combine(prof, "History");
                if (File.Exists(history))
                {
                    foreach (var q in new[] { "select * from urls;", "select * from visits;",
                             "select * from segments;", "select * from keyword_search_terms;" })
                        rules.Add(ForBrowser(new FileScanRule { IsEnabled = true, Path = history,
                                  DetectQuery = q, Category = ErrorTypes.ChromeDBURLHistory, Label = b.Name + " URL History" }, b));
                    // An empty Extensions marks this rule as covering the History file itself for
                    // download history, which keeps its Distinct key separate from the query
                    // rules.
                    rules.Add(ForBrowser(new FileScanRule { IsEnabled = true, Path = history,
                              Extensions = "", Category = ErrorTypes.ChromeDownloadHistory, Label = b.Name + " Download History" }, b));
                }
                foreach (var f in new[] { "Visited Links", "Archived History" })
                    if (File.Exists(Path.Combine(prof, f)))
                        rules.Add(ForBrowser(new FileScanRule { IsEnabled = true, Path = Path.Combine(prof, f),
                                  Category = ErrorTypes.ChromeFileURLHistory, Label = b.Name + " URL History" }, b));
            };

            // The vivaldi entry is added to the catalog list so its history is labelled like the
            // catalog browsers, even though its caches come from the fixed browser table.
            foreach (var b in ExtraChromium().Concat(new[] { BrowserCatalog.Get("vivaldi") }))
                foreach (var dataDir in BrowserCatalog.DataDirs(b, roots))
                    foreach (var prof in ChromiumProfiles(dataDir))
                        addChromium(b, prof);

            // Same shape as addChromium, but the three categories are passed in and no label is
            // set; used for the fixed-layout browsers.
            Action<ErrorTypes, ErrorTypes, ErrorTypes, string, string> add = (urlCat, dlCat, fileCat, prof, browserId) =>
            {
                var history = Path.Combine(prof, "History");
                if (File.Exists(history))
                {
                    foreach (var q in new[] { "select * from urls;", "select * from visits;",
                             "select * from segments;", "select * from keyword_search_terms;" })
                        rules.Add(new FileScanRule { IsEnabled = true, Path = history, DetectQuery = q,
                                  Category = urlCat, BrowserId = browserId });
                    rules.Add(new FileScanRule { IsEnabled = true, Path = history, Extensions = "",
                              Category = dlCat, BrowserId = browserId });
                }
                foreach (var f in new[] { "Visited Links", "Archived History" })
                    if (File.Exists(Path.Combine(prof, f)))
                        rules.Add(new FileScanRule { IsEnabled = true, Path = Path.Combine(prof, f),
                                  Category = fileCat, BrowserId = browserId });
            };

            foreach (var prof in ChromiumProfiles(Path.Combine(r.Local ?? "", @"Google\Chrome\User Data")))
                add(ErrorTypes.ChromeDBURLHistory, ErrorTypes.ChromeDownloadHistory, ErrorTypes.ChromeFileURLHistory, prof, "chrome");
            foreach (var prof in ChromiumProfiles(Path.Combine(r.Local ?? "", @"BraveSoftware\Brave-Browser\User Data")))
                add(ErrorTypes.BraveDBURLHistory, ErrorTypes.BraveDownloadHistory, ErrorTypes.BraveFileURLHistory, prof, "brave");

            // Catalog entries that are missing are skipped. Only the GX entry gets a label prefix;
            // the other entry's rules have null labels.
            foreach (var id in new[] { "opera", "opera-gx" })
            {
                var b = BrowserCatalog.Get(id);
                if (b == null) continue;
                var label = id == "opera-gx" ? "Opera GX" : null;
                // The data folder is treated as a profile in addition to the profiles found below
                // it.
                foreach (var opBase in BrowserCatalog.DataDirs(b, roots))
                    foreach (var prof in new[] { opBase }.Concat(ChromiumProfiles(opBase)))
                    {
                        var history = Path.Combine(prof, "History");
                        if (File.Exists(history))
                        {
                            rules.Add(ForBrowser(new FileScanRule { IsEnabled = true, Path = history, DetectQuery = "select * from urls;",
                                      Category = ErrorTypes.OperaDBURLHistory, Label = label == null ? null : label + " URL History" }, b));
                            // Download history is read from two tables, giving two rules with
                            // different DetectQuery values on the same file.
                            foreach (var q in new[] { "select * from downloads;", "select * from downloads_url_chains;" })
                                rules.Add(ForBrowser(new FileScanRule { IsEnabled = true, Path = history, DetectQuery = q,
                                          Category = ErrorTypes.OperaDownloadHistory, Label = label == null ? null : label + " Download History" }, b));
                        }
                        // These companion files are matched with an empty Extensions, the same
                        // form as the download-history file rule.
                        foreach (var f in new[] { "Visited Links", "History Provider Cache", "Network Action Predictor" })
                            if (File.Exists(Path.Combine(prof, f)))
                                rules.Add(ForBrowser(new FileScanRule { IsEnabled = true, Path = Path.Combine(prof, f),
                                          Extensions = "", Category = ErrorTypes.OperaFileURLHistory,
                                          Label = label == null ? null : label + " URL History" }, b));
                    }
            }

            foreach (var b in ExtraGecko())
            {
                // Browsers with no detected profiles produce no rules at all.
                if (BrowserCatalog.GeckoProfiles(b, roots).Count == 0) continue;
                var data = BrowserCatalog.DataDirs(b, roots).FirstOrDefault() ?? "";
                // The cache rule uses the local profile root and is left out when there is none.
                var local = BrowserCatalog.GeckoLocalRoot(b, roots);
                // One recursive rule over the whole Profiles tree, not one per profile, covers the
                // caches of every profile.
                if (local != null)
                    rules.Add(ForBrowser(new FileScanRule { IsEnabled = true, AllowSubFoldersScan = true,
                              Path = Path.Combine(local, "Profiles"), Extensions = "*.*",
                              Category = ErrorTypes.FirefoxInternetCache, Label = b.Name + " Internet Cache" }, b));
                // For these rules Extensions holds a single file name found in data\Profiles, so
                // each one targets one database file.
                rules.Add(ForBrowser(new FileScanRule { IsEnabled = true, Path = Path.Combine(data, "Profiles"),
                          Extensions = "cookies.sqlite", Category = ErrorTypes.FirefoxDBTrackingCookies, Label = b.Name + " Tracking Cookies" }, b));
                rules.Add(ForBrowser(new FileScanRule { IsEnabled = true, Path = Path.Combine(data, "Profiles"),
                          Extensions = "places.sqlite", Category = ErrorTypes.FirefoxDownloadHistory, Label = b.Name + " Download History" }, b));
                // Same file as the download rule but a different category, so Distinct keeps both.
                rules.Add(ForBrowser(new FileScanRule { IsEnabled = true, Path = Path.Combine(data, "Profiles"),
                          Extensions = "places.sqlite", Category = ErrorTypes.FirefoxURLHistory, Label = b.Name + " URL History" }, b));
            }

            return Distinct(rules);
        }

        /// <summary>
        /// A cookie rule points at the folder that holds a Cookies file, with Extensions set to
        /// that name.
        /// </summary>
        public static List<FileScanRule> CookieRules(Roots r)
        {
            var rules = new List<FileScanRule>();
            Action<ErrorTypes, string> addProfile = (cat, prof) =>
            {
                // Both the profile folder and its Network subfolder are checked; either or both
                // can yield a rule.
                foreach (var d in new[] { prof, Path.Combine(prof, "Network") })
                    if (File.Exists(Path.Combine(d, "Cookies")))
                        rules.Add(new FileScanRule { IsEnabled = true, Path = d, Extensions = "Cookies", Category = cat });
            };

            foreach (var prof in ChromiumProfiles(Path.Combine(r.Local ?? "", @"Google\Chrome\User Data")))
                addProfile(ErrorTypes.ChromeDBTrackingCookies, prof);
            foreach (var prof in ChromiumProfiles(Path.Combine(r.Local ?? "", @"BraveSoftware\Brave-Browser\User Data")))
                addProfile(ErrorTypes.BraveDBTrackingCookies, prof);
            foreach (var prof in ChromiumProfiles(Path.Combine(r.Local ?? "", @"Microsoft\Edge\User Data")))
                addProfile(ErrorTypes.EdgeDBTrackingCookies, prof);
            // Only the Roaming root is used here, unlike the cache pass, which also tries Local.
            foreach (var name in new[] { "Opera Stable", "Opera GX Stable" })
            {
                var op = Path.Combine(r.Roaming ?? "", "Opera Software", name);
                if (!Directory.Exists(op)) continue;
                // Rules added from here on belong to this folder, so they can be relabelled
                // afterwards.
                var before = rules.Count;
                foreach (var prof in new[] { op }.Concat(ChromiumProfiles(op)))
                    addProfile(ErrorTypes.OperaDBTrackingCookies, prof);
                // Only the GX folder's rules get a label and BrowserId; the other folder's rules
                // keep null values.
                if (name == "Opera GX Stable")
                    for (int i = before; i < rules.Count; i++)
                    {
                        rules[i].Label = "Opera GX Tracking Cookies";
                        rules[i].BrowserId = "opera-gx";
                    }
            }

            var roots = CatalogRoots(r);
            // Each data folder's new rules are relabelled with the catalog browser's name and id,
            // sharing one cookie category.
            foreach (var b in ExtraChromium().Concat(new[] { BrowserCatalog.Get("vivaldi") }))
                foreach (var dataDir in BrowserCatalog.DataDirs(b, roots))
                {
                    var before = rules.Count;
                    foreach (var prof in ChromiumProfiles(dataDir))
                        addProfile(ErrorTypes.ChromeDBTrackingCookies, prof);
                    for (int i = before; i < rules.Count; i++)
                    {
                        rules[i].Label = b.Name + " Tracking Cookies";
                        rules[i].BrowserId = b.Id;
                    }
                }
            return Distinct(rules);
        }

        /// <summary>
        /// Cache rules for desktop apps and graphics-driver caches, all in ApplicationCache and
        /// labelled with the app name. Process names are '|'-separated, as AnyRunning expects, and
        /// are stored as SkipIfRunning.
        /// </summary>
        public static List<FileScanRule> AppRules(Roots r)
        {
            var rules = new List<FileScanRule>();
            var local = r.Local ?? "";
            var roaming = r.Roaming ?? "";
            var locallow = r.LocalLow ?? "";

            // Rules get a locked-file check exactly when no process names are given. With process
            // names, the check is replaced by skipping while the app runs.
            Action<string, string, string, bool> chromiumApp = (name, baseDir, procs, baseIsProfile) =>
            {
                foreach (var d in ChromiumCacheFolders(baseDir, baseIsProfile))
                    rules.Add(Rule(ErrorTypes.ApplicationCache, d, "Application cache: " + name, procs, procs == null));
            };

            // Adds a rule only if the folder exists; a null extension list means all files.
            Action<string, string, string, string> fixedApp = (name, dir, procs, ext) =>
            {
                if (Directory.Exists(dir))
                    rules.Add(Rule(ErrorTypes.ApplicationCache, dir, "Application cache: " + name, procs, procs == null, ext ?? "*.*"));
            };

            // The final argument says whether the base folder is itself profile-shaped (true) or
            // holds profiles below it (false, as for EBWebView folders).
            chromiumApp("Microsoft Teams", Path.Combine(roaming, @"Microsoft\Teams"), "Teams", true);
            fixedApp("Microsoft Teams", Path.Combine(roaming, @"Microsoft\Teams\tmp"), "Teams", null);
            chromiumApp("Microsoft Teams", Path.Combine(local, @"Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\EBWebView"), "ms-teams|msteams", false);
            chromiumApp("Discord", Path.Combine(roaming, "discord"), "Discord", true);
            chromiumApp("Discord", Path.Combine(roaming, "discordptb"), "DiscordPTB", true);
            chromiumApp("Discord", Path.Combine(roaming, "discordcanary"), "DiscordCanary", true);
            chromiumApp("Slack", Path.Combine(roaming, "Slack"), "slack", true);
            chromiumApp("Slack", Path.Combine(local, @"Packages\91750D7E.Slack_8she8kybcnzg4\LocalCache\Roaming\Slack"), "slack", true);
            // The extension list is passed through unchanged for the rule's consumer to interpret.
            fixedApp("Zoom", Path.Combine(roaming, @"Zoom\logs"), "Zoom", "|*.log|*.txt|");
            chromiumApp("Steam", Path.Combine(local, @"Steam\htmlcache"), "steam|steamwebhelper", true);

            fixedApp("Adobe media cache", Path.Combine(roaming, @"Adobe\Common\Media Cache Files"), "Adobe Premiere Pro|AfterFX|Adobe Media Encoder|Adobe Audition", null);
            fixedApp("Adobe media cache", Path.Combine(roaming, @"Adobe\Common\Media Cache"), "Adobe Premiere Pro|AfterFX|Adobe Media Encoder|Adobe Audition", null);
            foreach (var acro in new[] { @"Adobe\AcroCef\DC\Acrobat", @"Adobe\AcroCef\DC\Reader" })
                chromiumApp("Adobe Acrobat", Path.Combine(local, acro), "Acrobat|AcroRd32|AcroCEF|RdrCEF", true);
            chromiumApp("Adobe Acrobat", Path.Combine(local, @"Adobe\Acrobat\AVWebview2\DC\EBWebView"), "Acrobat|AcroRd32", false);

            // Driver shader caches have no owning process, so procs is null and these rules always
            // use the locked-file check.
            fixedApp("NVIDIA shader cache", Path.Combine(local, "NVIDIA", "DXCache"), null, null);
            fixedApp("NVIDIA shader cache", Path.Combine(local, "NVIDIA", "GLCache"), null, null);
            fixedApp("NVIDIA shader cache", Path.Combine(locallow, @"NVIDIA\PerDriverVersion\DXCache"), null, null);
            fixedApp("NVIDIA shader cache", Path.Combine(locallow, @"NVIDIA\PerDriverVersion\GLCache"), null, null);
            fixedApp("AMD shader cache", Path.Combine(local, "AMD", "DxCache"), null, null);
            fixedApp("AMD shader cache", Path.Combine(local, "AMD", "DxcCache"), null, null);
            fixedApp("AMD shader cache", Path.Combine(local, "AMD", "VkCache"), null, null);
            // Skipped when ProgramData is unknown; otherwise Path.Combine would give a relative
            // path.
            if (!string.IsNullOrEmpty(r.ProgramData))
                fixedApp("NVIDIA shader cache", Path.Combine(r.ProgramData, @"NVIDIA Corporation\NV_Cache"), null, null);

            return Distinct(rules);
        }

        /// <summary>
        /// Public and writable so callers can swap in another check. WindowsRules wraps the call,
        /// so a replacement that throws counts as busy.
        /// </summary>
        public static Func<bool> WindowsUpdateBusy = RealWindowsUpdateBusy;

        /// <summary>
        /// Returns true if any listed update process is running or the update service is in any
        /// state but Stopped. Failing to query the service also counts as busy.
        /// </summary>
        private static bool RealWindowsUpdateBusy()
        {
            if (AnyRunning("TiWorker|TrustedInstaller|MoUsoCoreWorker|wuauclt|usoclient")) return true;
            try
            {
                using (var sc = new ServiceController("wuauserv"))
                    return sc.Status != ServiceControllerStatus.Stopped;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Returns at most one rule, for the update download folder. The rule is left out while
        /// updates may be busy, since clearing that folder mid-update would remove files in use.
        /// </summary>
        public static List<FileScanRule> WindowsRules(Roots r)
        {
            var rules = new List<FileScanRule>();
            if (string.IsNullOrEmpty(r.Windows)) return rules;
            var wu = Path.Combine(r.Windows, @"SoftwareDistribution\Download");
            bool busy;
            try { busy = WindowsUpdateBusy(); } catch (Exception) { busy = true; }
            if (Directory.Exists(wu) && !busy)
                rules.Add(Rule(ErrorTypes.WindowsTemporaryFiles, wu, WindowsUpdateDownloadsLabel, null, true));
            return rules;
        }

        /// <summary>
        /// Keeps the first rule per key of category, lower-cased trimmed path, extensions and
        /// query. String concatenation turns null into an empty string, so a null Extensions and ""
        /// give the same key. For example, two Chromium rules on C:\X\Cache and c:\x\cache\ merge
        /// into the first one.
        /// </summary>
        private static List<FileScanRule> Distinct(List<FileScanRule> rules)
        {
            return rules.GroupBy(x => x.Category + "|" + x.Path.TrimEnd('\\').ToLowerInvariant()
                + "|" + x.Extensions + "|" + x.DetectQuery)
                        .Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Each builder runs in its own try, so one failing builder only loses its own rules. Found
        /// rules are then dropped when a fixed rule of the same category has the same path and
        /// extensions, or scans subfolders of a folder that contains the found path.
        /// </summary>
        public static List<FileScanRule> Build(Roots r, IEnumerable<FileScanRule> fixedRules, Func<string, string> resolve)
        {
            var result = new List<FileScanRule>();
            try { result.AddRange(BrowserRules(r)); } catch (Exception) { }
            try { result.AddRange(CookieRules(r)); } catch (Exception) { }
            try { result.AddRange(HistoryRules(r)); } catch (Exception) { }
            try { result.AddRange(AppRules(r)); } catch (Exception) { }
            try { result.AddRange(WindowsRules(r)); } catch (Exception) { }

            // Null fixed rules and ones without a path are ignored. Paths go through resolve, or
            // stay raw if resolve is null or throws, and lose trailing backslashes so both sides
            // compare alike.
            var fixedList = (fixedRules ?? new FileScanRule[0])
                .Where(f => f != null && !string.IsNullOrEmpty(f.Path))
                .Select(f => new
                {
                    f.Category, f.AllowSubFoldersScan, f.Extensions,
                    Path = Norm(SafeResolve(resolve, f.Path))
                }).ToList();

            return result.Where(b =>
            {
                var bp = Norm(b.Path);
                // The "\\" added after the fixed path keeps siblings apart: a fixed C:\A\Cache
                // with subfolders covers C:\A\Cache\Data but not C:\A\Cache2. Path comparison
                // ignores case, but Extensions must match exactly.
                return !fixedList.Any(f => f.Category == b.Category &&
                    ((string.Equals(f.Path, bp, StringComparison.OrdinalIgnoreCase) && f.Extensions == b.Extensions) ||
                     (f.AllowSubFoldersScan && bp.StartsWith(f.Path + "\\", StringComparison.OrdinalIgnoreCase))));
            }).ToList();
        }

        private static string SafeResolve(Func<string, string> resolve, string p)
        {
            try { return resolve == null ? p : resolve(p); } catch (Exception) { return p; }
        }

        private static string Norm(string p) { return (p ?? "").TrimEnd('\\'); }

        /// <summary>
        /// Takes one case-insensitive snapshot of running process names for many AnyRunning calls.
        /// It returns null if the process list cannot be read, which makes AnyRunning fall back to
        /// per-name lookups.
        /// </summary>
        public static HashSet<string> RunningProcessNames()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    // A process whose name cannot be read is left out, and it is still disposed
                    // because the try covers only the name read.
                    try { set.Add(p.ProcessName); } catch (Exception) { }
                    p.Dispose();
                }
            }
            catch (Exception) { return null; }
            return set;
        }

        /// <summary>
        /// Checks '|'-separated names against a snapshot; empty parts are dropped and names are
        /// trimmed. Case-insensitivity comes from the set's comparer. For example, "a| b" against a
        /// set holding "B" gives true for a RunningProcessNames set.
        /// </summary>
        public static bool AnyRunning(string processNames, System.Collections.Generic.ISet<string> running)
        {
            if (running == null) return AnyRunning(processNames);
            if (string.IsNullOrEmpty(processNames)) return false;
            return processNames.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                               .Any(n => running.Contains(n.Trim()));
        }

        /// <summary>
        /// Queries each name in turn and returns on the first hit. A name whose lookup throws
        /// counts as not running. Names are process names without an extension.
        /// </summary>
        public static bool AnyRunning(string processNames)
        {
            if (string.IsNullOrEmpty(processNames)) return false;
            foreach (var nameRaw in processNames.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    var procs = Process.GetProcessesByName(nameRaw.Trim());
                    bool any = procs.Length > 0;
                    // Every Process handle is disposed before returning, even when a match is
                    // found.
                    foreach (var p in procs) p.Dispose();
                    if (any) return true;
                }
                catch (Exception) { }
            }
            return false;
        }
    }
}
