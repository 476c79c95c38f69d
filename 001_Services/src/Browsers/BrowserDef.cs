/*
 * Defines a fixed catalogue of browser and mail-client entries and resolves them against the
 * current user's folder roots. Each entry records where its profile data lives, which program
 * files mark an install and which process image names it runs under, and factory helpers fill the
 * shared defaults for each engine. The disk lookups (DataDirs, GeckoProfiles, IsInstalled) check
 * the file system on every call. Path ownership reuses a folder-prefix table that is cached for 30
 * seconds behind a lock. Process ownership uses only the static entries and the image path, so it
 * never touches the disk.
 */
#nullable disable
using System;

namespace Services.Browsers
{
    /// <summary>Browser rendering engine.</summary>
    public enum BrowserEngine { Chromium, Gecko, IE }

    /// <summary>One browser definition: id, rendering engine, locations and capability rules.</summary>
    public sealed class BrowserDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public BrowserEngine Engine { get; set; }

        /// <summary>Profile root. Chromium: user-data folder, relative to LOCALAPPDATA or APPDATA depending on Roaming.
        /// Gecko: folder holding profiles.ini (relative to LOCALAPPDATA or APPDATA depending on Roaming).</summary>
        public string DataFolder { get; set; }
        /// <summary>
        /// When true, DataFolder is resolved under Roots.Roaming; otherwise it is resolved under
        /// Roots.Local.
        /// </summary>
        public bool Roaming { get; set; }
        /// <summary>
        /// Folder name under Roots.Local that GeckoLocalRoot returns for Gecko entries; when it is
        /// null, that folder is left out of the path ownership table.
        /// </summary>
        public string LocalFolder { get; set; }

        /// <summary>Fallback install markers, relative to the program roots.</summary>
        public string[] Programs { get; set; } = new string[0];

        /// <summary>Process image names.</summary>
        public string[] Processes { get; set; } = new string[0];

        /// <summary>Install-location markers matched against the process image path.</summary>
        public string[] InstallMarkers { get; set; } = new string[0];

        /// <summary>If the process image contains any of these, the process belongs to another browser (Opera GX over Opera).</summary>
        public string[] NotMarkers { get; set; } = new string[0];

        /// <summary>Registry key holding this browser's policies.</summary>
        public string PolicyKey { get; set; }

        /// <summary>
        /// Together with a non-null PolicyKey, this gates both CanSwitch and CanRemove.
        /// </summary>
        public bool PolicyConfirmed { get; set; }

        /// <summary>Registry keys listing externally installed extensions.</summary>
        public string[] ExternalKeys { get; set; } = new string[0];

        /// <summary>
        /// Holds the Name of another entry and is set only on the side-by-side builds, which point
        /// at their main build's Name.
        /// </summary>
        public string SharesSwitchWith { get; set; }

        /// <summary>
        /// Internal extensions page address; it is null for entries built without one.
        /// </summary>
        public string ExtensionsPage { get; set; }
        public string ErrorTypePrefix { get; set; }

        /// <summary>Chosen when a bare process name matches several browsers.</summary>
        public bool PrimaryForProcess { get; set; }

        /// <summary>Only attributed through an install marker, never by process name alone.</summary>
        public bool FolderRequired { get; set; }
        /// <summary>
        /// Extensions, Clean and Dialog are set true by both factory helpers, and the "duckduckgo"
        /// entry turns Extensions off through Fix. Mail is set only on "thunderbird", and Portable
        /// only on "tor".
        /// </summary>
        public bool Extensions { get; set; }
        public bool Clean { get; set; }
        public bool Dialog { get; set; }
        public bool Mail { get; set; }
        public bool Portable { get; set; }

        /// <summary>UI family: Chrome, Firefox or IE.</summary>
        public string Family => Engine == BrowserEngine.Chromium ? "Chrome" : (Engine == BrowserEngine.Gecko ? "Firefox" : "IE");

        /// <summary>Opera also keeps data below the local application data folder.</summary>
        public bool OperaLayout => Id == "opera" || Id == "opera-gx";

        /// <summary>
        /// True only for Chromium entries whose policy key is set and confirmed. Side-by-side
        /// builds pass this check too, because they carry their main build's policy key.
        /// </summary>
        public bool CanSwitch => Engine == BrowserEngine.Chromium && PolicyKey != null && PolicyConfirmed;

        /// <summary>
        /// Any engine qualifies, but portable entries are excluded, and entries with no policy key,
        /// such as "opera", never qualify.
        /// </summary>
        public bool CanRemove => PolicyKey != null && PolicyConfirmed && !Portable;

        public override string ToString() => Id;
    }

    /// <summary>Known browsers: install locations, processes and settings policies.</summary>
    public static class BrowserCatalog
    {
        /// <summary>
        /// The side-by-side builds reuse these keys, so several entries can point at one policy
        /// key.
        /// </summary>
        private const string ChromePolicy = @"Software\Policies\Google\Chrome";
        private const string EdgePolicy = @"Software\Policies\Microsoft\Edge";

        /// <summary>
        /// Lookups walk this list in order and take the first match, so an entry's position decides
        /// ties in Get, ByName and the PrimaryForProcess choice. Most entries come from the
        /// Chromium and Gecko helpers, with Fix applying per-entry overrides such as extra process
        /// names, extension registry keys or NotMarkers. The last three entries are written out in
        /// full because they leave out fields the helpers would fill.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<BrowserDef> All = new System.Collections.Generic.List<BrowserDef>
        {
            Fix(Chromium("chrome", "Chrome", @"Google\Chrome\User Data", @"Google\Chrome\Application\chrome.exe",
                @"\Google\Chrome\Application\", "chrome", ChromePolicy, confirmed: true, page: "chrome://extensions", prefix: "Chrome"),
                d => { d.PrimaryForProcess = true; d.ExternalKeys = new[] { @"SOFTWARE\Google\Chrome\Extensions", @"SOFTWARE\WOW6432Node\Google\Chrome\Extensions" }; }),
            Chromium("chrome-beta", "Chrome Beta", @"Google\Chrome Beta\User Data", @"Google\Chrome Beta\Application\chrome.exe",
                @"\Google\Chrome Beta\", "chrome", ChromePolicy, true, "chrome://extensions", shares: "Chrome"),
            Chromium("chrome-dev", "Chrome Dev", @"Google\Chrome Dev\User Data", @"Google\Chrome Dev\Application\chrome.exe",
                @"\Google\Chrome Dev\", "chrome", ChromePolicy, true, "chrome://extensions", shares: "Chrome"),
            Chromium("chrome-canary", "Chrome Canary", @"Google\Chrome SxS\User Data", @"Google\Chrome SxS\Application\chrome.exe",
                @"\Google\Chrome SxS\", "chrome", ChromePolicy, true, "chrome://extensions", shares: "Chrome"),
            Chromium("chromium", "Chromium", @"Chromium\User Data", @"Chromium\Application\chrome.exe",
                @"\Chromium\", "chrome", @"Software\Policies\Chromium", confirmed: false, page: "chrome://extensions"),
            Fix(Chromium("edge", "Edge", @"Microsoft\Edge\User Data", @"Microsoft\Edge\Application\msedge.exe",
                @"\Microsoft\Edge\Application\", "msedge", EdgePolicy, true, "edge://extensions", prefix: "Edge"),
                d => { d.PrimaryForProcess = true; d.Processes = new[] { "msedge", "MicrosoftEdge" }; d.ExternalKeys = new[] { @"SOFTWARE\Microsoft\Edge\Extensions", @"SOFTWARE\WOW6432Node\Microsoft\Edge\Extensions" }; }),
            Chromium("edge-beta", "Edge Beta", @"Microsoft\Edge Beta\User Data", @"Microsoft\Edge Beta\Application\msedge.exe",
                @"\Microsoft\Edge Beta\", "msedge", EdgePolicy, true, "edge://extensions", shares: "Edge"),
            Chromium("edge-dev", "Edge Dev", @"Microsoft\Edge Dev\User Data", @"Microsoft\Edge Dev\Application\msedge.exe",
                @"\Microsoft\Edge Dev\", "msedge", EdgePolicy, true, "edge://extensions", shares: "Edge"),
            Chromium("edge-canary", "Edge Canary", @"Microsoft\Edge SxS\User Data", @"Microsoft\Edge SxS\Application\msedge.exe",
                @"\Microsoft\Edge SxS\", "msedge", EdgePolicy, true, "edge://extensions", shares: "Edge"),
            Fix(Chromium("brave", "Brave", @"BraveSoftware\Brave-Browser\User Data", @"BraveSoftware\Brave-Browser\Application\brave.exe",
                null, "brave", @"Software\Policies\BraveSoftware\Brave", true, "brave://extensions", prefix: "Brave"),
                d => d.ExternalKeys = new[] { @"SOFTWARE\BraveSoftware\Brave-Browser\Extensions", @"SOFTWARE\WOW6432Node\BraveSoftware\Brave-Browser\Extensions" }),
            Chromium("vivaldi", "Vivaldi", @"Vivaldi\User Data", @"Vivaldi\Application\vivaldi.exe",
                null, "vivaldi", @"Software\Policies\Vivaldi", confirmed: false, page: "vivaldi://extensions", prefix: "Vivaldi"),
            Fix(Chromium("opera", "Opera", @"Opera Software\Opera Stable", @"Opera\opera.exe", @"\Opera\", "opera",
                null, confirmed: false, page: "opera://extensions", prefix: "Opera", roaming: true),
                d => { d.PrimaryForProcess = true; d.Programs = new[] { @"Opera\opera.exe", @"Opera\launcher.exe" }; d.NotMarkers = new[] { @"\Opera GX\" }; }),
            Fix(Chromium("opera-gx", "Opera GX", @"Opera Software\Opera GX Stable", @"Opera GX\opera.exe",
                @"\Opera GX\", "opera", null, confirmed: false, page: "opera://extensions", roaming: true),
                d => d.Programs = new[] { @"Opera GX\opera.exe", @"Opera GX\launcher.exe" }),
            Fix(Chromium("yandex", "Yandex", @"Yandex\YandexBrowser\User Data", @"Yandex\YandexBrowser\Application\browser.exe",
                @"\Yandex\YandexBrowser\", "browser", @"Software\Policies\YandexBrowser", confirmed: false, page: "browser://extensions"),
                d => d.FolderRequired = true),
            Chromium("arc", "Arc", @"Packages\TheBrowserCompany.Arc_*\LocalCache\Local\Arc\User Data", null,
                @"\TheBrowserCompany.Arc_", "Arc", null, confirmed: false, page: "arc://extensions"),
            Chromium("avast", "Avast Secure Browser", @"AVAST Software\Browser\User Data", @"AVAST Software\Browser\Application\AvastBrowser.exe",
                null, "AvastBrowser", null, confirmed: false, page: "secure://extensions"),
            Chromium("avg", "AVG Secure Browser", @"AVG\Browser\User Data", @"AVG\Browser\Application\AVGBrowser.exe",
                null, "AVGBrowser", null, confirmed: false, page: "secure://extensions"),
            Chromium("ccleaner", "CCleaner Browser", @"CCleaner Browser\User Data", @"CCleaner Browser\Application\CCleanerBrowser.exe",
                null, "CCleanerBrowser", null, false, null),
            Chromium("norton", "Norton Private Browser", @"Norton\Browser\User Data", @"Norton\Browser\Application\NortonBrowser.exe",
                null, "NortonBrowser", null, false, null),
            Fix(Chromium("duckduckgo", "DuckDuckGo", @"Packages\DuckDuckGo.DesktopBrowser_*", null,
                @"\DuckDuckGo.DesktopBrowser_", "DuckDuckGo", null, false, null), d => d.Extensions = false),
            Fix(Gecko("firefox", "Firefox", @"Mozilla\Firefox", "Mozilla\\Firefox",
                new[] { @"Mozilla Firefox\firefox.exe", @"Firefox Developer Edition\firefox.exe", @"Firefox Nightly\firefox.exe" },
                "firefox", @"Software\Policies\Mozilla\Firefox", true),
                d => { d.ErrorTypePrefix = "Firefox"; d.PrimaryForProcess = true; d.NotMarkers = new[] { @"\Tor Browser\" }; }),
            Gecko("waterfox", "Waterfox", "Waterfox", "Waterfox", new[] { @"Waterfox\waterfox.exe" },
                "waterfox", @"Software\Policies\Waterfox", false),
            Gecko("librewolf", "LibreWolf", "librewolf", "librewolf", new[] { @"LibreWolf\librewolf.exe" },
                "librewolf", @"Software\Policies\LibreWolf", false),
            Gecko("floorp", "Floorp", "Floorp", "Floorp", new[] { @"Ablaze Floorp\floorp.exe" },
                "floorp", @"Software\Policies\Ablaze\Floorp", false),
            new BrowserDef { Id = "tor", Name = "Tor Browser", Engine = BrowserEngine.Gecko, Portable = true, Extensions = true,
                Processes = new[] { "firefox" }, InstallMarkers = new[] { @"\Tor Browser\" }, ExtensionsPage = "about:addons" },
            new BrowserDef { Id = "thunderbird", Name = "Thunderbird", Engine = BrowserEngine.Gecko, DataFolder = "Thunderbird",
                Roaming = true, LocalFolder = "Thunderbird", Programs = new[] { @"Mozilla Thunderbird\thunderbird.exe" },
                Processes = new[] { "thunderbird" }, Mail = true, Extensions = true,
                PolicyKey = @"Software\Policies\Mozilla\Thunderbird", PolicyConfirmed = true },
            new BrowserDef { Id = "ie", Name = "Internet Explorer", Engine = BrowserEngine.IE,
                Processes = new[] { "iexplore" }, ErrorTypePrefix = "IE", Clean = true, Dialog = true }
        };

        /// <summary>
        /// Builds a Chromium entry with Extensions, Clean and Dialog on. A null program or marker
        /// becomes an empty array, so the matching loops never see null, and Processes always holds
        /// exactly the one name given.
        /// </summary>
        private static BrowserDef Chromium(string id, string name, string userData, string program, string marker,
            string process, string policy, bool confirmed, string page, string prefix = null, string shares = null, bool roaming = false) =>
            new BrowserDef
            {
                Id = id, Name = name, Engine = BrowserEngine.Chromium, DataFolder = userData, Roaming = roaming,
                Programs = program == null ? new string[0] : new[] { program },
                Processes = new[] { process },
                InstallMarkers = marker == null ? new string[0] : new[] { marker },
                PolicyKey = policy, PolicyConfirmed = confirmed, ExtensionsPage = page, ErrorTypePrefix = prefix,
                SharesSwitchWith = shares,
                Extensions = true, Clean = true, Dialog = true
            };

        /// <summary>
        /// Builds a Gecko entry that always resolves DataFolder under the roaming root and keeps a
        /// local folder beside it. Install markers come from each program's folder wrapped in
        /// backslashes; for example, a program path of @"A\b.exe" gives the marker @"\A\".
        /// </summary>
        private static BrowserDef Gecko(string id, string name, string roaming, string local, string[] programs, string process,
            string policy, bool confirmed) =>
            new BrowserDef
            {
                Id = id, Name = name, Engine = BrowserEngine.Gecko, DataFolder = roaming, Roaming = true, LocalFolder = local,
                Programs = programs, Processes = new[] { process },
                InstallMarkers = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(programs, p => @"\" + System.IO.Path.GetDirectoryName(p) + @"\")),
                PolicyKey = policy, PolicyConfirmed = confirmed, ExtensionsPage = "about:addons",
                Extensions = true, Clean = true, Dialog = true
            };

        /// <summary>
        /// Runs the override on the freshly built entry and returns the same instance, so overrides
        /// can sit inline in the collection initializer.
        /// </summary>
        private static BrowserDef Fix(BrowserDef d, System.Action<BrowserDef> a) { a(d); return d; }

        /// <summary>
        /// Matches Id case-insensitively and returns null when no entry has it.
        /// </summary>
        public static BrowserDef Get(string id) =>
            System.Linq.Enumerable.FirstOrDefault(All, b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));

        public static BrowserDef ByName(string name) =>
            System.Linq.Enumerable.FirstOrDefault(All, b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A null argument means the current user's roots, which are read anew from the environment
        /// on every call.
        /// </summary>
        private static Roots R(Roots r) => r ?? Roots.Current();

        /// <summary>Existing user-data directories (Chromium).</summary>
        public static System.Collections.Generic.List<string> DataDirs(BrowserDef b, Roots roots = null)
        {
            var r = R(roots);
            var result = new System.Collections.Generic.List<string>();
            if (b == null) return result;
            // Any I/O or access error ends the scan and returns the folders found so far.
            try
            {
                // The portable entry has no DataFolder. It is found by looking for an extracted
                // bundle folder under each desktop root, and a bundle is accepted only when its
                // data subfolder exists.
                if (b.Portable)
                {
                    foreach (var desk in r.Desktops)
                    {
                        var browser = System.IO.Path.Combine(desk, "Tor Browser", "Browser");
                        if (System.IO.Directory.Exists(System.IO.Path.Combine(browser, @"TorBrowser\Data\Browser")))
                            result.Add(browser);
                    }
                    return result;
                }
                // Entries without a DataFolder, such as "ie", yield nothing.
                if (string.IsNullOrEmpty(b.DataFolder)) return result;
                var root = b.Roaming ? r.Roaming : r.Local;
                if (string.IsNullOrEmpty(root)) return result;

                // A '*' in DataFolder marks a package folder whose name suffix varies, and it is
                // matched with a directory search.
                var star = b.DataFolder.IndexOf('*');
                if (star < 0)
                {
                    var path = System.IO.Path.Combine(root, b.DataFolder);
                    if (System.IO.Directory.Exists(path)) result.Add(path);
                    return result;
                }
                // For @"P\Name_*\T\U", prefix is @"P\Name_", baseDir is root\P, the search pattern
                // is "Name_*" and tail is @"T\U". Each matching package folder then contributes
                // its T\U subfolder if that subfolder exists. With no tail, as in a pattern ending
                // in '*', the package folder itself is returned.
                var prefix = b.DataFolder.Substring(0, star);
                var baseDir = System.IO.Path.Combine(root, System.IO.Path.GetDirectoryName(prefix.TrimEnd('\\')) ?? "");
                var folderStart = System.IO.Path.GetFileName(prefix) + "*";
                var tail = b.DataFolder.Substring(star + 1).TrimStart('\\');
                if (System.IO.Directory.Exists(baseDir))
                {
                    foreach (var dir in System.IO.Directory.GetDirectories(baseDir, folderStart))
                    {
                        var userData = tail.Length == 0 ? dir : System.IO.Path.Combine(dir, tail);
                        if (System.IO.Directory.Exists(userData)) result.Add(userData);
                    }
                }
            }
            catch (System.Exception) { }
            return result;
        }

        /// <summary>Gecko profile directories; profiles.ini may use relative paths.</summary>
        public static System.Collections.Generic.List<string> GeckoProfiles(BrowserDef b, Roots roots = null)
        {
            var result = new System.Collections.Generic.List<string>();
            if (b == null || b.Engine != BrowserEngine.Gecko) return result;
            // Adds an existing folder only once, comparing paths case-insensitively with trailing
            // backslashes ignored. A profile listed in profiles.ini and also found under Profiles
            // therefore appears once.
            Action<string> add = d =>
            {
                if (!string.IsNullOrEmpty(d) && System.IO.Directory.Exists(d) &&
                    !System.Linq.Enumerable.Any(result, x => string.Equals(x.TrimEnd('\\'), d.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                    result.Add(d);
            };
            // Each data folder is handled in its own try, so a bad profiles.ini in one root does
            // not stop the others.
            foreach (var dataDir in DataDirs(b, roots))
            {
                try
                {
                    // The portable bundle keeps a single fixed profile folder instead of a
                    // profiles.ini.
                    if (b.Portable)
                    {
                        add(System.IO.Path.Combine(dataDir, @"TorBrowser\Data\Browser\profile.default"));
                        continue;
                    }
                    var ini = System.IO.Path.Combine(dataDir, "profiles.ini");
                    // A true pair value marks the key as relative to the data folder, so it is
                    // combined with that folder; otherwise the key is used as an absolute path.
                    if (System.IO.File.Exists(ini))
                        foreach (var kv in Utils.CacheLocations.ParseProfilesIni(System.IO.File.ReadAllText(ini)))
                            add(kv.Value ? System.IO.Path.Combine(dataDir, kv.Key) : kv.Key);
                    // The "firefox" entry also picks up every folder under Profiles, whether or
                    // not profiles.ini lists it.
                    if (b.Id == "firefox" && System.IO.Directory.Exists(System.IO.Path.Combine(dataDir, "Profiles")))
                        foreach (var dir in System.IO.Directory.GetDirectories(System.IO.Path.Combine(dataDir, "Profiles")))
                            add(dir);
                }
                catch (System.Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Returns LocalFolder under the local root whether or not the folder exists, and returns
        /// null when either part is missing.
        /// </summary>
        public static string GeckoLocalRoot(BrowserDef b, Roots roots = null) =>
            (b?.LocalFolder != null && R(roots).Local != null) ? System.IO.Path.Combine(R(roots).Local, b.LocalFolder) : null;

        /// <summary>Some marker for this browser exists on disk.</summary>
        public static bool IsInstalled(BrowserDef b, Roots roots = null, System.Func<string, bool> fileExists = null, System.Func<string, bool> dirExists = null)
        {
            if (b == null) return false;
            // The delegates replace the direct file and directory checks, but the DataDirs and
            // GeckoProfiles branch still reads the disk itself.
            var r = R(roots); fileExists = fileExists ?? new System.Func<string, bool>(System.IO.File.Exists); dirExists = dirExists ?? new System.Func<string, bool>(System.IO.Directory.Exists);
            try
            {
                var root = b.Roaming ? r.Roaming : r.Local;
                // This is the fast path for a plain DataFolder. A Gecko entry counts as installed
                // when profiles.ini exists (or, for "firefox", a Profiles folder), and any other
                // engine when the folder exists. Portable, wildcard or root-less entries go
                // through the full enumerations instead.
                if (!(b.Portable || string.IsNullOrEmpty(b.DataFolder) || b.DataFolder.Contains("*") || string.IsNullOrEmpty(root)))
                {
                    var dir = System.IO.Path.Combine(root, b.DataFolder);
                    if (b.Engine == BrowserEngine.Gecko
                        ? fileExists(System.IO.Path.Combine(dir, "profiles.ini")) || (b.Id == "firefox" && dirExists(System.IO.Path.Combine(dir, "Profiles")))
                        : dirExists(dir)) return true;
                }
                else if (b.Engine == BrowserEngine.Gecko ? GeckoProfiles(b, r).Count > 0 : DataDirs(b, r).Count > 0) return true;

                // Fallback: any listed program file under any program root counts as an install.
                // Entries with no Programs, such as "ie", end here as not installed.
                foreach (var dir in r.ProgramDirs ?? new string[0])
                    foreach (var p in b.Programs ?? new string[0])
                        if (fileExists(System.IO.Path.Combine(dir, p))) return true;
            }
            catch (System.Exception) { }
            return false;
        }

        /// <summary>Boundary-safe containment: "\Chrome\" must not match "\Chrome Beta\...". Longest folder wins.</summary>
        public static BrowserDef OwnerOfPath(string path, Roots roots = null)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Appending a backslash lets a path equal to a folder match its table entry, which
            // always ends in a backslash. The folder "R\A\" matches "R\A" and "R\A\x" but not "R\A
            // B\x".
            var c = path.Replace('/', '\\') + "\\";
            BrowserDef best = null; var bestLen = -1;
            // The strictly-greater test keeps the first entry among equal-length matches, so
            // catalog order breaks ties.
            foreach (var item in Folders(roots))
                if (item.Item1.Length > bestLen && c.StartsWith(item.Item1, StringComparison.OrdinalIgnoreCase)) { best = item.Item2; bestLen = item.Item1.Length; }
            return best;
        }

        private static System.Collections.Generic.List<Tuple<string, BrowserDef>> Folders(Roots roots)
        {
            // Explicit roots bypass the cache and build a fresh table on each call.
            if (roots != null)
                return BuildFolders(roots);
            lock (_foldersLock)
            {
                // The table is rebuilt when it is missing or older than 30 seconds. The lock keeps
                // concurrent callers from building it twice and lets them share one list.
                if (_folders == null || DateTime.UtcNow - _foldersAt > TimeSpan.FromSeconds(30))
                {
                    _folders = BuildFolders(Roots.Current());
                    _foldersAt = DateTime.UtcNow;
                }
                return _folders;
            }
        }
        private static System.Collections.Generic.List<Tuple<string, BrowserDef>> BuildFolders(Roots r)
        {
            var all = new System.Collections.Generic.List<Tuple<string, BrowserDef>>();
            // Lists each entry's candidate folders whether or not they exist. It also adds the
            // Gecko local folder and, for OperaLayout entries, the same DataFolder under the local
            // root, and every folder gets exactly one trailing backslash.
            foreach (var b in All)
            {
                var list = new System.Collections.Generic.List<string>(DataDirsLoose(b, r));
                if (b.Engine == BrowserEngine.Gecko && GeckoLocalRoot(b, r) is string gl) list.Add(gl);
                if (b.OperaLayout && r.Local != null) list.Add(System.IO.Path.Combine(r.Local, b.DataFolder));
                foreach (var d in list) all.Add(Tuple.Create(d.TrimEnd('\\') + "\\", b));
            }
            return all;
        }
        private static System.Collections.Generic.IEnumerable<string> DataDirsLoose(BrowserDef b, Roots r)
        {
            // Works even when the folder does not exist yet, unlike GeckoProfiles/DataDirs.
            if (b.Portable || string.IsNullOrEmpty(b.DataFolder)) return DataDirs(b, r);
            // Wildcard folders cannot be named without a directory search, so only existing
            // matches are listed.
            if (b.DataFolder.Contains("*")) return DataDirs(b, r);
            var root = b.Roaming ? r.Roaming : r.Local;
            return string.IsNullOrEmpty(root) ? new string[0] : new[] { System.IO.Path.Combine(root, b.DataFolder) };
        }

        /// <summary>Does this process belong to the given browser id? Disambiguates engines sharing a process name.</summary>
        public static bool ProcessBelongsTo(string browserId, string processName, string imagePath)
        {
            // Returns false when the process has no owner, which includes shared names whose
            // primary entry needs a marker.
            var owner = OwnerOfProcess(processName, imagePath);
            return owner != null && string.Equals(owner.Id, browserId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Process images are not unique: chrome.exe, msedge.exe, opera.exe and firefox.exe are shared by
        /// several builds, and "browser.exe" is generic. An install marker in the image path decides first; otherwise the
        /// primary browser for the process is used, unless it needs a marker, in which case nothing is returned.</summary>
        public static BrowserDef OwnerOfProcess(string processName, string imagePath)
        {
            if (string.IsNullOrEmpty(processName)) return null;
            // Candidates are the entries that list the process name, in catalog order.
            var candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(All,
                b => System.Linq.Enumerable.Any(b.Processes, n => string.Equals(n, processName, StringComparison.OrdinalIgnoreCase))));
            if (candidates.Count == 0) return null;

            var path = (imagePath ?? "").Replace('/', '\\');
            if (path.Length > 0)
            {
                // Among candidates with a marker in the image path, the one whose longest matching
                // marker is longest wins. An image path under the "opera-gx" marker folder does
                // not contain the "opera" marker, because that marker needs a backslash straight
                // after the shared name.
                var byPath = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Where(candidates,
                        b => System.Linq.Enumerable.Any(b.InstallMarkers, m => path.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)),
                    b => System.Linq.Enumerable.Max(b.InstallMarkers, m => path.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0 ? m.Length : 0)));
                if (byPath != null) return byPath;
            }

            // Without a path hit, a sole candidate is used, otherwise the first PrimaryForProcess
            // candidate. For example, "opera" with no path gives the "opera" entry, while
            // "browser" with no marker gives null because its only entry requires a folder.
            var def = candidates.Count == 1 ? candidates[0] : System.Linq.Enumerable.FirstOrDefault(candidates, b => b.PrimaryForProcess);
            // Entries that may only be attributed through markers (FolderRequired or Portable) are
            // never returned by this fallback.
            if (def == null || def.FolderRequired || def.Portable) return null;
            // NotMarkers veto the fallback: the chosen entry is dropped when the image path
            // contains one of them.
            if (path.Length > 0 && System.Linq.Enumerable.Any(def.NotMarkers, m => path.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)) return null;
            return def;
        }

        /// <summary>
        /// Shared cache for Folders; _folders and _foldersAt are read and written only under
        /// _foldersLock.
        /// </summary>
        private static readonly object _foldersLock = new object();
        private static System.Collections.Generic.List<Tuple<string, BrowserDef>> _folders;
        private static DateTime _foldersAt;

        /// <summary>Folder roots the catalog resolves browser locations against.</summary>
        public sealed class Roots
        {
            /// <summary>
            /// Local and Roaming may be null in hand-made instances, and the lookups then return
            /// empty results for entries rooted there.
            /// </summary>
            public string Local;
            public string Roaming;
            /// <summary>
            /// Defaults to an empty array; IsInstalled also tolerates a null ProgramDirs.
            /// </summary>
            public string[] ProgramDirs = new string[0];
            public string[] Desktops = new string[0];

            /// <summary>
            /// Reads the current user's special folders. Program roots include the per-user
            /// Programs folder and the local root itself, and desktop roots, which the portable
            /// search scans, include the user's Downloads folder.
            /// </summary>
            public static Roots Current()
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                System.Func<Environment.SpecialFolder, string> folder = Environment.GetFolderPath;
                return new Roots
                {
                    Local = local,
                    Roaming = folder(Environment.SpecialFolder.ApplicationData),
                    ProgramDirs = NonEmptyDistinct(
                        folder(Environment.SpecialFolder.ProgramFiles),
                        folder(Environment.SpecialFolder.ProgramFilesX86),
                        System.IO.Path.Combine(local, "Programs"),
                        local),
                    Desktops = NonEmptyDistinct(
                        folder(Environment.SpecialFolder.DesktopDirectory),
                        folder(Environment.SpecialFolder.CommonDesktopDirectory),
                        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))
                };
            }

            /// <summary>
            /// Drops empty entries and case-insensitive duplicates while keeping first-seen order.
            /// </summary>
            private static string[] NonEmptyDistinct(params string[] paths) =>
                System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(
                    System.Linq.Enumerable.Where(paths, p => !string.IsNullOrEmpty(p)), StringComparer.OrdinalIgnoreCase));
        }
    }
}
